// Stand-in for Unity's engine (UnityEngine): particle systems, their modules and renderer. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Donut = 17 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Destroy = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    /// <summary>Keeps its settings (modules write through) and play state: plays on enable if playOnAwake, counts Emit'd particles for their start lifetime, ends a non-looping run after its duration, then runs its stopAction.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        static readonly List<ParticleSystem> s_Live = new List<ParticleSystem>();
        /// <summary>
        /// One generator with a fixed seed, shared by every system and re-seeded on engine reset,
        /// so sampled values repeat from run to run. Unity gives each system its own seed, picked
        /// anew on each play unless useAutoRandomSeed is turned off.
        /// </summary>
        static System.Random s_Random = new System.Random(0);
        static ParticleSystem()
        {
            Engine.OnFrameEnd += Step;
            Engine.OnReset += () => { s_Live.Clear(); s_Random = new System.Random(0); };
        }

        MainData m_Main = new MainData();
        EmissionData m_Emission = new EmissionData();
        ShapeData m_Shape = new ShapeData();
        VelocityData m_Velocity = new VelocityData();
        ColorData m_Color = new ColorData();
        SizeData m_Size = new SizeData();
        RotationData m_Rotation = new RotationData();
        NoiseData m_Noise = new NoiseData();
        TrailData m_Trails = new TrailData();

        /// <summary>
        /// Each particle is only its remaining life in seconds; no position, speed, size or colour
        /// is simulated. Only Emit adds particles: unlike Unity, nothing here emits at
        /// emission.rateOverTime while the system plays.
        /// </summary>
        [NonSerialized] readonly List<float> m_Particles = new List<float>();
        [NonSerialized] bool m_Playing, m_Emitting, m_StopActionDue;
        [NonSerialized] float m_Time;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);

        public bool isPlaying => m_Playing;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var s in Systems(withChildren))
            {
                if (s.m_Playing || !s.gameObject.activeInHierarchy) continue;
                s.m_Playing = s.m_Emitting = s.m_StopActionDue = true;
                s.m_Time = 0f;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.m_Playing = s.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_Particles.Clear();
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var s in Systems(withChildren)) s.m_Particles.Clear();
        }

        public void Emit(int count)
        {
            count = Math.Min(count, m_Main.maxParticles - m_Particles.Count);
            float t = m_Main.duration > 0f ? Mathf.Repeat(m_Time, m_Main.duration) / m_Main.duration : 0f;
            for (int i = 0; i < count; i++) m_Particles.Add(m_Main.startLifetime.Sample(s_Random, t));
        }

        void OnEnable()
        {
            s_Live.Add(this);
            if (m_Main.playOnAwake) Play(false);
        }

        void OnDisable()
        {
            s_Live.Remove(this);
            m_Playing = m_Emitting = m_StopActionDue = false;
            m_Particles.Clear();
        }

        internal override void OnDestroyed()
        {
            s_Live.Remove(this);
            base.OnDestroyed();
        }

        static void Step(float unscaledDeltaTime)
        {
            // Always scaled time, so a zero timeScale freezes every system. Unity can run a system
            // on unscaled time through main.useUnscaledTime, which this stub does not have.
            float dt = Time.deltaTime;
            foreach (var s in s_Live.ToArray())
                if (!s.m_Destroyed) s.Simulate(dt);
        }

        void Simulate(float dt)
        {
            if (dt <= 0f) return;
            for (int i = 0; i < m_Particles.Count; i++) m_Particles[i] -= dt;
            m_Particles.RemoveAll(life => life <= 0f);
            if (m_Playing)
            {
                m_Time += dt;
                if (!m_Main.loop && m_Time >= m_Main.duration) m_Emitting = false;
                if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
            }
            if (!m_Playing && m_StopActionDue && m_Particles.Count == 0)
            {
                m_StopActionDue = false;
                if (m_Main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            }
        }

        // ------------------------------------------------------------ module settings, kept on the system
        [Serializable] sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
                startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
        }
        [Serializable] sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        [Serializable] sealed class ShapeData
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, donutRadius = 0.2f;
            public Vector3 position, rotation, scale = Vector3.one;
        }
        [Serializable] sealed class VelocityData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x = 0f, y = 0f, z = 0f; }
        [Serializable] sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] sealed class SizeData { public bool enabled; public MinMaxCurve size = 1f; }
        [Serializable] sealed class RotationData { public bool enabled; public MinMaxCurve z = Mathf.PI / 4f; }
        [Serializable] sealed class NoiseData { public bool enabled; public MinMaxCurve strength = 1f, scrollSpeed = 0f; public float frequency = 0.5f; }
        [Serializable] sealed class TrailData { public bool enabled; public float ratio = 1f; public MinMaxCurve lifetime = 1f, widthOverTrail = 1f; }

        // ------------------------------------------------------------ modules: views that write through to their system
        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            MainData d => m_System.m_Main;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
            public MinMaxCurve startSizeX { get => d.startSizeX; set => d.startSizeX = value; }
            public MinMaxCurve startSizeY { get => d.startSizeY; set => d.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => d.startSizeZ; set => d.startSizeZ = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = Math.Max(0, value); }
            public ParticleSystemStopAction stopAction { get => d.stopAction; set => d.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }
            EmissionData d => m_System.m_Emission;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }
            ShapeData d => m_System.m_Shape;
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float donutRadius { get => d.donutRadius; set => d.donutRadius = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal VelocityOverLifetimeModule(ParticleSystem system) { m_System = system; }
            VelocityData d => m_System.m_Velocity;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }
            ColorData d => m_System.m_Color;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_System = system; }
            SizeData d => m_System.m_Size;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal RotationOverLifetimeModule(ParticleSystem system) { m_System = system; }
            RotationData d => m_System.m_Rotation;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem m_System;
            internal NoiseModule(ParticleSystem system) { m_System = system; }
            NoiseData d => m_System.m_Noise;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
            public MinMaxCurve scrollSpeed { get => d.scrollSpeed; set => d.scrollSpeed = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem m_System;
            internal TrailModule(ParticleSystem system) { m_System = system; }
            TrailData d => m_System.m_Trails;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public float ratio { get => d.ratio; set => d.ratio = value; }
            public MinMaxCurve lifetime { get => d.lifetime; set => d.lifetime = value; }
            public MinMaxCurve widthOverTrail { get => d.widthOverTrail; set => d.widthOverTrail = value; }
        }

        // ------------------------------------------------------------ values
        [Serializable]
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_Min, m_Max, m_Multiplier;
            AnimationCurve m_Curve;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_Max = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_Multiplier = multiplier; m_Curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public ParticleSystemCurveMode mode => m_Mode;
            public float constant => m_Max;
            public AnimationCurve curve => m_Curve;

            /// <summary>A value for a new particle: the constant, a random one between the two, or the curve at time t (0..1).</summary>
            internal float Sample(System.Random random, float t) => m_Mode switch
            {
                ParticleSystemCurveMode.TwoConstants => m_Min + (m_Max - m_Min) * (float)random.NextDouble(),
                ParticleSystemCurveMode.Curve => m_Curve != null ? m_Curve.Evaluate(t) * m_Multiplier : 0f,
                _ => m_Max,
            };
        }

        [Serializable]
        public struct MinMaxGradient
        {
            Color m_Max;
            Gradient m_Gradient;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; m_Max = color; }
            /// <summary>
            /// The min colour is not kept here, while Unity keeps it as colorMin beside colorMax.
            /// </summary>
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; m_Max = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; m_Gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public ParticleSystemGradientMode mode { get; set; }
            public Color color => m_Max;
            public Gradient gradient => m_Gradient;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
