/*
 * Shows an Expression's texture on its material for swapTime seconds, then restores the previous
 * textures; while a swap is running, further SwapTexture calls are ignored.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TextureSwapper : MonoBehaviour
{
    bool isSwapping = false;
    public List<Expression> swaps;

    public void SwapTexture(int value)
    {
        if (!isSwapping)
        {
            // An index past the end falls back to the first swap, so with three swaps a value of 5
            // plays swaps[0].
            Expression swapTexture = swaps[0];
            if (swaps.Count > value)
            {
                swapTexture = swaps[value];
            }
            StartCoroutine(Swapping(swapTexture));
        }
    }

    IEnumerator Swapping(Expression swap)
    {
        isSwapping = true;

        // Captured before anything changes so that the same textures can be put back afterwards.
        Texture originalMain = swap.material.GetTexture("_MainTex");
        Texture originalEmission = swap.material.GetTexture("_EmissionMap");

        if (swap.smr != null)
        {
            // The z_textureswap blendshape is held at 100 for the duration of the swap and reset
            // to 0 at the end.
            int textureIndex = swap.smr.sharedMesh.GetBlendShapeIndex("z_textureswap");
            swap.smr.SetBlendShapeWeight(textureIndex, 100);
        }

        swap.material.SetTexture("_MainTex", swap.texture);

        if (swap.swapEmission)
        {
            swap.material.SetTexture("_EmissionMap", swap.texture);
        }

        yield return new WaitForSeconds(swap.swapTime);

        swap.material.SetTexture("_MainTex", originalMain);

        if (swap.swapEmission)
        {
            swap.material.SetTexture("_EmissionMap", originalEmission);
        }

        if (swap.smr != null)
        {
            int textureIndex = swap.smr.sharedMesh.GetBlendShapeIndex("z_textureswap");
            swap.smr.SetBlendShapeWeight(textureIndex, 0);
        }

        isSwapping = false;
    }
}
