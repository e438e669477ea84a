// Stand-in for the engine's ParticleSystem (UnityEngine): the system holds its settings and whether it plays; the
// modules are views whose setters write back into the system, as in the engine. No particles are simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public enum ParticleSystemGradientMode { Gradient = 0, Color = 1, TwoGradients = 2, TwoColors = 3 }

    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Circle = 10 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
        [SerializeField] internal float m_Duration = 5f;
        [SerializeField] internal bool m_Looping = true;
        [SerializeField] internal bool m_PlayOnAwake = true;
        [SerializeField] internal int m_MaxParticles = 1000;
        [SerializeField] internal ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] internal ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] internal MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        [SerializeField] internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_GravityModifier = 0f;
        [SerializeField] internal bool m_EmissionEnabled = true;
        [SerializeField] internal MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance = 0f;
        [SerializeField] internal Burst[] m_Bursts = new Burst[0];
        [SerializeField] internal bool m_ShapeEnabled = true;
        [SerializeField] internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] internal float m_ShapeRadius = 1f;
        [SerializeField] internal bool m_ColorOverLifetimeEnabled;
        [SerializeField] internal MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white);
        [SerializeField] internal bool m_SizeOverLifetimeEnabled;
        [SerializeField] internal MinMaxCurve m_SizeOverLifetime = 1f;
        private bool? _playing;   // null until Play/Stop: then it plays if playOnAwake and its object is active

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// Play sets this flag to true and Stop sets it to false at once. Loop and duration never
        /// end play here, whereas in Unity a non-looping system stops playing on its own once its
        /// duration has passed and its last particles have died.
        /// </summary>
        public bool isPlaying => _playing ?? (m_PlayOnAwake && gameObject.activeInHierarchy);

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem p in Family(withChildren)) p._playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored, and both behaviours only clear the playing flag. In Unity,
        /// StopEmittingAndClear also removes the living particles at once, while StopEmitting lets
        /// them live out their lifetime.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren)) p._playing = false;
        }

        private ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // A multiplier reads and writes the constant (max) of constant modes and the curve multiplier of curve modes.
        private static float Multiplier(MinMaxCurve c) => c.mode == ParticleSystemCurveMode.Constant || c.mode == ParticleSystemCurveMode.TwoConstants ? c.constantMax : c.curveMultiplier;

        private static MinMaxCurve WithMultiplier(MinMaxCurve c, float m)
        {
            if (c.mode == ParticleSystemCurveMode.Constant || c.mode == ParticleSystemCurveMode.TwoConstants) c.m_ConstantMax = m;
            else c.m_CurveMultiplier = m;
            return c;
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }

            /// <summary>
            /// The setter takes any value at any time, while Unity reports an error when duration
            /// is set on a system that is still playing.
            /// </summary>
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Looping; set => s.m_Looping = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public float startSizeMultiplier { get => Multiplier(s.m_StartSize); set => s.m_StartSize = WithMultiplier(s.m_StartSize, value); }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public float rateOverTimeMultiplier { get => Multiplier(s.m_RateOverTime); set => s.m_RateOverTime = WithMultiplier(s.m_RateOverTime, value); }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => Multiplier(s.m_RateOverDistance); set => s.m_RateOverDistance = WithMultiplier(s.m_RateOverDistance, value); }
            public int burstCount => s.m_Bursts.Length;
            public void SetBursts(Burst[] bursts) => s.m_Bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            public Burst GetBurst(int index) => s.m_Bursts[index];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_ColorOverLifetimeEnabled; set => s.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_SizeOverLifetimeEnabled; set => s.m_SizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => s.m_SizeOverLifetime; set => s.m_SizeOverLifetime = value; }
        }

        [Serializable]
        public struct Burst
        {
            public Burst(float _time, short _count) { time = _time; count = _count; }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            internal ParticleSystemCurveMode m_Mode;
            internal float m_ConstantMin, m_ConstantMax, m_CurveMultiplier;
            internal AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }

            public ParticleSystemCurveMode mode => m_Mode;
            public float constant => m_ConstantMax;
            public float constantMin => m_ConstantMin;
            public float constantMax => m_ConstantMax;
            public float curveMultiplier => m_CurveMultiplier;
            public AnimationCurve curve => m_CurveMax;
            public AnimationCurve curveMin => m_CurveMin;
            public AnimationCurve curveMax => m_CurveMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Color m_ColorMin, m_ColorMax;
            private Gradient m_GradientMin, m_GradientMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }

            public ParticleSystemGradientMode mode => m_Mode;
            public Color color => m_ColorMax;
            public Color colorMin => m_ColorMin;
            public Color colorMax => m_ColorMax;
            public Gradient gradient => m_GradientMax;
            public Gradient gradientMin => m_GradientMin;
            public Gradient gradientMax => m_GradientMax;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
