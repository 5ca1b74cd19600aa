// Stand-in for Unity's rendering objects, as data: Shader (by name), Material (shader, named
// properties, keywords, render queue), Mesh (its arrays), the renderers (materials, enabled, bounds),
// MeshFilter, Light, Camera (Render draws nothing), Animator, Gradient and AnimationCurve.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        DeferredShading
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        EmissiveIsBlack = 4
    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        // Property names the shader declares (the game's stand-in part may fill them).
        internal readonly HashSet<string> properties = new HashSet<string>();

        private Shader() { }

        /// <summary>
        /// An unknown name gives a new, empty shader that is kept under that name, unlike Unity,
        /// which returns null when no shader by that name is found.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!byName.TryGetValue(name, out Shader s) || !s)
            {
                s = new Shader { name = name };
                byName[name] = s;
            }
            return s;
        }

        /// <summary>
        /// Always 2000 in this stub, unlike Unity, which reports the queue the shader declares
        /// (transparent shaders use a later queue), so a material with no override also reads 2000.
        /// </summary>
        public int renderQueue => 2000;
    }

    public partial class Material : Object
    {
        private Shader m_Shader;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private readonly List<string> keywords = new List<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            hideFlags = source.hideFlags;
            CopyPropertiesFromMaterial(source);
        }

        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.renderQueue : 2000; }
            set { m_RenderQueue = value; }
        }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>
        /// A name that was only set on the material also counts here, unlike Unity, which answers
        /// from the shader's declared properties, so setting a value never makes HasProperty true
        /// there.
        /// </summary>
        public bool HasProperty(string name)
            => floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name)
                || (m_Shader != null && m_Shader.properties.Contains(name));

        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTextureOffset(string name, Vector2 value) { offsets[name] = value; textures.TryAdd(name, null); }

        public string[] shaderKeywords
        {
            get { return keywords.ToArray(); }
            set { keywords.Clear(); keywords.AddRange(value.Distinct()); }
        }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var p in mat.floats) floats[p.Key] = p.Value;
            foreach (var p in mat.colors) colors[p.Key] = p.Value;
            foreach (var p in mat.textures) textures[p.Key] = p.Value;
            foreach (var p in mat.offsets) offsets[p.Key] = p.Value;
            shaderKeywords = mat.shaderKeywords;
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private List<int[]> m_Submeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public Mesh() { name = ""; }

        internal override Object CloneAsset()
        {
            return new Mesh
            {
                m_Vertices = m_Vertices, m_Normals = m_Normals, m_UV = m_UV, 
                m_Colors = m_Colors, m_Bindposes = m_Bindposes, m_Bounds = m_Bounds,
                m_Submeshes = m_Submeshes.Select(s => (int[])s.Clone()).ToList()
            };
        }

        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = (Vector2[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])m_Bindposes.Clone(); } set { m_Bindposes = (Matrix4x4[])value.Clone(); } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }
        public int[] triangles
        {
            get { return m_Submeshes.SelectMany(s => s).ToArray(); }
            set
            {
                m_Submeshes = new List<int[]> { (int[])value.Clone() };
                if (value.Length > 0) RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { m_Normals = inNormals.ToArray(); }
        public void SetColors(List<Color> inColors) { m_Colors = inColors.ToArray(); }
        /// <summary>
        /// Only channel 0 is stored and every other channel is silently dropped, unlike Unity,
        /// which keeps several UV channels on a mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_UV = uvs.ToArray();
        }
        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris.ToArray(), submesh, true); }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            while (m_Submeshes.Count <= submesh) m_Submeshes.Add(new int[0]);
            m_Submeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_UV = new Vector2[0];
            m_Colors = new Color[0];
            m_Submeshes = new List<int[]> { new int[0] };
            m_Bounds = default;
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

    }

    public partial class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        [NonSerialized] private readonly HashSet<Material> instances = new HashSet<Material>();

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get { return m_CastShadows; } set { m_CastShadows = value; } }
        public bool receiveShadows { get { return m_ReceiveShadows; } set { m_ReceiveShadows = value; } }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = (Material[])value.Clone(); } }

        // The renderer's own copy of its material, made on first use (as Unity's `material`).
        private Material Instance(int i)
        {
            Material m = m_Materials[i];
            if (m != null && !instances.Contains(m))
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                m_Materials[i] = m;
                instances.Add(m);
            }
            return m;
        }
        public Material material
        {
            get { return m_Materials.Length > 0 ? Instance(0) : null; }
            set { sharedMaterial = value; if (value != null) instances.Add(value); }
        }

        // The box of what the renderer draws, in its own space.
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual bool WorldSpace => false;

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                if (WorldSpace) return local;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public partial class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f && f.sharedMesh ? f.sharedMesh.bounds : base.LocalBounds;
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Bounds m_LocalBounds;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; if (value) m_LocalBounds = value.bounds; } }
        public Transform[] bones { get { return (Transform[])m_Bones.Clone(); } set { m_Bones = (Transform[])value.Clone(); } }
        internal override Bounds LocalBounds => m_LocalBounds;
    }

    public partial class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[0];
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private float m_StartWidth = 1f;
        [SerializeField] private float m_EndWidth = 1f;
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private Color m_EndColor = Color.white;

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public bool useWorldSpace { get { return m_UseWorldSpace; } set { m_UseWorldSpace = value; } }
        public float startWidth { get { return m_StartWidth; } set { m_StartWidth = value; } }
        public float endWidth { get { return m_EndWidth; } set { m_EndWidth = value; } }
        public Color startColor { get { return m_StartColor; } set { m_StartColor = value; } }
        public Color endColor { get { return m_EndColor; } set { m_EndColor = value; } }

        internal override bool WorldSpace => m_UseWorldSpace;
        internal override Bounds LocalBounds
        {
            get
            {
                if (m_Positions.Length == 0) return base.LocalBounds;
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (Vector3 p in m_Positions) b.Encapsulate(p);
                b.Expand(Math.Max(m_StartWidth, m_EndWidth));
                return b;
            }
        }
    }

    public partial class TrailRenderer : Renderer
    {
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private Color m_EndColor = Color.white;

        public Color startColor { get { return m_StartColor; } set { m_StartColor = value; } }
        public Color endColor { get { return m_EndColor; } set { m_EndColor = value; } }
    }

    public sealed partial class Light : Behaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;

        public Color color { get { return m_Color; } set { m_Color = value; } }
        public float intensity { get { return m_Intensity; } set { m_Intensity = value; } }
        public float range { get { return m_Range; } set { m_Range = value; } }
    }

    public sealed partial class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_FarClip = 1000f;
        [SerializeField] private int m_CullingMask = -1;
        [SerializeField] private CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        [SerializeField] private Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        [SerializeField] private RenderingPath m_RenderingPath = RenderingPath.UsePlayerSettings;
        [SerializeField] private bool m_AllowHDR = true;
        [NonSerialized] private RenderTexture m_TargetTexture;

        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }
        public float farClipPlane { get { return m_FarClip; } set { m_FarClip = value; } }
        public int cullingMask { get { return m_CullingMask; } set { m_CullingMask = value; } }
        public CameraClearFlags clearFlags { get { return m_ClearFlags; } set { m_ClearFlags = value; } }
        public Color backgroundColor { get { return m_BackgroundColor; } set { m_BackgroundColor = value; } }
        public RenderingPath renderingPath { get { return m_RenderingPath; } set { m_RenderingPath = value; } }
        public bool allowHDR { get { return m_AllowHDR; } set { m_AllowHDR = value; } }
        public RenderTexture targetTexture { get { return m_TargetTexture; } set { m_TargetTexture = value; } }

        // The first enabled, active camera tagged MainCamera.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));

        // Nothing is drawn: a solid-colour camera only clears its target to the background colour.
        public void Render()
        {
            if (m_TargetTexture == null || m_ClearFlags != CameraClearFlags.SolidColor) return;
            for (int i = 0; i < m_TargetTexture.pixels.Length; i++) m_TargetTexture.pixels[i] = m_BackgroundColor;
        }
    }

    public partial class Animator : Behaviour
    {
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            m_AlphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys.OrderBy(k => k.time).ToArray(); }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }
}
