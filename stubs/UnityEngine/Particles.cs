// Stand-in for Unity's ParticleSystem, as data: the modules are views that write through to the
// system's settings; Play and Stop do nothing (no particle is simulated or drawn).
using System;

namespace UnityEngine
{
    /// <summary>
    /// TwoCurves is missing, so TwoConstants is 2 here, while Unity's values are Constant 0, Curve
    /// 1, TwoCurves 2 and TwoConstants 3.
    /// </summary>
    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoConstants
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local,
        Shape
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
        Box = 5
    }

    /// <summary>
    /// Medium is missing, so High is 1 here, while Unity has Low 0, Medium 1 and High 2.
    /// </summary>
    public enum ParticleSystemNoiseQuality
    {
        Low,
        High
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public sealed partial class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapePosition;
            public Vector3 shapeScale = Vector3.one;
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public MinMaxCurve noiseScrollSpeed = 0f;
            public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;
            public bool sizeOverLifetimeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;
            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
        }

        [SerializeField] internal Settings settings = new Settings();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play(bool withChildren) { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        [Serializable]
        public partial struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant) : this()
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMin = m_ConstantMax = constant;
            }
            public MinMaxCurve(float min, float max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;
            [SerializeField] private Gradient m_GradientMax;

            public MinMaxGradient(Color color) : this()
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMin = m_ColorMax = color;
            }
            public MinMaxGradient(Color min, Color max) : this()
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
            }
            public MinMaxGradient(Gradient gradient) : this()
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public ParticleSystemGradientMode mode { get { return m_Mode; } set { m_Mode = value; } }
            public Color color { get { return m_ColorMax; } set { m_ColorMax = value; } }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public float duration { get { return S.duration; } set { S.duration = value; } }
            public bool loop { get { return S.loop; } set { S.loop = value; } }
            public bool playOnAwake { get { return S.playOnAwake; } set { S.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return S.startLifetime; } set { S.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return S.startSpeed; } set { S.startSpeed = value; } }
            public MinMaxCurve startSize { get { return S.startSize; } set { S.startSize = value; } }
            public MinMaxGradient startColor { get { return S.startColor; } set { S.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return S.gravityModifier; } set { S.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return S.simulationSpace; } set { S.simulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return S.scalingMode; } set { S.scalingMode = value; } }
            public int maxParticles { get { return S.maxParticles; } set { S.maxParticles = value; } }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get { return S.emissionEnabled; } set { S.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return S.rateOverTime; } set { S.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return S.rateOverDistance; } set { S.rateOverDistance = value; } }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get { return S.shapeEnabled; } set { S.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return S.shapeType; } set { S.shapeType = value; } }
            public Vector3 position { get { return S.shapePosition; } set { S.shapePosition = value; } }
            public Vector3 scale { get { return S.shapeScale; } set { S.shapeScale = value; } }
        }

        public partial struct NoiseModule
        {
            private readonly ParticleSystem system;
            internal NoiseModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get { return S.noiseEnabled; } set { S.noiseEnabled = value; } }
            public MinMaxCurve strength { get { return S.noiseStrength; } set { S.noiseStrength = value; } }
            public float frequency { get { return S.noiseFrequency; } set { S.noiseFrequency = value; } }
            public MinMaxCurve scrollSpeed { get { return S.noiseScrollSpeed; } set { S.noiseScrollSpeed = value; } }
            public ParticleSystemNoiseQuality quality { get { return S.noiseQuality; } set { S.noiseQuality = value; } }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get { return S.sizeOverLifetimeEnabled; } set { S.sizeOverLifetimeEnabled = value; } }
            public MinMaxCurve size { get { return S.sizeOverLifetime; } set { S.sizeOverLifetime = value; } }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            private Settings S => system.settings;

            public bool enabled { get { return S.colorOverLifetimeEnabled; } set { S.colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return S.colorOverLifetime; } set { S.colorOverLifetime = value; } }
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode;
        [SerializeField] private float m_SortingFudge;

        public ParticleSystemRenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
        public float sortingFudge { get { return m_SortingFudge; } set { m_SortingFudge = value; } }
    }
}
