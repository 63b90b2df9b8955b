/*
 * Fades a CanvasGroup, an Image, or both, with DOTween: enabling the object fades from 0 to
 * toAlpha after delayTime, and TweenFadeOut fades to 0 and can then deactivate the object.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class TweenAlpha : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    public Image image;
    public float fromAlpha = 0, toAlpha = 1, fadeInTime = 0.5f, fadeOutTime = 0.15f, delayTime;
    public bool disableOnFadeOut;

    private void OnEnable()
    {
        TweenFadeIn();
    }

    private void OnDisable()
    {
        transform.DOKill();
        StopAllCoroutines();
    }

    public void TweenFadeIn()
    {
        if (canvasGroup != null)
        {
            // Killing earlier tweens first stops a running fade-out from competing with this
            // fade-in.
            canvasGroup.DOKill();
            canvasGroup.alpha = 0;
            canvasGroup.DOFade(toAlpha, fadeInTime).SetDelay(delayTime);
        }

        if (image != null)
        {
            image.DOKill();
            image.color = new Color(image.color.r, image.color.g, image.color.b, 0);
            image.DOFade(toAlpha, fadeInTime).SetDelay(delayTime);
        }
    }

    public void TweenFadeOut()
    {
        if (canvasGroup != null)
        {
            canvasGroup.DOKill();
            canvasGroup.DOFade(0, fadeOutTime)
                .OnComplete(FadeOutCompleted);
        }

        if (image != null)
        {
            image.DOKill();
            image.DOFade(0, fadeOutTime)
                .OnComplete(FadeOutCompleted);
        }
    }
    
    /// <summary>
    /// With both targets set this runs once per tween, and deactivating an already inactive object
    /// changes nothing. Once deactivated, the next enable fades in again through OnEnable.
    /// </summary>
    void FadeOutCompleted()
    {
        if (disableOnFadeOut)
            gameObject.SetActive(false);
    }
}
