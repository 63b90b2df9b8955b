/*
 * Shows exactly one dot fill, the one at the given index, and hides all others; Start selects
 * index 0. An index outside dotFills throws, as does index 0 on an empty list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class ScrollDots : MonoBehaviour
{
    public List<Image> dotFills = new List<Image>();

    void Start()
    {
        SetActiveDot(0);
    }

    private void OnDestroy()
    {
        StopAllCoroutines();
    }

    public void SetActiveDot(int index)
    {
        for(int i = 0; i < dotFills.Count; i++)
        {
            dotFills[i].gameObject.SetActive(false);
        }

        dotFills[index].gameObject.SetActive(true);
    }
}
