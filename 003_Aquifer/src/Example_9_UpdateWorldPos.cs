/*
 * Writes the object's world position into its material's _V_WIRE_ObjectWorldPos vector and
 * refreshes the renderer's realtime GI, once in Start and then every frame in Update.
 */
using UnityEngine;

public class Example_9_UpdateWorldPos : MonoBehaviour
{
    private Renderer mRenderer;

    private Material mat;
    void Start()
    {
        mRenderer = GetComponent<Renderer>();
        if (mRenderer != null)
        {
            // Reading renderer.material gives this renderer its own material instance, so the
            // position set on it affects only this object.
            mat = mRenderer.material;
        }

        if (mat != null && mRenderer != null)
        {
            mat.SetVector("_V_WIRE_ObjectWorldPos", transform.position);
            //移动的时候启用实时全局光照更新物体的GI信息，而不用执行很耗性能的烘焙
            mRenderer.UpdateGIMaterials();
        }
    }

    // Update is called once per frame
    void Update()
    {
        //注意！这将启用实时全局光照，建议在编辑模式下调好效果然后停用Update区域的方法，防止大量性能消耗。

        mat.SetVector("_V_WIRE_ObjectWorldPos", transform.position);
        mRenderer.UpdateGIMaterials();
    }
}
