// Stand-in for DOTween's Tween, Tweener, TweenParams, Ease and LoopType (package not available here).
// Tweens really run: each stand-in frame (after LateUpdate) they advance by Time.deltaTime and set their target through the ease curve.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Tweens keep their settings and progress in fields. Each frame, TweenRunner steps every
    /// active tween by the scaled or unscaled delta time multiplied by its timeScale. Step first
    /// spends the delay, then captures the start value once, and Goto splits the elapsed time into
    /// a loop index and a fraction, eases the fraction and has TweenerCore lerp and set the target.
    /// Finishing or Kill marks a tween inactive, and the runner drops inactive tweens after each
    /// pass; a tween that throws, or whose Unity target is destroyed, is deactivated too.
    /// </summary>
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public enum LoopType { Restart, Yoyo, Incremental }

    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom
    }

    public abstract class Tween
    {
        public object target;
        public object id;
        public TweenCallback onComplete;
        public TweenCallback onUpdate;
        public TweenCallback onKill;
        public TweenCallback onStart;
        public float timeScale = 1f;

        internal float duration;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal bool independentUpdate;
        internal bool autoKill = true;
        internal bool playing = true;
        internal bool active = true;
        internal bool started;
        internal bool completed;
        internal float delayElapsed;
        internal float elapsed; // time inside the loops, 0 .. duration * loops

        public bool IsActive() => active;
        public bool IsPlaying() => active && playing && !completed;
        public bool IsComplete() => completed;
        public float Duration(bool includeLoops = true) => includeLoops && loops > 0 ? duration * loops : duration;
        public float Elapsed(bool includeLoops = true) => includeLoops ? elapsed : (duration > 0f ? elapsed % duration : 0f);
        public int CompletedLoops() => duration > 0f ? (int)(elapsed / duration) : 0;

        internal abstract void Startup();
        internal abstract bool TargetGone();
        internal abstract void Apply(int loopIndex, float eased);

        // Advances by dt seconds; captures the start value on the first step after the delay.
        internal void Step(float dt)
        {
            if (!active || !playing || completed) return;
            if (TargetGone()) { active = false; return; }
            if (delayElapsed < delay)
            {
                delayElapsed += dt;
                if (delayElapsed < delay) return;
                dt = delayElapsed - delay;
            }
            if (!started)
            {
                started = true;
                Startup();
                onStart?.Invoke();
            }
            elapsed += dt;
            float total = loops < 0 ? float.PositiveInfinity : duration * loops;
            if (elapsed >= total) elapsed = total;
            Goto(elapsed);
            onUpdate?.Invoke();
            if (elapsed >= total) Finish();
        }

        void Goto(float time)
        {
            int loopIndex;
            float t;
            if (duration <= 0f) { loopIndex = Math.Max(0, loops - 1); t = 1f; }
            else
            {
                loopIndex = (int)(time / duration);
                t = (time - loopIndex * duration) / duration;
                if (loops >= 0 && loopIndex >= loops) { loopIndex = loops - 1; t = 1f; }
            }
            bool backwards = loopType == LoopType.Yoyo && loopIndex % 2 == 1;
            float e = EaseCurve.Evaluate(ease == Ease.Unset ? Ease.OutQuad : ease, backwards ? 1f - t : t);
            Apply(loopType == LoopType.Incremental ? loopIndex : 0, e);
        }

        void Finish()
        {
            completed = true;
            onComplete?.Invoke();
            if (autoKill) Kill();
        }

        public void Kill(bool complete = false)
        {
            if (!active) return;
            if (complete && !completed)
            {
                if (!started) { started = true; Startup(); }
                elapsed = loops < 0 ? duration : duration * loops;
                Goto(elapsed);
                completed = true;
                onComplete?.Invoke();
            }
            active = false;
            onKill?.Invoke();
        }

        public void Complete()
        {
            if (!active || completed || loops < 0) return;
            if (!started) { started = true; Startup(); }
            elapsed = duration * loops;
            Goto(elapsed);
            Finish();
        }

        public void Pause() => playing = false;
        public void Play() => playing = true;
        public void TogglePause() => playing = !playing;

        public void Restart()
        {
            if (!active) return;
            elapsed = 0f;
            delayElapsed = 0f;
            completed = false;
            playing = true;
            if (started) Goto(0f);
        }
    }

    public abstract class Tweener : Tween
    {
        internal bool isFrom;
        internal abstract void MakeFrom();
    }

    public sealed class TweenerCore<T> : Tweener
    {
        readonly Func<T> getter;
        readonly Action<T> setter;
        readonly Func<T, T, float, T> lerp;
        T startValue;
        T endValue;
        bool startSet;

        internal TweenerCore(object target, Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            this.target = target;
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.lerp = lerp;
        }

        internal override void Startup()
        {
            if (!startSet) startValue = getter();
            startSet = true;
        }

        internal override void MakeFrom()
        {
            T current = getter();
            startValue = endValue;
            endValue = current;
            startSet = true;
            isFrom = true;
            setter(startValue);
        }

        internal override bool TargetGone() => target is UnityEngine.Object o && o == null;

        internal override void Apply(int loopIndex, float eased) => setter(lerp(startValue, endValue, loopIndex + eased));
    }

    public class TweenParams
    {
        internal Ease? ease;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal TweenCallback onComplete;
        internal TweenCallback onUpdate;
        internal bool independentUpdate;
        internal object id;

        public TweenParams Clear()
        {
            ease = null; delay = 0f; loops = 1; loopType = LoopType.Restart;
            onComplete = null; onUpdate = null; independentUpdate = false; id = null;
            return this;
        }

        public TweenParams SetEase(Ease ease) { this.ease = ease; return this; }
        public TweenParams SetDelay(float delay) { this.delay = delay; return this; }
        public TweenParams SetLoops(int loops, LoopType? loopType = null)
        {
            this.loops = loops == 0 ? 1 : loops;
            if (loopType.HasValue) this.loopType = loopType.Value;
            return this;
        }
        public TweenParams OnComplete(TweenCallback action) { onComplete = action; return this; }
        public TweenParams OnUpdate(TweenCallback action) { onUpdate = action; return this; }
        public TweenParams SetUpdate(bool isIndependentUpdate) { independentUpdate = isIndependentUpdate; return this; }
        public TweenParams SetId(object id) { this.id = id; return this; }
    }

    // The running tweens, advanced once per stand-in frame after LateUpdate; cleared when the engine resets.
    internal static class TweenRunner
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static bool hooked;

        internal static T Add<T>(T t) where T : Tween
        {
            if (!hooked)
            {
                hooked = true;
                // Tweens advance here only after LateUpdate, unlike DOTween, whose default update
                // type moves them in its own component's Update.
                StandInEngine.AfterLateUpdate += Update;
                StandInEngine.Resetting += () => tweens.Clear();
            }
            tweens.Add(t);
            return t;
        }

        static void Update()
        {
            foreach (Tween t in tweens.ToArray())
            {
                if (!t.active) continue;
                float dt = (t.independentUpdate ? Time.unscaledDeltaTime : Time.deltaTime) * t.timeScale;
                try { t.Step(dt); }
                catch (Exception e) { Debug.LogException(e); t.active = false; }
            }
            tweens.RemoveAll(t => !t.active);
        }

        internal static int KillTarget(object target, bool complete)
        {
            int n = 0;
            foreach (Tween t in tweens.ToArray())
                if (t.active && ReferenceEquals(t.target, target)) { t.Kill(complete); n++; }
            return n;
        }
    }
}
