// Stand-in for the Unity engine's particle systems: no particles are simulated or drawn. A ParticleSystem
// holds its modules' settings (main, emission, shape, colour over lifetime, colour by speed, size and
// velocity over lifetime, noise, trails, lights, ...) as data that Instantiate copies, and the module
// structs read and write them, as in Unity (a module is a handle: `var main = ps.main; main.loop = true;`
// changes the system). Playback is a small clock: Play, Stop (StopEmitting lets the last particles live
// out main.startLifetime; StopEmittingAndClear ends at once), Pause, Clear and the queries isPlaying,
// isEmitting, isPaused, isStopped, time, IsAlive. A system that was never played nor stopped counts as
// playing from when it is looked at if main.playOnAwake (Unity's default) and its object is active.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The settings classes hold the data, the module structs and MinMaxCurve/MinMaxGradient read
    /// and write it, and the playback members share a few private fields that Own sets up on first
    /// use. Every playback answer is worked out afresh from Time.time and those fields, so nothing
    /// advances between calls.
    /// </summary>
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemEmitterVelocityMode { Transform, Rigidbody, Custom }
    public enum ParticleSystemRingBufferMode { Disabled, PauseUntilReplaced, LoopUntilReplaced }
    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20,
    }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemTrailMode { PerParticle, Ribbon }
    public enum ParticleSystemTrailTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // ---- value types of the settings ----

        /// <summary>A colour setting: one colour, two, a gradient, two gradients or a random colour.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Color m_ColorMin, m_ColorMax;
            [SerializeField] private Gradient m_GradientMin, m_GradientMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);
            /// <summary>
            /// A missing gradient reads as white here, where Unity's Evaluate calls the gradient
            /// directly and throws a NullReferenceException when it is null.
            /// </summary>
            public Color Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemGradientMode.Color => m_ColorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor),
                ParticleSystemGradientMode.TwoGradients => Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
                ParticleSystemGradientMode.RandomColor => m_GradientMax?.Evaluate(lerpFactor) ?? Color.white,
                _ => m_GradientMax?.Evaluate(time) ?? Color.white,
            };

            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        /// <summary>A number setting: a constant, two constants, a curve or two curves.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_ConstantMin, m_ConstantMax, m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = m_ConstantMax = constant; m_CurveMultiplier = 1; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; m_CurveMultiplier = 1; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max; }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);
            /// <summary>
            /// A missing curve counts as 0 here, where Unity's Evaluate calls the curve directly
            /// and throws a NullReferenceException when it is null.
            /// </summary>
            public float Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemCurveMode.Constant => m_ConstantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier,
                _ => Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier,
            };

            /// <summary>The largest value it can take (for lifetimes and the like).</summary>
            internal float Max => m_Mode switch
            {
                ParticleSystemCurveMode.Constant => m_ConstantMax,
                ParticleSystemCurveMode.TwoConstants => MathF.Max(m_ConstantMin, m_ConstantMax),
                _ => m_CurveMultiplier * MathF.Max(Peak(m_CurveMin), Peak(m_CurveMax)),
            };
            private static float Peak(AnimationCurve c) => c == null || c.length == 0 ? 0f : c.keys.Max(k => k.value);

            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;
            public Burst(float time, short count) : this(time, (float)count) { }
            public Burst(float time, float count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
        }

        public struct Particle
        {
            public Vector3 position, velocity, rotation3D, angularVelocity3D, startSize3D;
            public float remainingLifetime, startLifetime, startSize, rotation, angularVelocity;
            public Color32 startColor;
            public uint randomSeed;
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, rotation;
            public Color32 startColor;
        }

        // ---- the settings, kept as data that Instantiate copies ----
        [Serializable] internal class MainData
        {
            public float duration = 5f, gravityModifierMultiplier, simulationSpeed = 1f, startDelayMultiplier = 1f, flipRotation;
            public bool loop = true, prewarm, playOnAwake = true, startSize3D, startRotation3D, useUnscaledTime;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
                startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public Transform customSimulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode;
            public ParticleSystemRingBufferMode ringBufferMode;
        }
        [Serializable] internal class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = Array.Empty<Burst>();
        }
        [Serializable] internal class ShapeData
        {
            public bool enabled = true, alignToDirection;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f, length = 5f, randomDirectionAmount, sphericalDirectionAmount, donutRadius = 0.2f;
            public Vector3 position, rotation, scale = Vector3.one, boxThickness;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
        }
        [Serializable] internal class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
            public Vector2 range = new(0, 1);
        }
        [Serializable] internal class CurveData
        {
            public bool enabled, separateAxes;
            public MinMaxCurve value = 1f, x = 0f, y = 0f, z = 0f;
            public float multiplier = 1f;
            public ParticleSystemSimulationSpace space;
        }
        [Serializable] internal class TrailData
        {
            public bool enabled, inheritParticleColor = true, dieWithParticles = true, sizeAffectsWidth = true, worldSpace;
            public ParticleSystemTrailMode mode;
            public ParticleSystemTrailTextureMode textureMode;
            public float ratio = 1f, minVertexDistance = 0.2f;
            public MinMaxCurve lifetime = 1f, widthOverTrail = 1f;
            public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white;
        }
        [Serializable] internal class LightsData
        {
            public bool enabled, useParticleColor = true, sizeAffectsRange = true, alphaAffectsIntensity = true;
            public Light light;
            public float ratio;
            public int maxLights = 20;
            public MinMaxCurve range = 1f, intensity = 1f;
        }
        [Serializable] internal class NoiseData
        {
            public bool enabled, separateAxes, damping = true;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
            public int octaveCount = 1;
        }
        [Serializable] internal class EnabledData
        {
            public bool enabled;
        }

        [SerializeField] private MainData m_Main = new();
        [SerializeField] private EmissionData m_Emission = new();
        [SerializeField] private ShapeData m_Shape = new();
        [SerializeField] private ColorData m_ColorOverLifetime = new();
        [SerializeField] private ColorData m_ColorBySpeed = new();
        [SerializeField] private NoiseData m_Noise = new();
        [SerializeField] private TrailData m_Trails = new();
        [SerializeField] private LightsData m_Lights = new();
        [SerializeField] private EnabledData m_Collision = new();
        [SerializeField] private EnabledData m_Trigger = new();

        // ---- the modules: handles onto the data ----
        public struct MainModule
        {
            private readonly MainData d;
            internal MainModule(MainData data) { d = data; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startDelay { get => d.startDelay; set => d.startDelay = value; }
            /// <summary>
            /// The multiplier is kept apart from startDelay, so setting it changes neither
            /// startDelay nor what startDelay.Evaluate returns; Unity applies it as startDelay's
            /// multiplier.
            /// </summary>
            public float startDelayMultiplier { get => d.startDelayMultiplier; set => d.startDelayMultiplier = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startSizeX { get => d.startSizeX; set => d.startSizeX = value; }
            public MinMaxCurve startSizeY { get => d.startSizeY; set => d.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => d.startSizeZ; set => d.startSizeZ = value; }
            public bool startRotation3D { get => d.startRotation3D; set => d.startRotation3D = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve startRotationX { get => d.startRotationX; set => d.startRotationX = value; }
            public MinMaxCurve startRotationY { get => d.startRotationY; set => d.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => d.startRotationZ; set => d.startRotationZ = value; }
            public float flipRotation { get => d.flipRotation; set => d.flipRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            /// <summary>
            /// Only constantMax is written, which Evaluate reads in Constant mode alone; in Curve
            /// or TwoCurves mode, setting this leaves gravityModifier's result unchanged, whereas
            /// Unity scales the curve by it.
            /// </summary>
            public float gravityModifierMultiplier { get => d.gravityModifier.constantMax; set { var c = d.gravityModifier; c.constantMax = value; d.gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public Transform customSimulationSpace { get => d.customSimulationSpace; set => d.customSimulationSpace = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            /// <summary>
            /// Stored only: when a system here stops or dies out, its object is never disabled or
            /// destroyed and no callback runs, unlike Unity, which carries out the stop action.
            /// </summary>
            public ParticleSystemStopAction stopAction { get => d.stopAction; set => d.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => d.cullingMode; set => d.cullingMode = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => d.emitterVelocityMode; set => d.emitterVelocityMode = value; }
            public ParticleSystemRingBufferMode ringBufferMode { get => d.ringBufferMode; set => d.ringBufferMode = value; }
        }

        public struct EmissionModule
        {
            private readonly EmissionData d;
            internal EmissionModule(EmissionData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) => d.bursts = bursts.Take(size).ToArray();
        }

        public struct ShapeModule
        {
            private readonly ShapeData d;
            internal ShapeModule(ShapeData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float arc { get => d.arc; set => d.arc = value; }
            public float length { get => d.length; set => d.length = value; }
            public float donutRadius { get => d.donutRadius; set => d.donutRadius = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
            public Vector3 boxThickness { get => d.boxThickness; set => d.boxThickness = value; }
            public bool alignToDirection { get => d.alignToDirection; set => d.alignToDirection = value; }
            public float randomDirectionAmount { get => d.randomDirectionAmount; set => d.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => d.sphericalDirectionAmount; set => d.sphericalDirectionAmount = value; }
            public Mesh mesh { get => d.mesh; set => d.mesh = value; }
            public MeshRenderer meshRenderer { get => d.meshRenderer; set => d.meshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => d.skinnedMeshRenderer; set => d.skinnedMeshRenderer = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ColorData d;
            internal ColorOverLifetimeModule(ColorData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ColorData d;
            internal ColorBySpeedModule(ColorData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
            public Vector2 range { get => d.range; set => d.range = value; }
        }

        /// <summary>The curve modules (size, velocity, force, rotation, limits): one value or three axes.</summary>
        public struct SizeOverLifetimeModule
        {
            private readonly CurveData d;
            internal SizeOverLifetimeModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
            public MinMaxCurve size { get => d.value; set => d.value = value; }
            public float sizeMultiplier { get => d.multiplier; set => d.multiplier = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct SizeBySpeedModule
        {
            private readonly CurveData d;
            internal SizeBySpeedModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.value; set => d.value = value; }
            public float sizeMultiplier { get => d.multiplier; set => d.multiplier = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly CurveData d;
            internal VelocityOverLifetimeModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly CurveData d;
            internal LimitVelocityOverLifetimeModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve limit { get => d.value; set => d.value = value; }
            /// <summary>
            /// Unity's drag is a MinMaxCurve; here it is a float that reads only the constant of
            /// the y curve and replaces that curve with a constant on set.
            /// </summary>
            public float drag { get => d.y.constant; set => d.y = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly CurveData d;
            internal ForceOverLifetimeModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly CurveData d;
            internal RotationOverLifetimeModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct InheritVelocityModule
        {
            private readonly CurveData d;
            internal InheritVelocityModule(CurveData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve curve { get => d.value; set => d.value = value; }
        }

        public struct NoiseModule
        {
            private readonly NoiseData d;
            internal NoiseModule(NoiseData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
            public MinMaxCurve scrollSpeed { get => d.scrollSpeed; set => d.scrollSpeed = value; }
            public bool damping { get => d.damping; set => d.damping = value; }
            public int octaveCount { get => d.octaveCount; set => d.octaveCount = value; }
        }

        public struct TrailModule
        {
            private readonly TrailData d;
            internal TrailModule(TrailData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemTrailMode mode { get => d.mode; set => d.mode = value; }
            public ParticleSystemTrailTextureMode textureMode { get => d.textureMode; set => d.textureMode = value; }
            public float ratio { get => d.ratio; set => d.ratio = value; }
            public MinMaxCurve lifetime { get => d.lifetime; set => d.lifetime = value; }
            public float minVertexDistance { get => d.minVertexDistance; set => d.minVertexDistance = value; }
            public bool worldSpace { get => d.worldSpace; set => d.worldSpace = value; }
            public bool dieWithParticles { get => d.dieWithParticles; set => d.dieWithParticles = value; }
            public bool sizeAffectsWidth { get => d.sizeAffectsWidth; set => d.sizeAffectsWidth = value; }
            public bool inheritParticleColor { get => d.inheritParticleColor; set => d.inheritParticleColor = value; }
            public MinMaxGradient colorOverLifetime { get => d.colorOverLifetime; set => d.colorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => d.colorOverTrail; set => d.colorOverTrail = value; }
            public MinMaxCurve widthOverTrail { get => d.widthOverTrail; set => d.widthOverTrail = value; }
        }

        public struct LightsModule
        {
            private readonly LightsData d;
            internal LightsModule(LightsData data) { d = data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public Light light { get => d.light; set => d.light = value; }
            public float ratio { get => d.ratio; set => d.ratio = value; }
            public bool useParticleColor { get => d.useParticleColor; set => d.useParticleColor = value; }
            public bool sizeAffectsRange { get => d.sizeAffectsRange; set => d.sizeAffectsRange = value; }
            public bool alphaAffectsIntensity { get => d.alphaAffectsIntensity; set => d.alphaAffectsIntensity = value; }
            public MinMaxCurve range { get => d.range; set => d.range = value; }
            public MinMaxCurve intensity { get => d.intensity; set => d.intensity = value; }
            public int maxLights { get => d.maxLights; set => d.maxLights = value; }
        }

        /// <summary>The modules whose settings the stand-in keeps only as on/off.</summary>
        public struct CollisionModule { private readonly EnabledData d; internal CollisionModule(EnabledData x) { d = x; } public bool enabled { get => d.enabled; set => d.enabled = value; } }
        public struct TriggerModule { private readonly EnabledData d; internal TriggerModule(EnabledData x) { d = x; } public bool enabled { get => d.enabled; set => d.enabled = value; } }
        /// <summary>
        /// Always 0 in this stub, since no sub-emitters are kept; Unity returns the number of
        /// sub-emitters the system has.
        /// </summary>
        public struct SubEmittersModule { private readonly EnabledData d; internal SubEmittersModule(EnabledData x) { d = x; } public bool enabled { get => d.enabled; set => d.enabled = value; } public int subEmittersCount => 0; }
        public struct TextureSheetAnimationModule { private readonly EnabledData d; internal TextureSheetAnimationModule(EnabledData x) { d = x; } public bool enabled { get => d.enabled; set => d.enabled = value; } }
        public struct ExternalForcesModule { private readonly EnabledData d; internal ExternalForcesModule(EnabledData x) { d = x; } public bool enabled { get => d.enabled; set => d.enabled = value; } }
        public struct CustomDataModule { private readonly EnabledData d; internal CustomDataModule(EnabledData x) { d = x; } public bool enabled { get => d.enabled; set => d.enabled = value; } }

        public MainModule main => new(m_Main);
        public EmissionModule emission => new(m_Emission);
        public ShapeModule shape => new(m_Shape);
        public ColorOverLifetimeModule colorOverLifetime => new(m_ColorOverLifetime);
        public ColorBySpeedModule colorBySpeed => new(m_ColorBySpeed);
        public NoiseModule noise => new(m_Noise);
        public TrailModule trails => new(m_Trails);
        public LightsModule lights => new(m_Lights);
        public CollisionModule collision => new(m_Collision);
        public TriggerModule trigger => new(m_Trigger);

        public uint randomSeed;

        // ---- playback ----
        // The state belongs to this instance only (a copy made by Instantiate starts afresh).
        private int _stateOwner;
        private bool _playing, _emitting, _paused;
        private float _startTime, _stopTime, _pausedAt;
        private int _emitted;

        private void Own()
        {
            if (_stateOwner == GetInstanceID())
            {
                return;
            }
            _stateOwner = GetInstanceID();
            var awake = m_Main.playOnAwake && gameObject != null && gameObject.activeInHierarchy;
            _playing = _emitting = awake;
            _paused = false;
            _startTime = Time.time;
            _stopTime = float.NegativeInfinity;
            _emitted = 0;
        }

        private IEnumerable<ParticleSystem> Targets(bool withChildren) =>
            withChildren && gameObject != null ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.Own();
                if (ps._paused)
                {
                    ps._startTime += Time.time - ps._pausedAt;
                    ps._paused = false;
                }
                if (!ps.isEmitting)
                {
                    ps._startTime = Time.time;
                }
                ps._playing = ps._emitting = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.Own();
                if (ps._emitting)
                {
                    ps._stopTime = Time.time;
                }
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps._playing = false;
                    ps._emitted = 0;
                }
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.Own();
                if (!ps._paused)
                {
                    ps._paused = true;
                    ps._pausedAt = Time.time;
                }
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.Own();
                ps._emitted = 0;
                if (!ps._emitting)
                {
                    ps._playing = false;
                }
            }
        }

        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.Own();
                if (restart)
                {
                    ps._startTime = Time.time;
                }
                ps._startTime -= t;
                ps._playing = true;
                ps._paused = true;
                ps._pausedAt = Time.time;
            }
        }

        public void Emit(int count)
        {
            Own();
            _emitted += count;
            if (!_playing)
            {
                _playing = true;
                _stopTime = Time.time;
            }
        }
        /// <summary>
        /// The EmitParams are dropped and only the count is added, whereas Unity gives the emitted
        /// particles the position, velocity, size, lifetime, rotation and colour set in them.
        /// </summary>
        public void Emit(EmitParams p, int count) => Emit(count);

        private float Elapsed => (_paused ? _pausedAt : Time.time) - _startTime;
        private float Lifetime => m_Main.startLifetime.Max;

        /// <summary>Seconds into the current cycle (0..duration).</summary>
        public float time
        {
            get
            {
                Own();
                var e = Elapsed;
                var d = MathF.Max(m_Main.duration, 1e-4f);
                return m_Main.loop ? e % d : MathF.Min(e, d);
            }
            set
            {
                Own();
                _startTime = (_paused ? _pausedAt : Time.time) - value;
            }
        }

        public bool isEmitting
        {
            get
            {
                Own();
                return _playing && _emitting && !_paused && (m_Main.loop || Elapsed < m_Main.duration);
            }
        }

        public bool isPlaying
        {
            get
            {
                Own();
                if (!_playing || _paused)
                {
                    return false;
                }
                if (_emitting)
                {
                    return m_Main.loop || Elapsed < m_Main.duration + Lifetime;
                }
                return Time.time - _stopTime < Lifetime;
            }
        }

        public bool isPaused
        {
            get
            {
                Own();
                return _paused;
            }
        }

        public bool isStopped => !isPlaying && !isPaused;

        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => Targets(withChildren).Any(ps => ps.isPlaying || ps.isPaused);

    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public Mesh mesh;
        public Vector3 pivot;
        public ParticleSystemRenderSpace alignment;
        /// <summary>
        /// Only the first mesh is kept, whereas Unity stores up to four meshes and picks among them
        /// per particle.
        /// </summary>
        public void SetMeshes(Mesh[] meshes) => mesh = meshes != null && meshes.Length > 0 ? meshes[0] : null;
        /// <summary>
        /// The size argument is ignored here and the whole array is handed on; Unity uses only the
        /// first size meshes.
        /// </summary>
        public void SetMeshes(Mesh[] meshes, int size) => SetMeshes(meshes);
        internal override Mesh LocalMesh() => null;
    }
}
