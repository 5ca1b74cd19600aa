// Stand-in for Unity's object model: Object (destroyed objects equal null), GameObject with its
// components and active state, Component, Behaviour, MonoBehaviour (lifecycle messages, coroutines),
// ScriptableObject, and the attributes and enums that go with them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static int lastId;
        [NonSerialized] private readonly int instanceId = ++lastId;
        [NonSerialized] private string m_Name = "";
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private HideFlags m_HideFlags;

        public virtual string name { get { return m_Name; } set { m_Name = value ?? ""; } }
        public HideFlags hideFlags { get { return m_HideFlags; } set { m_HideFlags = value; } }

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) Host.Loop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        // Removes the object at once; overridden by GameObject and Component.
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>
        /// Unity honours this only for root objects, or components on them, and warns otherwise.
        /// Here any object, even a child, moves its whole root hierarchy to the DontDestroyOnLoad
        /// handle.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object
            => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, false, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) found.Add(go);
                foreach (Component c in go.components) if (type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        // Every GameObject not yet destroyed, in creation order.
        internal static readonly List<GameObject> all = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool m_Active = true;
        internal bool live;          // active in hierarchy as last propagated
        internal int sceneHandle;    // for root objects
        private Transform m_Transform;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool activate)
        {
            this.name = name;
            sceneHandle = SceneManagement.SceneManager.activeHandle;
            m_Transform = new Transform();
            m_Transform.BindTo(this);
            components.Add(m_Transform);
            all.Add(this);
            if (activate) live = true;
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// No range check here, while Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer { get { return m_Layer; } set { m_Layer = value; } }
        /// <summary>
        /// Any string is accepted, while Unity throws for a tag that is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value; } }
        /// <summary>
        /// Only a plain string comparison, while Unity also logs an error when t is not a defined
        /// tag.
        /// </summary>
        public bool CompareTag(string t) => m_Tag == t;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.parentRaw)
                {
                    if (!t.gameObject.m_Active) return false;
                }
                return !destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = Lifecycle.Create(type, this);
            components.Add(c);
            if (type == typeof(ParticleSystem) && !GetComponent<ParticleSystemRenderer>()) AddComponent<ParticleSystemRenderer>();
            if (live) Lifecycle.Activate(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Descend(m_Transform, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parentRaw)
            {
                if (includeInactive || t.gameObject.m_Active) found.AddRange(t.gameObject.GetComponents<T>());
            }
            return found.ToArray();
        }

        // The object and its descendants, depth first; without includeInactive an object switched off
        // (and what is under it) is left out. Ancestors above the start are not looked at, so stored
        // prefabs can be searched.
        private static IEnumerable<GameObject> Descend(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.m_Active) yield break;
            yield return t.gameObject;
            foreach (Transform child in t.children.ToArray())
            {
                foreach (GameObject g in Descend(child, includeInactive)) yield return g;
            }
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string first = name.Split('/')[0];
                foreach (GameObject g in all.ToArray())
                {
                    if (g.live && g.transform.parentRaw == null && g.name == first)
                    {
                        Transform t = g.transform.Find(name.Substring(first.Length + 1));
                        if (t) return t.gameObject;
                    }
                }
                return null;
            }
            return all.FirstOrDefault(g => g.live && g.name == name);
        }

        internal override void DestroyNow()
        {
            Lifecycle.DestroyTree(this);
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] private GameObject m_GameObject;

        internal void BindTo(GameObject go) { m_GameObject = go; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get { return m_GameObject?.name ?? base.name; } set { if (m_GameObject != null) m_GameObject.name = value; } }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

        internal override void DestroyNow()
        {
            // Unity refuses to destroy a Transform and logs an error. This stub destroys the whole
            // GameObject instead.
            if (this is Transform)
            {
                m_GameObject.DestroyNow();
                return;
            }
            Lifecycle.DestroyComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledCalled;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject != null && gameObject.live && !destroyed) Lifecycle.SyncEnabled(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Unlike Unity, which refuses with an error to start a coroutine on an inactive
        /// GameObject, this stub does not check whether the object is active.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Advance();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray()) co.Stop();
            coroutines.Clear();
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Lifecycle.Send(so, "Awake");
            Lifecycle.Send(so, "OnEnable");
            return so;
        }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside their caller).
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private float resumeAt;
        private Coroutine waitFor;
        internal bool waitEndOfFrame;
        internal int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop() { done = true; stack.Clear(); }

        internal bool Ready(bool endOfFrame)
        {
            if (done || waitEndOfFrame != endOfFrame) return false;
            if (!endOfFrame && lastFrame == Time.frameCount) return false;
            if (waitFor != null && !waitFor.done) return false;
            return Time.time >= resumeAt - 1e-5f;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        internal void Advance()
        {
            lastFrame = Time.frameCount;
            waitFor = null;
            waitEndOfFrame = false;
            resumeAt = 0f;
            while (!done)
            {
                if (stack.Count == 0) { done = true; break; }
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    break;
                }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                else if (y is Coroutine c) waitFor = c;
                else if (y is WaitForEndOfFrame) waitEndOfFrame = true;
                break;
            }
            if (done) owner.coroutines.Remove(this);
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    /// <summary>
    /// World is missing and Self is 0 here, whereas Unity has World = 0 and Self = 1, so casts to
    /// or from int give different values.
    /// </summary>
    public enum Space
    {
        Self
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }
}
