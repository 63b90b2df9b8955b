// Stand-in for Cinemachine 2.x's core types (package not available here): the registry of live virtual cameras
// and brains, the camera state and the lens; the brains are driven after LateUpdate each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
    /// <summary>
    /// Cinemachine's interface has more members, such as ParentCamera and UpdateCameraState; this
    /// stub keeps only these.
    /// </summary>
    public interface ICinemachineCamera
    {
        string Name { get; }
        int Priority { get; set; }
        Transform LookAt { get; set; }
        Transform Follow { get; set; }
        CameraState State { get; }
        GameObject VirtualCameraGameObject { get; }
        bool IsValid { get; }
    }

    [Serializable]
    public struct LensSettings
    {
        public static LensSettings Default => new LensSettings(40f, 10f, 0.1f, 5000f, 0f);

        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;
        public Vector2 LensShift;
        public bool Orthographic;

        public LensSettings(float verticalFOV, float orthographicSize, float nearClip, float farClip, float dutch)
        {
            FieldOfView = verticalFOV;
            OrthographicSize = orthographicSize;
            NearClipPlane = nearClip;
            FarClipPlane = farClip;
            Dutch = dutch;
            LensShift = Vector2.zero;
            Orthographic = false;
        }

        public static LensSettings FromCamera(Camera camera)
        {
            var lens = Default;
            if (camera == null) return lens;
            lens.FieldOfView = camera.fieldOfView;
            lens.OrthographicSize = camera.orthographicSize;
            lens.NearClipPlane = camera.nearClipPlane;
            lens.FarClipPlane = camera.farClipPlane;
            lens.Orthographic = camera.orthographic;
            return lens;
        }

        public static LensSettings Lerp(LensSettings a, LensSettings b, float t)
        {
            a.FieldOfView = Mathf.Lerp(a.FieldOfView, b.FieldOfView, t);
            a.OrthographicSize = Mathf.Lerp(a.OrthographicSize, b.OrthographicSize, t);
            a.NearClipPlane = Mathf.Lerp(a.NearClipPlane, b.NearClipPlane, t);
            a.FarClipPlane = Mathf.Lerp(a.FarClipPlane, b.FarClipPlane, t);
            a.Dutch = Mathf.Lerp(a.Dutch, b.Dutch, t);
            a.LensShift = Vector2.Lerp(a.LensShift, b.LensShift, t);
            return a;
        }
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 ReferenceUp;
        public Vector3 ReferenceLookAt;
        public bool HasLookAt;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;

        public static CameraState Default => new CameraState
        {
            Lens = LensSettings.Default,
            ReferenceUp = Vector3.up,
            RawOrientation = Quaternion.identity,
            OrientationCorrection = Quaternion.identity
        };

        public Vector3 CorrectedPosition => RawPosition + PositionCorrection;
        public Quaternion CorrectedOrientation => RawOrientation * OrientationCorrection;
        public Vector3 FinalPosition => CorrectedPosition;
        public Quaternion FinalOrientation => Mathf.Abs(Lens.Dutch) > 0.0001f ? CorrectedOrientation * Quaternion.AngleAxis(Lens.Dutch, Vector3.forward) : CorrectedOrientation;
    }

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Style { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }

        public Style m_Style;
        public float m_Time;
        public AnimationCurve m_CustomCurve;

        public CinemachineBlendDefinition(Style style, float time)
        {
            m_Style = style;
            m_Time = time;
            m_CustomCurve = null;
        }

        public float BlendTime => m_Style == Style.Cut ? 0f : m_Time;

        public float Evaluate(float t)
        {
            t = Mathf.Clamp01(t);
            switch (m_Style)
            {
                case Style.Cut: return 1f;
                case Style.EaseInOut: return t * t * (3f - 2f * t);
                case Style.EaseIn: return t * t;
                case Style.EaseOut: return 1f - (1f - t) * (1f - t);
                case Style.HardIn: return t * t * t;
                case Style.HardOut: return 1f - (1f - t) * (1f - t) * (1f - t);
                case Style.Custom: return m_CustomCurve != null ? Mathf.Clamp01(m_CustomCurve.Evaluate(t)) : t;
                default: return t;
            }
        }
    }

    public sealed class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }

        public static readonly CinemachineCore Instance = new CinemachineCore();

        static readonly List<CinemachineVirtualCameraBase> cameras = new List<CinemachineVirtualCameraBase>();
        static readonly List<CinemachineBrain> brains = new List<CinemachineBrain>();
        static int activationCounter;
        static bool hooked;

        public int VirtualCameraCount => Live().Count;
        public CinemachineVirtualCameraBase GetVirtualCamera(int index) => Live()[index];
        public int BrainCount => brains.Count(b => b != null && b.isActiveAndEnabled);
        public CinemachineBrain GetActiveBrain(int index) => brains.Where(b => b != null && b.isActiveAndEnabled).ElementAt(index);

        /// <summary>
        /// Here a camera counts as live only while it is a brain's active camera; in Cinemachine
        /// the outgoing camera of a running blend is live as well.
        /// </summary>
        public bool IsLive(ICinemachineCamera vcam) => brains.Any(b => b != null && b.isActiveAndEnabled && b.IsLive(vcam));

        // Enabled, active cameras, highest priority first; among equal priorities the last enabled first.
        internal static List<CinemachineVirtualCameraBase> Live()
        {
            cameras.RemoveAll(c => c == null);
            return cameras.Where(c => c.isActiveAndEnabled)
                .OrderByDescending(c => c.Priority)
                .ThenByDescending(c => c.activationSequence)
                .ToList();
        }

        internal static void AddCamera(CinemachineVirtualCameraBase vcam)
        {
            Hook();
            vcam.activationSequence = ++activationCounter;
            if (!cameras.Contains(vcam)) cameras.Add(vcam);
        }

        internal static void RemoveCamera(CinemachineVirtualCameraBase vcam) => cameras.Remove(vcam);

        internal static void AddBrain(CinemachineBrain brain)
        {
            Hook();
            if (!brains.Contains(brain)) brains.Add(brain);
        }

        internal static void RemoveBrain(CinemachineBrain brain) => brains.Remove(brain);

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            StandInEngine.AfterLateUpdate += UpdateBrains;
            StandInEngine.Resetting += () =>
            {
                cameras.Clear();
                brains.Clear();
                activationCounter = 0;
            };
        }

        static void UpdateBrains()
        {
            brains.RemoveAll(b => b == null);
            // Every brain not set to ManualUpdate is updated here, after LateUpdate, so
            // FixedUpdate and SmartUpdate behave like LateUpdate; Cinemachine updates cameras in
            // FixedUpdate for those modes when they follow physics-driven targets.
            foreach (CinemachineBrain brain in brains.ToArray())
                if (brain != null && brain.isActiveAndEnabled && brain.m_UpdateMethod != CinemachineBrain.UpdateMethod.ManualUpdate)
                    brain.ManualUpdate();
        }
    }
}
