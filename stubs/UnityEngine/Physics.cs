// Stand-in for Unity's physics: colliders (their world box is the axis-aligned box around the
// shape as placed by the transform), Rigidbody as plain data (nothing integrates it), LayerMask, and
// the queries (Raycast, OverlapSphere) tested against the enabled colliders' world
// boxes on active objects, nearest hit first. No engine moves or collides anything.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    [Serializable]
    public partial struct LayerMask
    {
        // Layer names; the game's stand-in part may name its own layers here.
        internal static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    }

    public partial class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }

        // The shape's box in the transform's own space.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    b.Encapsulate(m.MultiplyPoint3x4(c + corner));
                }
                return b;
            }
        }
    }

    public partial class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 size { get { return m_Size; } set { m_Size = value; } }
        internal override Bounds LocalBox => new Bounds(m_Center, m_Size);
    }

    public partial class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        internal override Bounds LocalBox
        {
            get
            {
                // A sphere stays a sphere: scaled by the largest axis of the lossy scale.
                Vector3 s = transform.lossyScale;
                float k = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                float r = m_Radius * k;
                return new Bounds(m_Center, new Vector3(Div(r, s.x), Div(r, s.y), Div(r, s.z)) * 2f);
            }
        }

        internal static float Div(float a, float b) => Mathf.Abs(b) < 1e-8f ? 0f : a / Mathf.Abs(b);
    }

    public partial class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }

        internal override Bounds LocalBox
        {
            get
            {
                var size = new Vector3(m_Radius * 2f, m_Radius * 2f, m_Radius * 2f);
                size[Mathf.Clamp(m_Direction, 0, 2)] = Mathf.Max(m_Height, m_Radius * 2f);
                return new Bounds(m_Center, size);
            }
        }
    }

    public partial class Rigidbody : Component
    {
        [SerializeField] private float m_Drag;
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private RigidbodyInterpolation m_Interpolate;
        [SerializeField] private RigidbodyConstraints m_Constraints;

        public float drag { get { return m_Drag; } set { m_Drag = value; } }
        public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
        public RigidbodyInterpolation interpolation { get { return m_Interpolate; } set { m_Interpolate = value; } }
        public RigidbodyConstraints constraints { get { return m_Constraints; } set { m_Constraints = value; } }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// Sets the transform at once and leaves no interpolation to do, unlike Unity, where a
        /// kinematic body is moved to the new position during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // The enabled colliders on active objects that the mask and trigger rule let through.
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers != QueryTriggerInteraction.Ignore;
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go.live || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                {
                    if (c is Collider col && !col.destroyed && col.enabled && (withTriggers || !col.isTrigger)) yield return col;
                }
            }
        }

        // Ray against a box; false when the ray starts inside it.
        private static bool Cast(Bounds box, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (box.Contains(origin)) return false;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            Vector3 lo = box.min, hi = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = dir[axis];
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < lo[axis] || o > hi[axis]) return false;
                    continue;
                }
                float t1 = (lo[axis] - o) / d, t2 = (hi[axis] - o) / d;
                float n = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; n = 1f; }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    normal = Vector3.zero;
                    normal[axis] = n;
                }
                tExit = Mathf.Min(tExit, t2);
            }
            if (tEnter > tExit || tEnter < 0f || tEnter > maxDistance) return false;
            distance = tEnter;
            return true;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider col in Candidates(layerMask, triggers))
            {
                Bounds box = col.bounds;
                // Each collider is hit at the face of its axis-aligned world box, so a sphere,
                // capsule or rotated box is met earlier and with an axis normal, unlike Unity,
                // which casts against the shape itself.
                if (!Cast(box, origin, dir, maxDistance, out float d, out Vector3 n)) continue;
                hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = col });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        /// <summary>
        /// A collider counts when its world box comes within the radius, so a sphere or capsule
        /// whose shape lies outside can still be returned, unlike Unity, which tests the true shape
        /// against the sphere.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }
}
