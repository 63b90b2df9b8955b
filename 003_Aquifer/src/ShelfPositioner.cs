/*
 * Singleton that keeps a scrollable shelf's content at or above a minimum drag height, saves the
 * last manual height in PlayerPrefs and can animate the shelf to a given height. While moveShelf
 * runs, autoSizing makes OnContentScroll and UpdatePos skip, so the animation is neither clamped
 * nor saved.
 */
using System.Collections;
using UnityEngine;

public class ShelfPositioner : Singleton<ShelfPositioner>
{
    public RectTransform ContentRect;
    [Range(-1320, 0)] public float position = 0;
    private Coroutine coroutine;

    bool autoSizing;
    private float dragMinimumShelfPos = -1050;

    public float DragMinimumShelfPos
    {
        get
        {
            return dragMinimumShelfPos;
        }
    }

    void OnValidate()
    {
        // Editor inspector hook: moving the position slider moves the content directly.
        ContentRect.anchoredPosition = new Vector2(0, position);
    }

    public void OnContentScroll()
    {
        if (autoSizing) return;

        // Drags below -1050 are clamped back to -1050.
        if (ContentRect.anchoredPosition.y < dragMinimumShelfPos)
        {
            ContentRect.anchoredPosition = new Vector2(0, dragMinimumShelfPos);
        }
    }

    public void UpdatePos()
    {
        if (autoSizing) return;

        // Only heights at or above the minimum are saved, under the ShelfHeight key.
        if (ContentRect.anchoredPosition.y >= dragMinimumShelfPos)
        {
            PlayerPrefs.SetFloat("ShelfHeight", (ContentRect.anchoredPosition.y));
        }
    }

    public void SetShelfPosition(float position)
    {
        // A new move cancels the running one, so the later target wins.
        if (coroutine != null) StopCoroutine(coroutine);
        coroutine = StartCoroutine(moveShelf(position));
    }

    IEnumerator moveShelf(float position)
    {
        autoSizing = true;
        float time = 0;
        float timeGoal = 0.1f;
        var endPosition = new Vector2(0, position);
        var startPostion = ContentRect.anchoredPosition;
        // Linear move over about 0.1 s; the final step can push time/timeGoal past 1, which Lerp
        // clamps to the end position.
        while (time < timeGoal)
        {
            yield return null;
            time += Time.deltaTime;
            ContentRect.anchoredPosition = Vector2.Lerp(startPostion, endPosition, time / timeGoal);
        }
        // autoSizing stays set until the end of the frame after the last step, so scroll callbacks
        // in that span are still skipped.
        yield return new WaitForEndOfFrame();
        autoSizing = false;
    }
}
