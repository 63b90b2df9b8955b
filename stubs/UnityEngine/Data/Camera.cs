// Stand-in for UnityEngine's Camera, CameraClearFlags and GeometryUtility's camera part (engine not available here): keeps
// the camera's settings and does the real projection math; Render only clears the target texture.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every constructed camera joins a static list, which Resetting clears and Live prunes of
    /// destroyed cameras. main and allCameras filter that list to enabled cameras on active
    /// objects. Projection turns a world point into camera space through the transform. It then
    /// scales by half extents, taken from fieldOfView or orthographicSize and aspect, into a 0..1
    /// viewport. pixelRect maps that viewport onto the target texture or the screen, and the
    /// frustum planes use the same extents.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        float? fixedAspect;

        static Camera()
        {
            StandInEngine.Resetting += () => { lock (cameras) cameras.Clear(); };
        }

        public Camera()
        {
            lock (cameras) cameras.Add(this);
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        public float aspect
        {
            get
            {
                if (fixedAspect != null) return fixedAspect.Value;
                float h = pixelHeight;
                return h > 0 ? pixelWidth / h : 1f;
            }
            set { fixedAspect = value; }
        }

        public void ResetAspect() { fixedAspect = null; }

        // Live cameras: not destroyed.
        static List<Camera> Live()
        {
            lock (cameras)
            {
                cameras.RemoveAll(c => c == null);
                return cameras.ToList();
            }
        }

        static bool Usable(Camera c) { return c.enabled && c.gameObject.activeInHierarchy; }

        // The enabled camera tagged "MainCamera", else the first enabled camera.
        public static Camera main
        {
            get
            {
                // Falling back to the first usable camera differs from Unity, where main is null
                // when no enabled camera is tagged MainCamera.
                var live = Live().Where(Usable).ToList();
                return live.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? live.FirstOrDefault();
            }
        }

        /// <summary>
        /// Always null in this stub, whereas Unity gives the camera being rendered while rendering
        /// callbacks run.
        /// </summary>
        public static Camera current { get { return null; } }
        public static Camera[] allCameras { get { return Live().Where(Usable).ToArray(); } }
        public static int allCamerasCount { get { return allCameras.Length; } }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y);
                float x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }
        /// <summary>
        /// These equal the unscaled sizes here, whereas Unity applies dynamic resolution scaling to
        /// them.
        /// </summary>
        public int scaledPixelWidth { get { return pixelWidth; } }
        public int scaledPixelHeight { get { return pixelHeight; } }

        // Nothing is drawn: the target (when the camera clears to a colour or skybox) is filled with backgroundColor.
        public void Render()
        {
            if (targetTexture == null) return;
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) targetTexture.Fill(backgroundColor);
        }

        // Camera space: x right, y up, z forward (distance in front of the camera); scale is ignored.
        Vector3 ToCamera(Vector3 world)
        {
            return Quaternion.Inverse(transform.rotation) * (world - transform.position);
        }

        Vector3 FromCamera(Vector3 local)
        {
            return transform.position + transform.rotation * local;
        }

        // Half extents of the view at distance 1 (perspective) or in units (orthographic).
        void HalfExtents(out float halfW, out float halfH)
        {
            halfH = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            halfW = halfH * aspect;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToCamera(position);
            float hw, hh;
            HalfExtents(out hw, out hh);
            float scale = orthographic ? 1f : (Math.Abs(p.z) < 1e-7f ? 1e7f : 1f / p.z);
            float nx = p.x * scale / hw, ny = p.y * scale / hh;
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, p.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hw, hh;
            HalfExtents(out hw, out hh);
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            float scale = orthographic ? 1f : position.z;
            return FromCamera(new Vector3(nx * hw * scale, ny * hh * scale, position.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return ViewportToScreenPoint(v);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.width > 0 ? (position.x - r.x) / r.width : 0f, r.height > 0 ? (position.y - r.y) / r.height : 0f, position.z);
        }

        // The ray starts on the near plane and points away from the camera through the viewport point.
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }

        // The six frustum planes, normals pointing inside, in Unity's order: left, right, bottom, top, near, far.
        internal Plane[] FrustumPlanes()
        {
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            Vector3 fwd = rot * Vector3.forward;
            float hw, hh;
            HalfExtents(out hw, out hh);
            var planes = new Plane[6];
            if (orthographic)
            {
                Vector3 right = rot * Vector3.right, up = rot * Vector3.up;
                planes[0] = new Plane(right, pos - right * hw);
                planes[1] = new Plane(-right, pos + right * hw);
                planes[2] = new Plane(up, pos - up * hh);
                planes[3] = new Plane(-up, pos + up * hh);
            }
            else
            {
                planes[0] = new Plane(rot * new Vector3(1f, 0f, hw).normalized, pos);
                planes[1] = new Plane(rot * new Vector3(-1f, 0f, hw).normalized, pos);
                planes[2] = new Plane(rot * new Vector3(0f, 1f, hh).normalized, pos);
                planes[3] = new Plane(rot * new Vector3(0f, -1f, hh).normalized, pos);
            }
            planes[4] = new Plane(fwd, pos + fwd * nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * farClipPlane);
            return planes;
        }
    }

    // The Camera overloads of GeometryUtility (the rest is in the math stand-ins).
    public static partial class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) { return camera.FrustumPlanes(); }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            camera.FrustumPlanes().CopyTo(planes, 0);
        }
    }
}
