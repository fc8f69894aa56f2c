// Stand-in for Unity's ParticleSystem: it keeps, ages and moves its particles; nothing is rendered.
// The player's frame loop calls ParticleSystem.TickAll(dt) once a frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere, Box }
    public enum ParticleSystemOverlapAction { Ignore, Kill }
    public enum ParticleSystemNoiseQuality { Low }
    public enum ParticleSystemTrailMode { PerParticle }
    public enum ParticleSystemTrailTextureMode { Stretch }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemSortMode { None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        private static int systems;
        private System.Random random = new System.Random(++systems);
        private List<Particle> particles = new List<Particle>();
        private float emissionDebt;

        public ParticleSystem() { all.Add(this); }

        public bool isPlaying { get; private set; }
        public int particleCount => particles.Count;
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public TrailModule trails { get; private set; } = new TrailModule();
        public TriggerModule trigger { get; private set; } = new TriggerModule();

        /// <summary>
        /// Both withChildren flags are ignored here (Play, Stop and Clear act on this system
        /// alone), unlike Unity, which also plays, stops or clears the child systems when
        /// withChildren is true.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear(bool withChildren = true) => particles.Clear();

        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < Math.Min(size, main.maxParticles); i++) this.particles.Add(particles[i]);
        }

        public void Emit(int count) => Emit(default, count);

        /// <summary>New particles are placed by the shape module; what emitParams sets overrides the main module.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            bool world = main.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
            {
                Vector3 point = ShapePoint(out Vector3 direction);
                if (world) { point = transform.TransformPoint(point); direction = transform.rotation * direction; }
                var p = new Particle
                {
                    position = !emitParams.hasPosition ? point : emitParams.applyShapeToPosition ? point + emitParams.position : emitParams.position,
                    velocity = emitParams.hasVelocity ? emitParams.velocity : direction * main.startSpeed.Value(Next()),
                    startLifetime = main.startLifetime.Value(Next()),
                    startSize = emitParams.hasStartSize ? emitParams.startSize : main.startSize.Value(Next()),
                    startColor = emitParams.hasStartColor ? emitParams.startColor : main.startColor.Value(Next()),
                    randomSeed = emitParams.hasRandomSeed ? emitParams.randomSeed : (uint)random.Next(1, int.MaxValue),
                };
                p.remainingLifetime = p.startLifetime;
                p.animatedVelocity = AnimatedVelocity(p.randomSeed);
                particles.Add(p);
            }
        }

        /// <summary>Simulates every ParticleSystem on an active GameObject; forgets destroyed ones.</summary>
        internal static void TickAll(float dt)
        {
            all.RemoveAll(ps => ps.destroyed);
            foreach (var ps in all.ToArray())
                if (ps.gameObject != null && ps.gameObject.activeInHierarchy) ps.Simulate(dt);
        }

        /// <summary>Ages and moves the particles (with gravity and velocity over lifetime), removes the dead and
        /// those inside a Kill trigger's collider bounds, and emits at the emission rate while playing.</summary>
        internal void Simulate(float dt)
        {
            if (dt <= 0f) return;
            bool world = main.simulationSpace == ParticleSystemSimulationSpace.World;
            bool kill = trigger.enabled && trigger.inside == ParticleSystemOverlapAction.Kill;
            // Gravity here is a fixed 9.81 down and ignores Physics.gravity, and the modifier and
            // the emission rate below are read at t = 0.5, so a range of two constants gives its
            // midpoint (0 and 2 give 1) each frame, where Unity picks a random value in the range.
            float fall = -9.81f * main.gravityModifier.Value(0.5f) * dt;
            int alive = 0;
            for (int i = 0; i < particles.Count; i++)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) continue;
                p.velocity.y += fall;
                p.animatedVelocity = AnimatedVelocity(p.randomSeed);
                p.position += p.totalVelocity * dt;
                if (kill && InsideTrigger(world ? p.position : transform.TransformPoint(p.position))) continue;
                particles[alive++] = p;
            }
            particles.RemoveRange(alive, particles.Count - alive);
            // Emission goes on as long as the system plays: there is no duration, so loop never
            // ends it, unlike Unity, where a system that does not loop stops emitting after its
            // duration.
            if (!isPlaying || !emission.enabled) return;
            emissionDebt += emission.rateOverTime.Value(0.5f) * dt;
            int due = (int)emissionDebt;
            emissionDebt -= due;
            Emit(due);
        }

        private float Next() => (float)random.NextDouble();

        private Vector3 AnimatedVelocity(uint seed)
        {
            // The space setting of this module is ignored here, and a curve gives only its
            // multiplier, so each particle keeps one velocity for its whole life. Unity evaluates
            // a curve over the particle's lifetime.
            var v = velocityOverLifetime;
            float t = seed % 1000u / 1000f;
            return v.enabled ? new Vector3(v.x.Value(t), v.y.Value(t), v.z.Value(t)) : Vector3.zero;
        }

        private bool InsideTrigger(Vector3 position)
        {
            foreach (var c in trigger.colliders)
                if (c is Collider collider && collider)
                {
                    Bounds b = collider.bounds;
                    Vector3 d = position - b.center, e = b.extents;
                    if (Math.Abs(d.x) <= e.x && Math.Abs(d.y) <= e.y && Math.Abs(d.z) <= e.z) return true;
                }
            return false;
        }

        /// <summary>A point of the shape in the system's local space, and the direction it starts moving in.</summary>
        private Vector3 ShapePoint(out Vector3 direction)
        {
            Vector3 random3 = RandomInBall();
            Vector3 randomDirection = random3.sqrMagnitude > 1e-6f ? random3.normalized : Vector3.up;
            if (!shape.enabled)
            {
                direction = Vector3.forward;
                return Vector3.zero;
            }
            Vector3 point;
            if (shape.shapeType == ParticleSystemShapeType.Box)
            {
                point = new Vector3(Next() - 0.5f, Next() - 0.5f, Next() - 0.5f);
                direction = Vector3.forward;
            }
            else
            {
                point = RandomInBall() * shape.radius;
                direction = randomDirection;
            }
            Quaternion rotation = Quaternion.Euler(shape.rotation);
            direction = rotation * Vector3.Lerp(direction, randomDirection, shape.randomDirectionAmount);
            direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : randomDirection;
            return shape.position + rotation * Vector3.Scale(point, shape.scale);
        }

        private Vector3 RandomInBall()
        {
            while (true)
            {
                var v = new Vector3(Next() * 2f - 1f, Next() * 2f - 1f, Next() * 2f - 1f);
                if (v.sqrMagnitude <= 1f) return v;
            }
        }

        internal override void AfterClone()
        {
            all.Add(this);
            random = new System.Random(++systems);
            particles = new List<Particle>(particles);
            foreach (var property in GetType().GetProperties())
                if (property.PropertyType.DeclaringType == typeof(ParticleSystem) && property.CanWrite)
                    property.SetValue(this, typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(property.GetValue(this), null));
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            internal Vector3 animatedVelocity;
            public float remainingLifetime;
            public float startLifetime;
            public float startSize;
            public Color32 startColor;
            public uint randomSeed;
            public Vector3 totalVelocity => velocity + animatedVelocity;
        }

        /// <summary>Only what is set overrides the system's own start values.</summary>
        public struct EmitParams
        {
            private Vector3 pos, vel;
            private float size;
            private Color32 color;
            private uint seed;
            internal bool hasPosition, hasVelocity, hasStartSize, hasStartColor, hasRandomSeed;

            public Vector3 position { get => pos; set { pos = value; hasPosition = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVelocity = true; } }
            public float startSize { get => size; set { size = value; hasStartSize = true; } }
            public Color32 startColor { get => color; set { color = value; hasStartColor = true; } }
            public uint randomSeed { get => seed; set { seed = value; hasRandomSeed = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        /// <summary>A constant, a random value between two constants, or a curve with a multiplier.</summary>
        public struct MinMaxCurve
        {
            private readonly float min, max;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float constant) { min = max = constant; curve = null; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value at t in [0, 1] between the two constants; a curve gives its multiplier.</summary>
            internal float Value(float t) => min + (max - min) * t;
        }

        /// <summary>A colour, a random colour between two, or a gradient.</summary>
        public struct MinMaxGradient
        {
            private readonly Color min, max;
            private readonly Gradient gradient;

            public MinMaxGradient(Color color) { min = max = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { this.min = min; this.max = max; gradient = null; }
            /// <summary>
            /// The gradient is stored but never evaluated, so a gradient gives plain white in this
            /// stub, unlike Unity, which samples the gradient.
            /// </summary>
            public MinMaxGradient(Gradient gradient) { min = max = Color.white; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            internal Color32 Value(float t) => Color.Lerp(min, max, t);
        }

        public sealed class MainModule
        {
            public bool loop = true;
            public bool playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier;
        }

        public sealed class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f;
            public float randomDirectionAmount;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale = Vector3.one;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        /// <summary>
        /// Simulate reads none of the noise, rotation, colour over lifetime, size over lifetime or
        /// trail settings below, so setting them changes nothing here, whereas Unity applies them
        /// to its particles.
        /// </summary>
        public sealed class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed;
            public bool damping = true;
            public ParticleSystemNoiseQuality quality;
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve z;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public sealed class TrailModule
        {
            public bool enabled;
            public ParticleSystemTrailMode mode;
            public float ratio = 1f;
            public MinMaxCurve lifetime = 1f;
            public float minVertexDistance = 0.2f;
            public bool worldSpace;
            public bool dieWithParticles = true;
            public bool sizeAffectsWidth = true;
            public bool sizeAffectsLifetime;
            public bool inheritParticleColor = true;
            public ParticleSystemTrailTextureMode textureMode;
            public MinMaxCurve widthOverTrail = 1f;
            public MinMaxGradient colorOverLifetime = Color.white;
        }

        public sealed class TriggerModule
        {
            internal Component[] colliders = new Component[0];
            public bool enabled;
            public ParticleSystemOverlapAction inside = ParticleSystemOverlapAction.Kill;

            public void SetCollider(int index, Component collider)
            {
                var copy = new Component[Math.Max(colliders.Length, index + 1)];
                colliders.CopyTo(copy, 0);
                copy[index] = collider;
                colliders = copy;
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Material trailMaterial { get; set; }
    }
}
