using UnityEngine;

public class DisableShadows : MonoBehaviour
{
    public bool run;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Run works as a one-shot inspector button and is reset so the next validate does nothing;
    /// inactive children are skipped.
    /// </summary>
    private void OnValidate()
    {
        if(run)
        {
            run = false;

            foreach(MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>())
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
    }
}
