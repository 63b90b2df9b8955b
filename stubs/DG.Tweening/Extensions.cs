// Stand-in for DOTween's shortcut and settings extension methods (package not available here).
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    /// <summary>
    /// Chained setters write straight into a tween's fields and return the same tween. Each
    /// shortcut wraps a getter, a setter, the end value and a lerp in a TweenerCore that
    /// TweenRunner registers at once. The start value is read only when the tween first steps, so
    /// From has effect only if it is called before then.
    /// </summary>
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.independentUpdate = isIndependentUpdate; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }

        public static T SetAs<T>(this T t, TweenParams tweenParams) where T : Tween
        {
            if (tweenParams.ease.HasValue) t.ease = tweenParams.ease.Value;
            t.delay = tweenParams.delay;
            t.loops = tweenParams.loops;
            t.loopType = tweenParams.loopType;
            t.onComplete = tweenParams.onComplete;
            t.onUpdate = tweenParams.onUpdate;
            t.independentUpdate = tweenParams.independentUpdate;
            if (tweenParams.id != null) t.id = tweenParams.id;
            return t;
        }

        public static T From<T>(this T t) where T : Tweener
        {
            if (t.active && !t.started && !t.isFrom) t.MakeFrom();
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        static Vector3 V3(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        static Vector2 V2(Vector2 a, Vector2 b, float t) => a + (b - a) * t;
        static float F(float a, float b, float t) => a + (b - a) * t;

        static TweenerCore<T> Make<T>(object target, System.Func<T> get, System.Action<T> set, T end, float duration, System.Func<T, T, float, T> lerp) =>
            TweenRunner.Add(new TweenerCore<T>(target, get, set, end, duration, lerp));

        /// <summary>
        /// The snapping flag is ignored here and by every other shortcut that takes it, unlike
        /// DOTween, which rounds the tweened values to whole numbers when it is true.
        /// </summary>
        public static TweenerCore<Vector3> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Make(target, () => target.position, v => target.position = v, endValue, duration, V3);

        public static TweenerCore<Vector3> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Make(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, V3);

        public static TweenerCore<float> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            Make(target, () => target.localPosition.x, v => { Vector3 p = target.localPosition; p.x = v; target.localPosition = p; }, endValue, duration, F);

        public static TweenerCore<float> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Make(target, () => target.localPosition.y, v => { Vector3 p = target.localPosition; p.y = v; target.localPosition = p; }, endValue, duration, F);

        public static TweenerCore<Vector3> DOScale(this Transform target, Vector3 endValue, float duration) =>
            Make(target, () => target.localScale, v => target.localScale = v, endValue, duration, V3);

        public static TweenerCore<Vector3> DOScale(this Transform target, float endValue, float duration) =>
            DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static TweenerCore<Vector2> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, V2);

        public static TweenerCore<Vector3> DOAnchorPos3D(this RectTransform target, Vector3 endValue, float duration, bool snapping = false) =>
            Make(target, () => target.anchoredPosition3D, v => target.anchoredPosition3D = v, endValue, duration, V3);

        public static TweenerCore<float> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            Make(target, () => target.anchoredPosition.x, v => { Vector2 p = target.anchoredPosition; p.x = v; target.anchoredPosition = p; }, endValue, duration, F);

        public static TweenerCore<float> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            Make(target, () => target.anchoredPosition.y, v => { Vector2 p = target.anchoredPosition; p.y = v; target.anchoredPosition = p; }, endValue, duration, F);

        public static TweenerCore<Vector2> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            Make(target, () => target.sizeDelta, v => target.sizeDelta = v, endValue, duration, V2);

        public static TweenerCore<float> DOFade(this CanvasGroup target, float endValue, float duration) =>
            Make(target, () => target.alpha, v => target.alpha = v, endValue, duration, F);

        public static TweenerCore<float> DOFade(this Graphic target, float endValue, float duration) =>
            Make(target, () => target.color.a, v => { Color c = target.color; c.a = v; target.color = c; }, endValue, duration, F);

        public static TweenerCore<Color> DOColor(this Graphic target, Color endValue, float duration) =>
            Make(target, () => target.color, v => target.color = v, endValue, duration, Color.LerpUnclamped);

        public static TweenerCore<Rect> DORect(this Camera target, Rect endValue, float duration) =>
            Make(target, () => target.rect, v => target.rect = v, endValue, duration,
                (a, b, t) => new Rect(F(a.x, b.x, t), F(a.y, b.y, t), F(a.width, b.width, t), F(a.height, b.height, t)));

        public static TweenerCore<Vector2> DOPreferredSize(this LayoutElement target, Vector2 endValue, float duration, bool snapping = false) =>
            Make(target, () => new Vector2(target.preferredWidth, target.preferredHeight),
                v => { target.preferredWidth = v.x; target.preferredHeight = v.y; }, endValue, duration, V2);

        public static int DOKill(this Component target, bool complete = false) => TweenRunner.KillTarget(target, complete);
    }
}
