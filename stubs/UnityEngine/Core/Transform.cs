// Stand-in for UnityEngine.Transform (engine not available here): parent/child tree, local and world position, rotation, scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();

        protected internal Transform() { }

        public bool hasChanged { get; set; } = true;

        // RectTransform keeps its x/y as anchoredPosition and overrides these two.
        internal virtual Vector3 GetLocalPosition() => localPos;
        internal virtual void SetLocalPosition(Vector3 value) => localPos = value;

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set { SetLocalPosition(value); hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => localRot;
            set { localRot = Quaternion.Normalize(value); hasChanged = true; }
        }

        public Vector3 localScale
        {
            get => localScl;
            set { localScl = value; hasChanged = true; }
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                // Multiplies scales axis by axis and ignores every rotation, whereas Unity derives
                // lossyScale from the world matrix, so the two differ under a rotated,
                // non-uniformly scaled parent.
                if (parentTransform == null) return localScl;
                Vector3 p = parentTransform.lossyScale;
                return new Vector3(p.x * localScl.x, p.y * localScl.y, p.z * localScl.z);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRot, localScl);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo)
        {
            position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= Children.Count) throw new UnityException("Transform child out of bounds");
            return Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform || destroyed) return;
            if (p != null && (p == this || p.IsChildOf(this)))
            {
                Debug.LogError("SetParent: '" + p.name + "' is a child of '" + name + "'; the parent is not changed.");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            var snapshot = Lifecycle.Snapshot(gameObject);
            parentTransform?.Children.Remove(this);
            parentTransform = p;
            if (p != null)
            {
                p.Children.Add(this);
                gameObject.SetSceneRecursive(p.gameObject.sceneData, p.gameObject.isAsset);
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            hasChanged = true;
            Lifecycle.ApplyChanges(snapshot);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.Children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A root always reports 0 here, whereas Unity returns its position among its scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root is left where it is, whereas Unity moves it among its scene's root objects.
            if (parentTransform == null) return;
            List<Transform> list = parentTransform.Children;
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform child in Children.ToArray()) child.SetParent(null, true);
        }

        // Index-based like Unity's enumerator, so children destroyed or moved during a loop don't throw.
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Children.Count; i++) yield return Children[i];
        }

        // Used when a RectTransform replaces this Transform on its GameObject, and by Instantiate.
        internal void CopyTreeFrom(Transform old)
        {
            Vector3 lp = old.GetLocalPosition();
            localRot = old.localRot;
            localScl = old.localScl;
            parentTransform = old.parentTransform;
            if (parentTransform != null)
            {
                int i = parentTransform.Children.IndexOf(old);
                if (i >= 0) parentTransform.Children[i] = this;
            }
            SetLocalPosition(lp);
            foreach (Transform child in old.Children)
            {
                child.parentTransform = this;
                Children.Add(child);
            }
            old.Children.Clear();
            old.parentTransform = null;
        }

        internal virtual void CopyLocalFrom(Transform source)
        {
            localRot = source.localRot;
            localScl = source.localScl;
            SetLocalPosition(source.GetLocalPosition());
        }

        internal void AttachChild(Transform child)
        {
            child.parentTransform = this;
            Children.Add(child);
        }

        internal override void DestroyComponent()
        {
            Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead.");
        }
    }
}
