/*
 * While the panel is enabled, the camera's viewport tweens to the full screen (0,0,1,1) over 0.25
 * s with a cubic ease-out; disabling the panel kills any camera tween still running.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class MainPanel : MonoBehaviour
{
    // Cam
    [SerializeField] private Camera cam;

    //Exaggeration Button
    [Space]
    [SerializeField] private Image exaggerationButtonImage;
    [SerializeField] private Sprite exaggerationOn, exaggerationOff;

    private void OnEnable()
    {
        Rect viewport = new Rect(0, 0, 1, 1);
        cam.DORect(viewport, 0.25f).SetEase(Ease.OutCubic);
    }
    private void OnDisable()
    {
        cam.DOKill();
    }
}
