// Stand-in for Unity's Transform: a real hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [System.NonSerialized] internal Transform parentRaw;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [System.NonSerialized] internal Vector3 m_LocalPosition;
        [System.NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
        [System.NonSerialized] internal Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value.normalized; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return parentRaw == null ? local : parentRaw.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get { return parentRaw == null ? m_LocalPosition : parentRaw.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
            set { localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentRaw == null ? m_LocalRotation : parentRaw.rotation * m_LocalRotation; }
            set { localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale => parentRaw == null ? m_LocalScale : Vector3.Scale(parentRaw.lossyScale, m_LocalScale);

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        /// <summary>
        /// relativeTo is ignored in this stub: the turn is always applied in local space, as Unity
        /// does for Space.Self, whereas Unity turns about the world axes for Space.World.
        /// </summary>
        public void Rotate(Vector3 eulers, Space relativeTo) { localRotation = m_LocalRotation * Quaternion.Euler(eulers); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get { return parentRaw; } set { SetParent(value, true); } }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRaw) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            int scene = root.gameObject.sceneHandle;
            parentRaw?.children.Remove(this);
            parentRaw = p;
            if (p != null) p.children.Add(this);
            else gameObject.sceneHandle = scene;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Lifecycle.Refresh(gameObject);
        }

        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? a : a / b;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRaw != null) t = t.parentRaw;
                return t;
            }
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentRaw) if (t == p) return true;
            return false;
        }

        // Finds a descendant by a path of child names separated by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children)
                {
                    if (c.name == part) { next = c; break; }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A root always gives 0 in this stub, unlike Unity, where a root's index is its place
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentRaw == null ? 0 : parentRaw.children.IndexOf(this);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
