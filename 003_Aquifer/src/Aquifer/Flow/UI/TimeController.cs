/*
 * Drives a timeline ruler: PopulateTimeTrack lays tick marks across the control's width, TickTimer
 * writes the clamped playback time as text, and a press is measured as a fraction of the width
 * before base Selectable handling runs. Awake caches the RectTransform both of the others read, so
 * it must run first.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aquifer.Flow.UI
{
    public class TimeController : Selectable
    {
        private RectTransform rectTransform;
        [SerializeField] private RectTransform timeTicker;
        [SerializeField] private GameObject timeTickUI;
        [SerializeField] private int tickAmount;
        [SerializeField] private Transform tickParent;
        [SerializeField] private Text timeText;
        

        protected override void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, eventData.position, eventData.enterEventCamera))
            {
                Rect buttonScreenSpaceRect = RectTransformToScreenSpace(rectTransform);

                float totalDistance = buttonScreenSpaceRect.width;
                float cursorDistance = eventData.position.x - buttonScreenSpaceRect.x;
                // Pointer x from the rect's left edge over its width gives 0 at the left and 1 at
                // the right; 150 px into a 600 px rect gives 0.25.
                float normalizedValue = cursorDistance / totalDistance;
            }

            base.OnPointerDown(eventData);
        }

        public static Rect RectTransformToScreenSpace(RectTransform transform)
        {
            Vector2 size = Vector2.Scale(transform.rect.size, transform.lossyScale);
            // Screen.height minus y turns the bottom-up position into a top-down y, and the pivot
            // offsets below move x and y to the left and top edges.
            Rect rect = new Rect(
                transform.position.x,
                Screen.height - transform.position.y,
                size.x,
                size.y);
            rect.x -= (transform.pivot.x * size.x);
            rect.y -= ((1.0f - transform.pivot.y) * size.y);
            return rect;
        }

        public void TickTimer(float curTime, float totalTime)
        {
            // Time past the end is clamped to totalTime; the format is minutes, seconds and
            // hundredths, so 75.5 s reads 01:15:50, and hours are not shown.
            float count = System.Math.Min(curTime, totalTime);
            timeText.text = System.TimeSpan.FromSeconds(count).ToString(@"mm\:ss\:ff");
        }

        public void PopulateTimeTrack(float totalTime)
        {
            var distancePerTick = rectTransform.rect.width / tickAmount;
            // Runs tickAmount + 1 times so a tick sits at both ends, the last at the full width.
            for (int i = 0; i <= tickAmount; i++)
            {
                var newTick = Instantiate(timeTickUI, tickParent);
                var tickRect = newTick.GetComponent<RectTransform>();
                tickRect.anchoredPosition = new Vector2(distancePerTick * i, 0f);
                if(i % 10f == 0)
                {
                    // Every tenth tick is labelled with its share of totalTime: with 100 ticks
                    // over 60 s, i = 50 gives 30.
                    float time = (float)i / (float)tickAmount;
                    time *= totalTime;
                    newTick.GetComponentInChildren<Text>().text = i == 0 ? "" : time.ToString("0");
                    tickRect.offsetMax = new Vector2(tickRect.offsetMax.x, -75f);
                }
                else if (i % 5f == 0)
                {
                    newTick.GetComponentInChildren<Text>().text = "";
                    tickRect.offsetMax = new Vector2(tickRect.offsetMax.x, -125f);
                }
                else
                {
                    newTick.GetComponentInChildren<Text>().text = "";
                    tickRect.offsetMax = new Vector2(tickRect.offsetMax.x, -150f);
                }
            }
        }
    }
}
