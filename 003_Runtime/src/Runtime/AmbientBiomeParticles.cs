/*
 * Maintains an ambient particle volume that follows an observer, driven from LateUpdate through
 * Tick. Tick syncs wind from an optional directional WindZone. It calls ApplySettings when the
 * component is marked dirty or when the profile revision or world scale changed, then moves a
 * forward-biased box emitter onto the observer. Six child particle systems sit in the runtime
 * array: four profile layers, wind wisps at index 4, and detached residue at index 5, which reuses
 * the trail layer's definition. Refill keeps the pools at budget as the observer moves or turns,
 * and UpdateTrailRetirements fades trail and wind particles out. EmitResidue spawns residue from
 * live trail particles, and UpdateWakes rebuilds a world-space mote mesh from trail particle
 * positions. Public setters only change fields and call RequestSettings, so the particle systems
 * themselves change only inside ApplySettings.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelvaBex.AmbientParticlesEssentials
{
    /// <summary>
    /// Keeps an ambient particle volume around the observer, made of independently toggled layers,
    /// optional wind wisps, detached trail residue and world-space wake motes. Fallback materials and
    /// the wake mesh are created at runtime and never saved with the scene.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BelvaBex/Ambient Particles Essentials/Ambient Biome Particles")]
    public sealed class AmbientBiomeParticles : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for particleCount, enforced by its Range attribute, by OnValidate and by
        /// SetParticleCount.
        /// </summary>
        public const int MaximumParticles = 1200;
        /// <summary>
        /// Cap on motes written per wake mesh rebuild. At four vertices per mote this is at most
        /// 8800 vertices, which fits the 16-bit index format the wake mesh is created with.
        /// </summary>
        public const int MaximumWakeMotes = 2200;
        public const int DefaultParticleBudget = 800;
        public const float DefaultSpawnRadius = 20f;

        [Header("Profile")]
        [SerializeField] private AmbientParticleProfile profile;
        [Tooltip("Optional override for all layers. Leave empty for the profile materials.")]
        [SerializeField] private Material particleMaterial;
        [Header("Global brightness")]
        [Range(0f, 8f)] [SerializeField] private float globalBrightness = 1f;
        [Header("Follow")]
        [SerializeField] private Transform followTarget;
        /// <summary>
        /// Used only when followTarget is null. If no main camera is found either, Tick centres the
        /// volume on this component's own transform.
        /// </summary>
        [SerializeField] private bool useMainCameraWhenTargetMissing = true;
        /// <summary>
        /// Fraction of the scaled spawn radius the observer must move before a refill. At radius 20
        /// and scale 1 the threshold is 5 m, and it never drops below 0.5 m.
        /// </summary>
        [Range(0.1f, 1f)] [SerializeField] private float recenterRadiusFraction = 0.25f;
        [Header("View-Weighted Emission")]
        [Range(0f, 0.8f)] [SerializeField] private float forwardBias = 0.4f;
        /// <summary>
        /// Widens the region in which Refill keeps existing particles, so a small turn or step does
        /// not discard particles at the box edge.
        /// </summary>
        [Range(1f, 2f)] [SerializeField] private float retainedVolumePadding = 1.15f;
        [Header("Layers")]
        [SerializeField] private bool fineLayer = true;
        [SerializeField] private bool detailLayer = true;
        [SerializeField] private bool accentLayer = true;
        [SerializeField] private bool trailLayer = true;
        [Header("Runtime Controls")]
        [Range(0.01f, 1f)] [SerializeField] private float density = 0.8f;
        [Tooltip("Total budget across ALL layers. Disabled layers save their share.")]
        [Range(16, MaximumParticles)] [SerializeField] private int particleCount = DefaultParticleBudget;
        [Tooltip("Relative amount of trail particles and their residue. 1 uses the profile balance; 0 removes them. Shares the total budget with other layers.")]
        [Range(0f, 5f)] [SerializeField] private float trailAmount = 3f;
        [Tooltip("Seconds for a trail head and its 3D wake to fade when they leave the volume or approach the observer. Detached residue has its own lifetime.")]
        [Range(0.2f, 2f)] [SerializeField] private float trailFadeDuration = 0.85f;
        [Range(0.1f, 4f)] [SerializeField] private float particleSizeMultiplier = 1f;
        /// <summary>
        /// Besides start speed, this also scales gravity, profile wind, vertical speed, noise
        /// scroll, angular speed and residue drift.
        /// </summary>
        [Range(0f, 4f)] [SerializeField] private float movementSpeedMultiplier = 1f;
        /// <summary>
        /// Scales noise strength; at zero the noise module is switched off, because ConfigureLayer
        /// enables it only above 0.001.
        /// </summary>
        [Range(0f, 4f)] [SerializeField] private float turbulenceMultiplier = 1f;
        [Header("Directional wind — added to natural motion")]
        [SerializeField] private bool windEnabled;
        [Tooltip("Optional directional WindZone. Uses forward yaw and windMain; spherical zones are ignored.")]
        [SerializeField] private WindZone windSource;
        [Tooltip("World-space yaw: 0 = +Z, 90 = +X. Zero degrees is a valid direction.")]
        [Range(0f, 360f)] [SerializeField] private float windAngle = 65f;
        [Range(0f, 1.5f)] [SerializeField] private float windStrength = 0.12f;
        [SerializeField] private bool windVisuals = true;
        /// <summary>
        /// The wisp count is further limited to one twentieth of the total budget. At a total of
        /// 640 the limit is 32, so all 8 wisps fit.
        /// </summary>
        [Range(0, 12)] [SerializeField] private int windWispCount = 8;
        /// <summary>
        /// Definition for runtime index 4. It is the only layer whose Unity trail module is
        /// enabled, and its lifetime base is a fixed 4 seconds instead of the profile lifetime.
        /// </summary>
        [SerializeField] private AmbientParticleLayer windWisps = new AmbientParticleLayer(
            "Wind wisps", 0f, 0.2f, 1f, 0.35f, Vector2.zero, Vector2.zero, Vector2.one,
            new Color(0.7f, 0.8f, 0.9f, 0.22f))
        {
            trails = true,
            trailLifetime = 1.2f,
            trailWidth = 0.06f,
            trailOpacity = 0.7f,
            noiseFrequency = 0.35f,
        };
        [Header("Volume and transparency")]
        [Range(0f, 1f)] [SerializeField] private float opacity = 1f;
        /// <summary>
        /// Base size of the emission box: ConfigureVolumes makes it 1.7 × radius wide and 2.2 ×
        /// radius deep, both multiplied by world scale.
        /// </summary>
        [Range(2f, 32f)] [SerializeField] private float spawnRadius = DefaultSpawnRadius;

        /// <summary>
        /// Returned by Definition when there is no profile, when the index is outside the profile's
        /// layers, or when GetLayer returns null.
        /// </summary>
        private static readonly AmbientParticleLayer LegacyLayer = new AmbientParticleLayer(
            "Ambient particles", 1f, 1f, 1f, 1f, Vector2.zero, Vector2.zero, Vector2.one, Color.white);
        /// <summary>
        /// Holds everything tied to one child particle system, indexed the same way as Definition.
        /// </summary>
        private sealed class LayerRuntime
        {
            internal ParticleSystem system;
            internal ParticleSystemRenderer renderer;
            /// <summary>
            /// Scratch array shared by Refill, EmitResidue, UpdateWakes and UpdateTrailRetirements.
            /// Each of them refills it with GetParticles before reading, so its contents never
            /// carry over between them.
            /// </summary>
            internal ParticleSystem.Particle[] buffer;
            /// <summary>
            /// Maximum live particles for this system. Zero means the layer is stopped and its
            /// renderer disabled.
            /// </summary>
            internal int budget;
            /// <summary>
            /// Per-renderer properties. The trail layer's brightness and camera fade are also
            /// copied into the wake mesh's block.
            /// </summary>
            internal readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            /// <summary>
            /// Particles currently fading out, keyed by randomSeed and holding the colour they had
            /// when retirement began.
            /// </summary>
            internal readonly Dictionary<uint, Retirement> retiring = new Dictionary<uint, Retirement>();
            /// <summary>
            /// Scratch collections reused on each retirement pass to find and drop entries for
            /// particles that no longer exist.
            /// </summary>
            internal readonly HashSet<uint> liveSeeds = new HashSet<uint>();
            internal readonly List<uint> staleSeeds = new List<uint>();
        }
        /// <summary>
        /// Slots 0 to 3 are the profile layers, 4 is wind wisps and 5 is detached residue; Tick and
        /// ApplySettings index them by these fixed numbers.
        /// </summary>
        private readonly LayerRuntime[] runtime = new LayerRuntime[6];
        /// <summary>
        /// One wake per trail particle, keyed by that particle's randomSeed. seen marks whether the
        /// particle was found in the current rebuild, and motesPerSample is fixed when the track is
        /// created.
        /// </summary>
        private sealed class WakeTrack
        {
            internal Color32 color;
            internal bool seen;
            internal int motesPerSample;
            internal readonly List<WakePoint> points = new List<WakePoint>(48);
        }
        private struct Retirement
        {
            internal float started;
            internal Color32 originalColor;
        }
        /// <summary>
        /// id comes from wakePointSequence, so every point gets a distinct value that feeds the
        /// per-mote jitter seed.
        /// </summary>
        private struct WakePoint
        {
            internal Vector3 position;
            internal float time;
            internal uint id;
        }
        /// <summary>
        /// Tracks whose points have all expired and whose particle was not seen are removed after
        /// enumeration through expiredWakeSeeds, since the dictionary cannot change during the
        /// foreach.
        /// </summary>
        private readonly Dictionary<uint, WakeTrack> wakeTracks = new Dictionary<uint, WakeTrack>();
        private readonly List<uint> expiredWakeSeeds = new List<uint>();
        /// <summary>
        /// Mesh attribute lists reused on every wake rebuild. Motion and times go into UV channels
        /// 1 and 2.
        /// </summary>
        private readonly List<Vector3> wakeVertices = new List<Vector3>(4096);
        private readonly List<Vector2> wakeUvs = new List<Vector2>(4096);
        private List<Vector4> wakeMotion = new List<Vector4>(4096);
        private List<Vector2> wakeTimes = new List<Vector2>(4096);
        private readonly List<Color32> wakeColors = new List<Color32>(4096);
        private readonly List<int> wakeTriangles = new List<int>(8192);
        /// <summary>
        /// Each mote is a quad whose four vertices share one position; only these corner UVs tell
        /// them apart.
        /// </summary>
        private static readonly Vector2[] MoteCorners =
        {
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(1f, 1f),
        };
        /// <summary>
        /// Two triangles per mote, 0-1-2 and 2-1-3, offset by the mote's first vertex.
        /// </summary>
        private static readonly int[] MoteFaces = { 0, 1, 2, 2, 1, 3 };
        private static readonly int WakeModeId = Shader.PropertyToID("_WakeMode");
        private static readonly int WakeTimeId = Shader.PropertyToID("_WakeTime");
        private static readonly int BrightnessId = Shader.PropertyToID("_Brightness");
        private static readonly int TrailScaleId = Shader.PropertyToID("_TrailScale");
        private static readonly int CameraFadeId = Shader.PropertyToID("_CameraFade");
        private MaterialPropertyBlock wakeProperties;
        /// <summary>
        /// Unscaled time of the next wake mesh rebuild. ClearWakes resets it to 0 to force a
        /// rebuild on the next frame.
        /// </summary>
        private float nextWakeUpdate;
        private Mesh wakeMesh;
        private MeshRenderer wakeRenderer;
        private uint wakePointSequence;
        private const int MoteVertices = 4;
        /// <summary>
        /// Interval between wake mesh rebuilds. Between rebuilds only the _WakeTime property is
        /// updated.
        /// </summary>
        private const float WakeMeshRefreshSeconds = 0.09f;
        /// <summary>
        /// Spacing assumed only when estimating how many points a track keeps; actual point spacing
        /// depends on distance and WakeMaximumQuietSeconds.
        /// </summary>
        private const float WakeBudgetSampleSeconds = 0.13f;
        /// <summary>
        /// A stationary trail particle still gets a new wake point after this many seconds. Refill
        /// also uses it as the minimum remaining-life fraction when staggering.
        /// </summary>
        private const float WakeMaximumQuietSeconds = 0.18f;
        /// <summary>
        /// Headroom on the expected track count, because a live parent can leave several
        /// short-lived tracks behind within one trail lifetime.
        /// </summary>
        private const float WakeTrackTurnoverReserve = 1.4f;
        /// <summary>
        /// Trail width tapers linearly from full at the head to zero at the tail.
        /// </summary>
        private static readonly AnimationCurve TrailWidth = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        private static readonly AnimationCurve ResidueSize = AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.25f);
        /// <summary>
        /// Residue fades in to full alpha by 12% of its life, is at half alpha at 50%, and reaches
        /// zero at the end.
        /// </summary>
        private static readonly GradientAlphaKey[] ResidueAlphas =
        {
            new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
            new GradientAlphaKey(0.5f, 0.5f), new GradientAlphaKey(0f, 1f),
        };
        /// <summary>
        /// Not readonly; ConfigureResidue re-creates both of these if they are null or mis-sized
        /// before writing keys.
        /// </summary>
        private Gradient residueFade = new Gradient();
        private GradientColorKey[] residueColors = new GradientColorKey[3];
        /// <summary>
        /// Colour-over-lifetime shared by all layers. Alpha rises to full by 9% of life, holds near
        /// 0.85 until 70%, then falls to zero.
        /// </summary>
        private readonly Gradient fade = CreateFade();
        /// <summary>
        /// dirty requests an ApplySettings call, and repopulate additionally restarts every playing
        /// layer during that call.
        /// </summary>
        private bool dirty = true;
        private bool repopulate = true;
        /// <summary>
        /// Trigger sphere moved onto the observer each Tick. Non-trail layers kill particles that
        /// enter it.
        /// </summary>
        private SphereCollider exclusion;
        private Material fallbackMaterial;
        private Material fallbackTrailMaterial;
        private Camera cachedCamera;
        /// <summary>
        /// False forces the next Tick to refill immediately with staggered lifetimes. OnEnable,
        /// FollowTarget and layer restarts clear it.
        /// </summary>
        private bool placed;
        private Vector3 lastPosition;
        private Vector3 lastForward;
        /// <summary>
        /// Earliest time a move- or turn-triggered refill may run, and the time a periodic refill
        /// runs regardless of motion.
        /// </summary>
        private float nextMaintenance;
        private float nextStationaryMaintenance;
        /// <summary>
        /// World scale captured at the last ApplySettings; Tick reapplies when WorldScale drifts
        /// from it.
        /// </summary>
        private float appliedScale;
        private int appliedRevision;
        private float nextResidueEmission;
        private float nextRetirementUpdate;
        /// <summary>
        /// Incremented for every residue particle, so repeated marks from the same parent get
        /// different seeds.
        /// </summary>
        private uint residueSequence;
        /// <summary>
        /// Advanced once per EmitResidue call so successive calls start from different trail
        /// particles.
        /// </summary>
        private int residueParentCursor;
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("AmbientParticles.Update");
        public AmbientParticleProfile Profile => profile;
        /// <summary>
        /// Exposes layer 0 only; the other systems are reached through GetLayerSystem,
        /// WindParticleSystem and TrailResidueSystem.
        /// </summary>
        public ParticleSystem ParticleSystem => runtime[0]?.system;
        /// <summary>
        /// Any profile counts as at least one layer, even if it reports zero.
        /// </summary>
        public int LayerCount => profile == null ? 0 : Mathf.Max(1, profile.LayerCount);
        public float Density => density;
        public int ParticleCount => particleCount;
        public float TrailAmount => trailAmount;
        public float TrailFadeDuration => trailFadeDuration;
        public float ParticleSizeMultiplier => particleSizeMultiplier;
        public float MovementSpeedMultiplier => movementSpeedMultiplier;
        public float TurbulenceMultiplier => turbulenceMultiplier;
        public float OpacityMultiplier => opacity;
        public float SpawnRadius => spawnRadius;
        public float WindStrength => windStrength;
        public float GlobalBrightness => globalBrightness;
        public float WindAngle => windAngle;
        public bool WindEnabled => windEnabled;
        public bool WindVisuals => windVisuals;
        public Vector3 WindDirection => Quaternion.Euler(0f, windAngle, 0f) * Vector3.forward;
        public ParticleSystem WindParticleSystem => runtime[4]?.system;
        public ParticleSystem TrailResidueSystem => runtime[5]?.system;
        public WindZone WindSource { get => windSource; set => windSource = value; }
        /// <summary>
        /// Changing it requests a non-restarting apply. It only matters while the wind layer has
        /// trails enabled.
        /// </summary>
        public Material WindTrailMaterial { get => windWisps.trailMaterial; set { windWisps.trailMaterial = value; RequestSettings(false); } }
        /// <summary>
        /// Clearing placed makes the next Tick refill around the new target instead of waiting for
        /// the move threshold.
        /// </summary>
        public Transform FollowTarget { get => followTarget; set { followTarget = value; placed = false; } }
        public Material ParticleMaterial { get => particleMaterial; set { particleMaterial = value; RequestSettings(false); } }
        /// <summary>
        /// Covers only the four profile layers; the wind and residue systems return null here.
        /// </summary>
        public ParticleSystem GetLayerSystem(int index) => index < 0 || index >= 4 ? null : runtime[index]?.system;
        public string GetLayerName(int index) => Definition(index).name;
        public bool IsLayerEnabled(int index) => index switch { 0 => fineLayer, 1 => detailLayer, 2 => accentLayer, 3 => trailLayer, _ => false };
        /// <summary>
        /// Out-of-range and unchanged requests do nothing. A newly enabled layer restarts in
        /// ApplySettings because its previous budget was 0, even though no full reset is requested.
        /// </summary>
        public void SetLayerEnabled(int index, bool enabled)
        {
            if (index < 0 || index >= 4 || IsLayerEnabled(index) == enabled) return;
            if (index == 0) fineLayer = enabled; else if (index == 1) detailLayer = enabled; else if (index == 2) accentLayer = enabled; else trailLayer = enabled;
            RequestSettings(false);
        }
        /// <summary>
        /// The largest absolute axis of the lossy scale, floored at 0.001. For example, a scale of
        /// (2, -3, 1) gives 3.
        /// </summary>
        private float WorldScale => Mathf.Max(0.001f, Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z))));
        /// <summary>
        /// Index 4 maps to the wind wisp definition, and index 5 reuses profile layer 3 so residue
        /// shares the trail layer's settings.
        /// </summary>
        private AmbientParticleLayer Definition(int index) =>
            index == 4 ? windWisps :
            profile != null && index >= 0 && (index == 5 ? 3 : index) < profile.LayerCount
                ? profile.GetLayer(index == 5 ? 3 : index) ?? LegacyLayer : LegacyLayer;

        /// <summary>
        /// Creates the child systems and applies settings once, before the first Tick.
        /// </summary>
        private void Awake()
        {
            InitializeParticleSystem();
        }

        /// <summary>
        /// Marks everything for a full apply, restart and initial placement on the next Tick.
        /// </summary>
        private void OnEnable()
        {
            dirty = true;
            repopulate = true;
            placed = false;
        }

        private void OnDisable()
        {
            // Wake tracks and the mesh are emptied, but live particles are only stopped;
            // retirements are discarded because their particles will not be tracked while
            // disabled.
            ClearWakes();
            // OnDisable can run during teardown, so only stop emitting here instead of clearing.
            for (int i = 0; i < runtime.Length; i++)
            {
                if (runtime[i]?.system != null)
                {
                    runtime[i].system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    runtime[i].retiring.Clear();
                }
            }
        }

        /// <summary>
        /// Releases the runtime-created mesh and materials. Destroy is used in play mode and
        /// DestroyImmediate in the editor, where deferred destruction is not allowed.
        /// </summary>
        private void OnDestroy()
        {
            if (wakeMesh != null)
            {
                if (Application.isPlaying) Destroy(wakeMesh);
                else DestroyImmediate(wakeMesh);
            }
            if (Application.isPlaying)
            {
                Destroy(fallbackMaterial);
                Destroy(fallbackTrailMaterial);
            }
            else
            {
                DestroyImmediate(fallbackMaterial);
                DestroyImmediate(fallbackTrailMaterial);
            }
        }

        private void OnValidate()
        {
            // Mirrors the clamps of the public setters. Other fields are bounded only by their
            // Range attributes.
            particleCount = Mathf.Clamp(particleCount, 16, MaximumParticles);
            density = Mathf.Clamp(density, 0.01f, 1f);
            trailAmount = Mathf.Clamp(trailAmount, 0f, 5f);
            trailFadeDuration = Mathf.Clamp(trailFadeDuration, 0.2f, 2f);
            spawnRadius = Mathf.Clamp(spawnRadius, 2f, 32f);
            globalBrightness = Mathf.Clamp(globalBrightness, 0f, 8f);
            windStrength = Mathf.Clamp(windStrength, 0f, 1.5f);
            windAngle = Mathf.Repeat(windAngle, 360f);
            dirty = true;
            repopulate = true;
        }

        private void LateUpdate()
        {
            using var _ = UpdateMarker.Auto();
            // Timers are compared against unscaled time, so maintenance keeps running when
            // Time.timeScale is zero.
            Tick(Time.unscaledTime);
        }

        /// <summary>
        /// The order matters here: wind sync can mark the settings dirty, settings are applied
        /// before the profile check, and placement happens before the per-frame retirement, residue
        /// and wake passes.
        /// </summary>
        internal void Tick(float now)
        {
            // Yaw is taken from the zone's forward with Atan2(x, z); a forward of (1, 0, 0) gives
            // 90 degrees. An inactive zone sets strength to 0 and disables wind.
            if (windSource != null && windSource.mode == WindZoneMode.Directional)
            {
                Vector3 wind = windSource.transform.forward;
                SetWind(Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg,
                    windSource.gameObject.activeInHierarchy ? windSource.windMain : 0f);
                SetWindEnabled(windSource.gameObject.activeInHierarchy);
            }
            // A profile edit or a scale change triggers a full restart, because budgets, speeds
            // and sizes all depend on them.
            if (profile != null && appliedRevision != profile.Revision) { dirty = true; repopulate = true; }
            if (!Mathf.Approximately(appliedScale, WorldScale)) { dirty = true; repopulate = true; }
            if (dirty) ApplySettings();
            // Without a profile every budget was just set to zero, so there is nothing to place.
            if (profile == null) return;

            Transform target = ResolveTarget();
            Vector3 observer = target == null ? transform.position : target.position;
            Vector3 flatForward = PlanarForward(target == null ? transform : target);
            // The exclusion trigger is kept unrotated on the observer, whichever transform
            // resolved as the target.
            exclusion.transform.SetPositionAndRotation(observer, Quaternion.identity);
            ConfigureVolumes(observer, flatForward);
            // Scaled recenter distance with a 0.5 m floor. For example, radius 20, scale 1 and
            // fraction 0.25 give 5 m.
            float threshold = Mathf.Max(0.5f, spawnRadius * WorldScale * recenterRadiusFraction);
            // Refill runs on first placement, every 2 s regardless, or when the observer has moved
            // past the threshold or turned more than about 30 degrees (dot below 0.87), but no
            // more than once per 0.15 s.
            if (!placed || now >= nextStationaryMaintenance ||
                (((observer - lastPosition).sqrMagnitude >= threshold * threshold || Vector3.Dot(flatForward, lastForward) < 0.87f) && now >= nextMaintenance))
            {
                // A jump of more than twice the scaled radius (over 40 m at radius 20, scale 1)
                // clears every system and all wakes, so old particles are not left stranded far
                // away.
                if (placed && (observer - lastPosition).sqrMagnitude > 4f * spawnRadius * spawnRadius * appliedScale * appliedScale)
                {
                    ClearWakes();
                    for (int i = 0; i < runtime.Length; i++)
                    {
                        runtime[i].system.Clear(false);
                        runtime[i].retiring.Clear();
                    }
                }
                // Only slots 0 to 4 are refilled here; the residue pool in slot 5 is topped up by
                // EmitResidue.
                for (int i = 0; i < 5; i++) if (runtime[i].budget > 0) Refill(runtime[i], observer, flatForward, !placed, now);
                lastPosition = observer;
                lastForward = flatForward;
                placed = true;
                nextMaintenance = now + 0.15f;
                nextStationaryMaintenance = now + 2f;
            }
            // These passes run every frame but throttle themselves with their own timers.
            UpdateTrailRetirements(observer, now);
            EmitResidue(now);
            UpdateWakes(now);
        }

        /// <summary>
        /// A null profile still requests an apply, which zeroes all budgets; a non-null profile
        /// also restores its defaults.
        /// </summary>
        public void SetProfile(AmbientParticleProfile value) { profile = value; if (profile == null) RequestSettings(true); else ResetToProfile(); }
        /// <summary>
        /// Resets the profile-derived values and multipliers. Brightness, wind and the material
        /// override are left untouched.
        /// </summary>
        public void ResetToProfile()
        {
            if (profile == null) return;
            density = profile.Density; particleCount = profile.MaxParticles; spawnRadius = profile.SpawnRadius;
            particleSizeMultiplier = movementSpeedMultiplier = turbulenceMultiplier = opacity = 1f;
            trailAmount = 3f;
            fineLayer = detailLayer = accentLayer = trailLayer = true;
            RequestSettings(true);
        }
        public void SetDensity(float v) { density = Mathf.Clamp(v, 0.01f, 1f); RequestSettings(true); }
        public void SetParticleCount(int v) { particleCount = Mathf.Clamp(v, 16, MaximumParticles); RequestSettings(true); }
        public void SetTrailAmount(float value)
        {
            value = Mathf.Clamp(value, 0f, 5f);
            // Skips near-equal values so repeated calls do not restart every layer.
            if (Mathf.Approximately(value, trailAmount)) return;
            trailAmount = value;
            RequestSettings(true);
        }
        /// <summary>
        /// No apply is needed because UpdateTrailRetirements reads the field directly.
        /// </summary>
        public void SetTrailFadeDuration(float value) => trailFadeDuration = Mathf.Clamp(value, 0.2f, 2f);
        public void SetParticleSize(float v) { particleSizeMultiplier = Mathf.Clamp(v, 0.1f, 4f); RequestSettings(true); }
        public void SetMovementSpeed(float v) { movementSpeedMultiplier = Mathf.Clamp(v, 0f, 4f); RequestSettings(true); }
        /// <summary>
        /// Applies without restarting, so live particles keep running under the new noise strength.
        /// </summary>
        public void SetTurbulence(float v) { turbulenceMultiplier = Mathf.Clamp(v, 0f, 4f); RequestSettings(false); }
        public void SetWind(Vector3 direction, float strength)
        {
            // A vertical or zero direction gives yaw 0 and disables wind, since the horizontal
            // length is below 0.01.
            SetWind(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, strength);
            SetWindEnabled(new Vector2(direction.x, direction.z).sqrMagnitude > 0.0001f);
        }
        public void SetWind(float degrees, float strength)
        {
            // Wraps the angle into 0 to 360, so -30 becomes 330.
            degrees = Mathf.Repeat(degrees, 360f);
            strength = Mathf.Clamp(strength, 0f, 1.5f);
            // Tick calls this every frame while a WindZone is assigned, so unchanged values must
            // not mark the settings dirty.
            if (Mathf.Approximately(degrees, windAngle) && Mathf.Approximately(strength, windStrength)) return;
            windAngle = degrees; windStrength = strength;
            RequestSettings(false);
        }
        public void SetWindEnabled(bool value)
        {
            if (windEnabled == value) return;
            windEnabled = value; RequestSettings(false);
        }
        public void SetWindVisuals(bool value)
        {
            if (windVisuals == value) return;
            windVisuals = value; RequestSettings(false);
        }
        public void SetGlobalBrightness(float value) { globalBrightness = Mathf.Clamp(value, 0f, 8f); RequestSettings(false); }
        /// <summary>Re-applies particle materials and shared exclusion properties after runtime shader/material changes.</summary>
        public void RefreshSettings() => RequestSettings(true);
        public void SetOpacity(float v) { opacity = Mathf.Clamp01(v); RequestSettings(true); }
        public void SetSpawnRadius(float v) { spawnRadius = Mathf.Clamp(v, 2f, 32f); RequestSettings(true); }

        private void RequestSettings(bool reset)
        {
            // reset is OR-ed in so a pending restart survives a later non-restarting request
            // before the next apply.
            dirty = true; repopulate |= reset;
            // Outside play mode there is no LateUpdate loop to pick up the change, so apply it now.
            if (!Application.isPlaying && runtime[0] != null) ApplySettings();
        }

        internal void InitializeParticleSystem()
        {
            EnsureSystems();
            ApplySettings();
        }

        /// <summary>
        /// Creates only what is missing, so repeated calls are harmless. The exclusion collider
        /// doubles as the marker that the wake object and the exclusion zone already exist.
        /// </summary>
        private void EnsureSystems()
        {
            // These lists are not readonly and are re-created here if they are null.
            wakeMotion ??= new List<Vector4>(4096);
            wakeTimes ??= new List<Vector2>(4096);
            wakeProperties ??= new MaterialPropertyBlock();
            for (int i = 0; i < runtime.Length; i++)
            {
                if (runtime[i] != null) continue;
                var child = new GameObject("Ambient Layer " + (i + 1));
                child.transform.SetParent(transform, false);
                var system = child.AddComponent<ParticleSystem>();
                // New systems start stopped; ApplySettings plays those that receive a budget.
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                var renderer = child.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.alignment = ParticleSystemRenderSpace.View;
                renderer.sortMode = ParticleSystemSortMode.None;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                runtime[i] = new LayerRuntime { system = system, renderer = renderer };
            }
            if (exclusion != null) return;

            var wakeObject = new GameObject("World-space wake motes");
            wakeObject.transform.SetParent(transform, false);
            var wakeFilter = wakeObject.AddComponent<MeshFilter>();
            wakeRenderer = wakeObject.AddComponent<MeshRenderer>();
            wakeRenderer.shadowCastingMode = ShadowCastingMode.Off;
            wakeRenderer.receiveShadows = false;
            wakeRenderer.lightProbeUsage = LightProbeUsage.Off;
            wakeRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Rebuilt periodically at runtime; DontSave keeps it out of the saved scene.
            wakeMesh = new Mesh { name = "Ambient wake motes", indexFormat = IndexFormat.UInt16, hideFlags = HideFlags.DontSave };
            // Marked dynamic because UpdateWakes rewrites all of its data several times per
            // second.
            wakeMesh.MarkDynamic();
            wakeFilter.sharedMesh = wakeMesh;

            var zone = new GameObject("Camera Exclusion Zone");
            zone.transform.SetParent(transform, false);
            exclusion = zone.AddComponent<SphereCollider>();
            exclusion.isTrigger = true;
        }

        /// <summary>
        /// Clamps budgetShare at zero and scales only the trail layer by trailAmount. With shares
        /// of 1 and trailAmount 3, the weights are 1, 1, 1, 3 for a total of 6.
        /// </summary>
        private float LayerWeight(int index) => Mathf.Max(0f, Definition(index).budgetShare) * (index == 3 ? trailAmount : 1f);
        private void ApplySettings()
        {
            EnsureSystems();
            // Cleared first so setter calls made while applying do not leave the component dirty.
            dirty = false;
            appliedScale = WorldScale;
            bool reset = repopulate;
            appliedRevision = profile == null ? 0 : profile.Revision;
            int primaryLayers = LayerCount;
            float totalWeight = 0f;
            // Disabled layers still count in totalWeight, so turning a layer off lowers the
            // emitted total instead of handing its share to the others.
            for (int layer = 0; layer < primaryLayers; layer++) totalWeight += LayerWeight(layer);
            // For example, particleCount 800 at density 0.8 gives 640.
            int total = Mathf.FloorToInt(particleCount * density);
            // Wind wisps need a profile, wind enabled, visuals on and noticeable strength. With a
            // total of 640, min(8, 32) gives 8.
            int wind = profile != null && windEnabled && windVisuals && windStrength > .001f ? Mathf.Min(Mathf.Clamp(windWispCount, 0, 12), total / 20) : 0;
            // The trail layer's slice comes out of the total minus wisps. With the weights above,
            // floor(632 × 3 / 6) = 316.
            int allocated = primaryLayers > 3 && trailLayer && totalWeight > 0f ? Mathf.FloorToInt((total - wind) * LayerWeight(3) / totalWeight) : 0;
            // Residue takes 50 to 90% of the trail slice but always leaves at least one trail
            // head. At a 0.7 share, 316 becomes 221 residue and 95 heads.
            int residue = Definition(3).shedResidue && allocated >= 2 ? Mathf.Min(allocated - 1, Mathf.FloorToInt(allocated * Mathf.Clamp(Definition(3).residueBudgetShare, 0.5f, 0.9f))) : 0;
            for (int i = 0; i < runtime.Length; i++)
            {
                var layer = runtime[i];
                // A layer coming back from a zero budget must be restarted; on the first apply
                // every budget is 0, so every active layer starts here.
                bool restoring = layer.budget == 0;
                // The non-trail layers get their weight's share of the same remainder. For
                // example, floor(632 × 1 / 6) = 105.
                layer.budget = i == 5 ? residue : i == 4 ? wind : i == 3 ? allocated - residue :
                    i < primaryLayers && IsLayerEnabled(i) && totalWeight > 0f ? Mathf.FloorToInt((total - wind) * LayerWeight(i) / totalWeight) : 0;
                layer.renderer.enabled = layer.budget > 0;
                // A zero budget stops emission and caps the pool at zero; the layer's other
                // settings are left as they were.
                if (layer.budget == 0)
                {
                    layer.retiring.Clear();
                    layer.system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    var disabledMain = layer.system.main;
                    disabledMain.maxParticles = 0;
                    continue;
                }
                // Every budget is at most floor(particleCount × density), so a buffer of
                // particleCount always holds a whole pool.
                if (layer.buffer == null || layer.buffer.Length < particleCount)
                    layer.buffer = new ParticleSystem.Particle[particleCount];
                ConfigureLayer(layer, Definition(i), i == 4);
                // Residue is first configured like the trail layer, and ConfigureResidue then
                // overrides its emission, speed, trails and colour.
                if (i == 5) ConfigureResidue(layer, Definition(3));
                if (reset || restoring)
                {
                    layer.retiring.Clear();
                    // StopEmitting followed by Play restarts emission. Clearing placed makes the
                    // next Tick perform the staggered initial fill.
                    layer.system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    layer.system.Play(false);
                    placed = false;
                    nextResidueEmission = 0f;
                }
            }
            repopulate = false;
            if (wakeRenderer != null)
            {
                // Wakes show only when trail heads have a budget and the trail definition asks for
                // trails. The chosen material must expose _WakeMode, otherwise the fallback
                // material is used.
                wakeRenderer.enabled = runtime[3].budget > 0 && Definition(3).trails;
                if (wakeRenderer.enabled) wakeRenderer.sharedMaterial = particleMaterial != null && particleMaterial.HasProperty(WakeModeId)
                    ? particleMaterial
                    : Definition(3).material != null && Definition(3).material.HasProperty(WakeModeId) ? Definition(3).material : FallbackMaterial();
                // The wake brightness is 1.8 times the trail layer's brightness and reuses its
                // camera fade, so ConfigureLayer must have run for layer 3 first.
                wakeProperties.SetFloat(BrightnessId, runtime[3].properties.GetFloat(BrightnessId) * 1.8f);
                wakeProperties.SetVector(CameraFadeId, runtime[3].properties.GetVector(CameraFadeId));
                wakeProperties.SetFloat(WakeModeId, 1f);
                wakeRenderer.SetPropertyBlock(wakeProperties);
                // A full reset drops existing wake tracks along with the restarted particles.
                if (reset) ClearWakes();
            }
        }

        private void ConfigureLayer(LayerRuntime layer, AmbientParticleLayer definition, bool isWind)
        {
            // Sets every module from the profile and the layer definition, scaled by appliedScale
            // so sizes, speeds and distances follow the world scale.
            var system = layer.system;
            system.name = definition.name;
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            // Emitted particles keep their spawn-time simulation frame. Follow a moving biome by
            // refilling the budget when it exits this volume; never translate existing particles.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // The budget is applied as Unity's hard particle cap for this system.
            main.maxParticles = layer.budget;
            // The base lifetime is multiplied by the definition's multiplier, clamped to 0.1 to 4.
            float lifetime = (isWind ? 4f : profile.Lifetime) * Mathf.Clamp(definition.lifetimeMultiplier, .1f, 4f);
            // Lifetimes vary from 0.7 to 1.25 times the base. A base of 10 s gives 7 to 12.5 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.7f, lifetime * 1.25f);
            // Wind wisps start still and move only through the velocity-over-lifetime module.
            main.startSpeed = isWind ? new ParticleSystem.MinMaxCurve(0f) :
                new ParticleSystem.MinMaxCurve(profile.MovementSpeed.x * movementSpeedMultiplier * definition.speedMultiplier * appliedScale, profile.MovementSpeed.y * movementSpeedMultiplier * definition.speedMultiplier * appliedScale);
            Vector2 size = profile.ParticleSize * (particleSizeMultiplier * definition.sizeMultiplier * appliedScale);
            main.startSize3D = false;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            // The bright end is base colour times tint; the dark end is dimmed by
            // brightnessVariation while keeping 80% of the bright alpha.
            Color high = (isWind ? Color.white : profile.Color) * definition.tint;
            high.a *= opacity;
            Color startLow = high * (1f - definition.brightnessVariation);
            startLow.a = high.a * 0.8f;
            main.startColor = new ParticleSystem.MinMaxGradient(startLow, high);
            main.gravityModifier = profile.GravityModifier * appliedScale * movementSpeedMultiplier;

            var emission = system.emission;
            emission.enabled = true;
            // Steady-state rate; pools are filled separately when the volume is placed.
            emission.rateOverTime = layer.budget / Mathf.Max(0.5f, lifetime * 0.975f);
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Wisps move at four times the global wind. Other layers also add the profile's own
            // wind, scaled by movement speed.
            Vector3 directionalWind = (windEnabled ? WindDirection * windStrength : Vector3.zero) * (isWind ? 4f : 1f);
            if (!isWind) directionalWind += profile.WindDirection.normalized * profile.WindStrength * movementSpeedMultiplier;
            directionalWind *= appliedScale;
            // Each axis uses an identical min and max, so the velocity is constant. The vertical
            // axis adds the definition's verticalSpeed range on top.
            velocity.x = new ParticleSystem.MinMaxCurve(directionalWind.x, directionalWind.x);
            velocity.z = new ParticleSystem.MinMaxCurve(directionalWind.z, directionalWind.z);
            velocity.y = new ParticleSystem.MinMaxCurve(directionalWind.y + definition.verticalSpeed.x * appliedScale * movementSpeedMultiplier, directionalWind.y + definition.verticalSpeed.y * appliedScale * movementSpeedMultiplier);

            var noise = system.noise;
            // Noise is enabled only when the combined strength is noticeable.
            noise.enabled = profile.Turbulence * turbulenceMultiplier * definition.noiseMultiplier > .001f;
            noise.strength = profile.Turbulence * turbulenceMultiplier * definition.noiseMultiplier * appliedScale;
            // Dividing frequency by scale keeps the noise pattern's size proportional to the world
            // scale.
            noise.frequency = definition.noiseFrequency / appliedScale;
            noise.scrollSpeed = definition.noiseScroll * movementSpeedMultiplier;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;

            var rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(definition.angularSpeed.x * movementSpeedMultiplier,
                definition.angularSpeed.y * movementSpeedMultiplier);

            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = fade;

            var trigger = system.trigger;
            // Only layers without trails are killed inside the exclusion sphere. Trail layers are
            // faded by UpdateTrailRetirements instead, so their trails do not vanish abruptly.
            trigger.enabled = profile.MinimumCameraDistance > 0f && !definition.trails;
            if (trigger.enabled) { trigger.inside = ParticleSystemOverlapAction.Kill; trigger.SetCollider(0, exclusion); }
            exclusion.radius = profile.MinimumCameraDistance;

            // Material precedence is the override first, then the layer's own material, then the
            // runtime fallback.
            layer.renderer.sharedMaterial = particleMaterial != null ? particleMaterial :
                definition.material != null ? definition.material : FallbackMaterial();
            layer.properties.SetFloat(BrightnessId, globalBrightness * (isWind ? 1f : profile.Brightness) * Mathf.Clamp(definition.brightness, 0f, 8f));
            layer.properties.SetFloat(TrailScaleId, appliedScale);
            float exclusionMeters = profile.MinimumCameraDistance * appliedScale;
            // With an exclusion distance of 2 and scale 1, the shader receives (1, 3, 1, 0); a
            // zero distance sends all zeros.
            layer.properties.SetVector(CameraFadeId,
                exclusionMeters > 0f ? new Vector4(exclusionMeters * 0.5f, exclusionMeters + appliedScale, 1f, 0f) : Vector4.zero);
            layer.renderer.SetPropertyBlock(layer.properties);

            var trails = system.trails;
            // The Unity trail module is used only for wind wisps; the trail layer's visible wake
            // is the mote mesh built in UpdateWakes.
            trails.enabled = definition.trails && isWind;
            if (trails.enabled)
            {
                trails.mode = ParticleSystemTrailMode.PerParticle;
                trails.ratio = Mathf.Clamp01(definition.trailRatio);
                // Trail lifetime is a fraction of the longest particle lifetime. For example, 1.2
                // s over 4 × 1.25 s gives 0.24.
                trails.lifetime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(definition.trailLifetime, 0.1f, isWind ? 3f : 5f) / (lifetime * 1.25f));
                trails.minVertexDistance = Mathf.Clamp(definition.trailVertexDistance, .04f, .3f) * appliedScale;
                trails.worldSpace = true;
                // Trails outlive their particles and shrink away on their own lifetime.
                trails.dieWithParticles = false;
                trails.sizeAffectsWidth = false;
                trails.sizeAffectsLifetime = false;
                trails.inheritParticleColor = true;
                trails.textureMode = ParticleSystemTrailTextureMode.Stretch;
                trails.widthOverTrail = new ParticleSystem.MinMaxCurve(Mathf.Clamp(definition.trailWidth, 0.01f, 0.5f) * appliedScale, TrailWidth);
                // A fresh copy of the fade gradient with every alpha key scaled by trailOpacity,
                // so 0.7 caps the trail at 0.7 alpha.
                Gradient trailFade = CreateFade();
                var alphas = trailFade.alphaKeys;
                for (int i = 0; i < alphas.Length; i++) alphas[i].alpha *= Mathf.Clamp01(definition.trailOpacity);
                trailFade.alphaKeys = alphas;
                trails.colorOverLifetime = trailFade;
                layer.renderer.trailMaterial = definition.trailMaterial != null ? definition.trailMaterial : FallbackTrailMaterial();
            }
        }

        /// <summary>Detached wake that fades while drifting with the wind.</summary>
        private void ConfigureResidue(LayerRuntime layer, AmbientParticleLayer definition)
        {
            // Guards the non-readonly gradient fields before their keys are rewritten.
            if (residueColors == null || residueColors.Length != 3) residueColors = new GradientColorKey[3];
            residueFade ??= new Gradient();
            var system = layer.system;
            system.name = definition.name + " — detached wake";
            var main = system.main;
            float lifetime = Mathf.Clamp(definition.residueLifetime, 0.2f, 3f);
            // Residue lifetime is clamped to 0.2 to 3 s and varies between 65% and 100% of it.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.65f, lifetime);
            // Carried by world wind after emission.
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var emission = system.emission;
            // Residue is emitted manually from the trail layer's particles.
            emission.enabled = false;
            var trails = system.trails;
            trails.enabled = false;
            var velocity = system.velocityOverLifetime;
            // Only the component's directional wind carries residue; the profile's own wind is not
            // applied here.
            Vector3 wind = (windEnabled ? WindDirection * windStrength : Vector3.zero) * appliedScale;
            velocity.x = new ParticleSystem.MinMaxCurve(wind.x, wind.x);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(wind.z, wind.z);
            var noise = system.noise;
            // The noise module stays enabled or disabled as ConfigureLayer left it; only the
            // strength drops to 40% of the turbulence.
            noise.strength = profile.Turbulence * turbulenceMultiplier * 0.4f * appliedScale;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, ResidueSize);
            // The colour moves from white to residueEndTint over the residue's life; the alpha
            // keys come from ResidueAlphas.
            residueColors[0] = new GradientColorKey(Color.white, 0f);
            residueColors[1] = new GradientColorKey(Color.Lerp(Color.white, definition.residueEndTint, .35f), .45f);
            residueColors[2] = new GradientColorKey(definition.residueEndTint, 1f);
            residueFade.SetKeys(residueColors, ResidueAlphas);
            var color = system.colorOverLifetime;
            color.color = residueFade;
        }
        private void ClearWakes()
        {
            wakeTracks.Clear();
            if (wakeMesh != null) wakeMesh.Clear();
            // Resetting the timer makes the next UpdateWakes rebuild immediately.
            nextWakeUpdate = 0f;
        }
        private void UpdateWakes(float now)
        {
            if (wakeRenderer == null || !wakeRenderer.enabled) return;
            // The time property is pushed every frame even when the mesh is not rebuilt.
            wakeProperties.SetFloat(WakeTimeId, now);
            wakeRenderer.SetPropertyBlock(wakeProperties);
            // World-space motes sampled along the movement of trail particles.
            if (now < nextWakeUpdate) return;
            nextWakeUpdate = now + WakeMeshRefreshSeconds;
            var definition = Definition(3);
            // Wake lifetime comes from trailLifetime clamped to 0.1 to 5 s, independent of the
            // particle lifetime.
            float lifetime = Mathf.Clamp(definition.trailLifetime, .1f, 5f);
            float minimumDistance = Mathf.Clamp(definition.trailVertexDistance, .04f, .3f) * appliedScale;
            var layer = runtime[3];
            // Wind redistributes relative trail velocities and can temporarily create several
            // short-lived tracks per live parent inside one local volume.
            int expectedTracks = Mathf.Max(1, Mathf.CeilToInt(layer.budget * WakeTrackTurnoverReserve));
            // Samples one track keeps over its lifetime. At 1.2 s this is ceil(9.23) + 1 = 11.
            int retainedSamples = Mathf.CeilToInt(lifetime / WakeBudgetSampleSeconds) + 1;
            // For example, 2200 / (133 × 11) rounds down to 1, so one mote per sample even if the
            // definition asks for up to 4.
            int motesPerSample = Mathf.Min(Mathf.Clamp(definition.trailMotesPerSample, 1, 4), Mathf.Max(1, MaximumWakeMotes / (expectedTracks * retainedSamples)));
            int count = layer.system.GetParticles(layer.buffer);
            foreach (var existingTrack in wakeTracks.Values) existingTrack.seen = false;
            for (int i = 0; i < count; i++)
            {
                var particle = layer.buffer[i];
                // Only a trailRatio fraction of particles leave wakes, chosen by seed. At a ratio
                // of 0.5, seeds whose value mod 1000 is below 500 qualify.
                if (particle.remainingLifetime <= 0f || particle.randomSeed % 1000u >= Mathf.RoundToInt(Mathf.Clamp01(definition.trailRatio) * 1000f)) continue;
                if (!wakeTracks.TryGetValue(particle.randomSeed, out var track))
                {
                    track = new WakeTrack { motesPerSample = motesPerSample };
                    wakeTracks.Add(particle.randomSeed, track);
                }
                // The track's colour follows the particle's start colour, including any alpha
                // lowered during retirement.
                track.seen = true; track.color = particle.startColor;
                var points = track.points;
                // A jump of more than 2 scaled units breaks the track, so no motes are strung
                // across a teleport or a reused slot.
                if (points.Count > 0 && (particle.position - points[points.Count - 1].position).sqrMagnitude > 4f * appliedScale * appliedScale) points.Clear();
                // A new point is added after the particle moves past the minimum distance, or
                // after 0.18 s with no point even if it is still.
                if (points.Count == 0 || (particle.position - points[points.Count - 1].position).sqrMagnitude > minimumDistance * minimumDistance ||
                    now - points[points.Count - 1].time >= WakeMaximumQuietSeconds)
                    points.Add(new WakePoint { position = particle.position, time = now, id = ++wakePointSequence });
            }

            wakeVertices.Clear(); wakeUvs.Clear(); wakeMotion.Clear(); wakeTimes.Clear(); wakeColors.Clear(); wakeTriangles.Clear(); expiredWakeSeeds.Clear();
            // Points are stored in world space and converted into the wake renderer's local space
            // for the mesh.
            Matrix4x4 toWakeSpace = wakeRenderer.transform.worldToLocalMatrix;
            Vector3 profileWind = profile.WindDirection.normalized * profile.WindStrength * movementSpeedMultiplier;
            Vector3 windMotion = (windEnabled ? WindDirection * windStrength : Vector3.zero);
            // Motes drift with 12% of the profile wind and 25% of the directional wind.
            Vector3 advection = profileWind * .12f + windMotion * .25f;
            int emitted = 0;
            // Per-track mote cap. With 133 expected tracks it is 2200 / 133 = 16.
            int maximumSteps = Mathf.Max(1, MaximumWakeMotes / Mathf.Max(expectedTracks, wakeTracks.Count));
            foreach (var pair in wakeTracks)
            {
                var track = pair.Value; var points = track.points;
                int expiredPoints = 0;
                while (expiredPoints < points.Count && now - points[expiredPoints].time >= lifetime) expiredPoints++;
                if (expiredPoints > 0) points.RemoveRange(0, expiredPoints);
                if (points.Count == 0)
                {
                    // An empty track is dropped only if its particle is gone; a seen particle
                    // always added a point this pass.
                    if (!track.seen) expiredWakeSeeds.Add(pair.Key);
                    continue;
                }
                // Walks newest to oldest, so when the step or global cap is hit the freshest
                // samples are kept.
                for (int p = points.Count - 1, step = 0; p >= 0 && step < maximumSteps; p--)
                {
                    var point = points[p];
                    if (emitted >= MaximumWakeMotes) break;
                    float normalized = Mathf.Clamp01((now - points[p].time) / lifetime);
                    float maximumWidth = Mathf.Clamp(definition.trailWidth, 0.01f, 1.5f) * appliedScale;
                    for (int j = 0; j < track.motesPerSample && emitted < MaximumWakeMotes && step < maximumSteps; j++, emitted++, step++)
                    {
                        // The seed is built from the track key, the point id and the mote index,
                        // so each mote keeps the same jitter across rebuilds instead of
                        // flickering.
                        uint jitterSeed = pair.Key ^ point.id * 747796405u ^ unchecked((uint)((j + 1) * -1403630843));
                        Vector3 drift = new Vector3(SignedNoise(jitterSeed), SignedNoise(jitterSeed + 1u), SignedNoise(jitterSeed + 2u));
                        // A near-zero noise vector falls back to straight up before normalising.
                        if (drift.sqrMagnitude < .001f) drift = Vector3.up;
                        drift.Normalize();
                        // Radial spread between 20% and 100% of the maximum width.
                        float radialScale = .2f + .8f * Mathf.Abs(SignedNoise(jitterSeed + 3u));
                        // Motes start 2.5% of the width out and drift a further 47.5% over their
                        // lifetime. At a width of 0.06 the two together reach 0.03, half the
                        // width.
                        Vector3 moving = point.position + drift * (maximumWidth * radialScale * .025f);
                        Vector3 floatVelocity = advection * appliedScale + drift * (maximumWidth * radialScale * .475f / lifetime);
                        // The fourth motion component carries the mote size, clamped to a small range.
                        float size = Mathf.Clamp(profile.ParticleSize.x * definition.sizeMultiplier *
                            particleSizeMultiplier * appliedScale * (.16f + .24f * Mathf.Abs(SignedNoise(jitterSeed + 4u))), .004f * appliedScale, .12f * appliedScale);
                        // Colour shifts up to 45% toward residueEndTint with age; alpha depends on
                        // trail opacity and per-mote noise, not on age.
                        Color moteColor = Color.Lerp(track.color, definition.residueEndTint, normalized * .45f);
                        moteColor.a = ((Color)track.color).a * Mathf.Clamp01(definition.trailOpacity) * (.5f + .5f * Mathf.Abs(SignedNoise(jitterSeed + 5u)));
                        Color32 color32 = moteColor;
                        int vertex = wakeVertices.Count;
                        Vector3 center = toWakeSpace.MultiplyPoint3x4(moving);
                        Vector4 motion = new Vector4(floatVelocity.x, floatVelocity.y, floatVelocity.z, size);
                        // Birth time and lifetime travel with every vertex in UV2; motion and size
                        // travel in UV1.
                        Vector2 timing = new Vector2(point.time, lifetime);
                        for (int corner = 0; corner < MoteVertices; corner++)
                        {
                            wakeVertices.Add(center);
                            wakeUvs.Add(MoteCorners[corner]);
                            wakeMotion.Add(motion);
                            wakeTimes.Add(timing);
                            wakeColors.Add(color32);
                        }
                        for (int index = 0; index < MoteFaces.Length; index++) wakeTriangles.Add(vertex + MoteFaces[index]);
                    }
                }
            }
            // Expired tracks are removed after enumeration, since the dictionary cannot be
            // modified inside the foreach.
            for (int i = 0; i < expiredWakeSeeds.Count; i++) wakeTracks.Remove(expiredWakeSeeds[i]);
            wakeMesh.Clear(false);
            wakeMesh.SetVertices(wakeVertices);
            wakeMesh.SetColors(wakeColors);
            wakeMesh.SetUVs(0, wakeUvs);
            wakeMesh.SetUVs(1, wakeMotion);
            wakeMesh.SetUVs(2, wakeTimes);
            // Bounds are skipped here and recomputed once after all data is set.
            wakeMesh.SetTriangles(wakeTriangles, 0, false);
            wakeMesh.RecalculateBounds();

            // Render culling uses mesh bounds, while motes keep drifting after the mesh is built,
            // so expand by the maximum drift over their lifetime.
            var bounds = wakeMesh.bounds;
            // Worst-case advection distance over one wake lifetime.
            float advectionMeters = advection.magnitude * appliedScale * lifetime;
            Vector3 renderScale = wakeRenderer.transform.lossyScale;
            float minimumRenderScale = Mathf.Max(.01f, Mathf.Min(Mathf.Abs(renderScale.x), Mathf.Abs(renderScale.y), Mathf.Abs(renderScale.z)));
            float maximumHalfWidth = Mathf.Clamp(definition.trailWidth, 0.01f, 1.5f) * appliedScale * .5f;
            // Expand grows the total size, hence the factor of 2. Dividing by the smallest render
            // scale turns world distances into local units. For example, width 0.06, advection
            // 0.12 m and the 0.25 pad give 0.8.
            bounds.Expand((maximumHalfWidth + advectionMeters + .25f * appliedScale) * 2f / minimumRenderScale);
            wakeMesh.bounds = bounds;
        }
        /// <summary>
        /// Tops up the residue pool from live trail heads at a paced interval, spawning each mark
        /// slightly behind its parent.
        /// </summary>
        private void EmitResidue(float now)
        {
            var residue = runtime[5];
            if (residue.budget == 0 || now < nextResidueEmission) return;
            var parent = runtime[3];
            int count = parent.system.GetParticles(parent.buffer);
            var definition = Definition(3);
            // Pace emission so the residue pool is kept filled across the live trail particles.
            nextResidueEmission = now + Mathf.Max(1f / Mathf.Clamp(definition.residueRate, 1f, 12f),
                count * Mathf.Clamp(definition.residueLifetime, 0.2f, 3f) * 0.85f / Mathf.Max(1, residue.budget));
            // Each call creates only the shortfall.
            int needed = residue.budget - residue.system.particleCount;
            for (int step = 0; step < count && needed > 0; step++)
            {
                // Parents are visited circularly from the cursor, so repeated calls do not always
                // favour the first slots.
                int i = (residueParentCursor + step) % count;
                var source = parent.buffer[i];
                // Dead and fading parents leave no residue.
                if (source.remainingLifetime <= 0f || parent.retiring.ContainsKey(source.randomSeed)) continue;
                // Deterministic seed per mark, independent of frame rate.
                uint markSeed = source.randomSeed + ++residueSequence * 747796405u;
                Vector3 offset = new Vector3(SignedNoise(markSeed), SignedNoise(markSeed + 1u), SignedNoise(markSeed + 2u));
                Color color = source.startColor; color.a *= Mathf.Clamp01(definition.residueOpacity);
                var emit = new ParticleSystem.EmitParams
                {
                    position = source.position - source.totalVelocity * 0.06f + offset * (Mathf.Clamp(definition.residueSpread, 0.01f, 1.2f) * appliedScale),
                    velocity = offset * (Mathf.Clamp(definition.residueDrift, 0f, 0.5f) * appliedScale * movementSpeedMultiplier),
                    startSize = source.startSize * Mathf.Clamp(definition.residueSize, 0.1f, 3.5f) * (0.9f + 0.45f * SignedNoise(markSeed + 3u)),
                    startColor = color,
                    randomSeed = markSeed == 0u ? 1u : markSeed,
                    applyShapeToPosition = false,
                };
                residue.system.Emit(emit, 1);
                needed--;
            }
            residueParentCursor++;
        }

        /// <summary>
        /// Maps a seed to a value from -1 (low 16 bits all zero) to 1 (all ones). The same seed
        /// always gives the same value.
        /// </summary>
        private static float SignedNoise(uint seed)
        {
            // Small 32-bit avalanche; deterministic across frame-rate changes.
            seed ^= seed >> 16; seed *= 0x85ebca77u; seed ^= seed >> 13;
            return ((seed & 0xffffu) / 32767.5f) - 1f;
        }

        private static void QueueRetirement(LayerRuntime layer, ParticleSystem.Particle particle, float now)
        {
            // The first request wins, so the colour captured is the one from before any fading.
            if (!layer.retiring.ContainsKey(particle.randomSeed))
                layer.retiring.Add(particle.randomSeed, new Retirement { started = now, originalColor = particle.startColor });
        }

        /// <summary>
        /// Fades retiring trail and wind particles out over the trail fade duration, retiring those
        /// inside the camera exclusion distance, and forgets retirements of particles no longer alive.
        /// </summary>
        private void UpdateTrailRetirements(Vector3 observer, float now)
        {
            // Runs at most 20 times per second; fades are computed from elapsed time, so the pass
            // rate does not change their length.
            if (now < nextRetirementUpdate) return;
            nextRetirementUpdate = now + 0.05f;
            // Compared with squared distances; a zero exclusion distance skips the proximity check
            // entirely.
            float exclusion = profile.MinimumCameraDistance * appliedScale;
            exclusion *= exclusion;
            // Only the trail layer (3) and wind wisps (4) are faded; other layers are killed by
            // the trigger instead.
            for (int layerIndex = 3; layerIndex <= 4; layerIndex++)
            {
                var layer = runtime[layerIndex];
                if (layer.budget == 0) continue;
                int count = layer.system.GetParticles(layer.buffer);
                bool changed = false;
                layer.liveSeeds.Clear();
                for (int i = 0; i < count; i++)
                {
                    var particle = layer.buffer[i];
                    layer.liveSeeds.Add(particle.randomSeed);
                    if (exclusion > 0f && (particle.position - observer).sqrMagnitude < exclusion) QueueRetirement(layer, particle, now);
                    if (!layer.retiring.TryGetValue(particle.randomSeed, out var retirement)) continue;
                    float normalized = Mathf.Clamp01((now - retirement.started) / trailFadeDuration);
                    Color32 color = retirement.originalColor;
                    // Alpha follows a smoothstep of fade progress. Halfway through the fade
                    // duration, the original alpha is halved.
                    color.a = (byte)Mathf.RoundToInt(color.a * (1f - Mathf.SmoothStep(0f, 1f, normalized)));
                    particle.startColor = color;
                    // A fully faded particle is killed by giving it negative remaining lifetime.
                    if (normalized >= 1f) particle.remainingLifetime = -1f;
                    layer.buffer[i] = particle;
                    changed = true;
                }
                // Written back only if something changed, with the same count, so slot order is
                // preserved.
                if (changed) layer.system.SetParticles(layer.buffer, count);

                // Seeds are stable for the life of a pool regardless of slot reshuffling.
                layer.staleSeeds.Clear();
                // Retirements whose seed is no longer live are dropped so the dictionary does not
                // grow.
                foreach (var pair in layer.retiring)
                    if (!layer.liveSeeds.Contains(pair.Key)) layer.staleSeeds.Add(pair.Key);
                for (int i = 0; i < layer.staleSeeds.Count; i++) layer.retiring.Remove(layer.staleSeeds[i]);
            }
        }

        private void ConfigureVolumes(Vector3 position, Vector3 forward)
        {
            // Box emission volume biased ahead of the observer and aligned with the planar view direction.
            float halfCell = spawnRadius * appliedScale;
            Vector3 center = position + forward * (halfCell * forwardBias) + Vector3.up * ((profile.VerticalRange.x + profile.VerticalRange.y) * 0.5f * appliedScale);
            for (int i = 0; i < runtime.Length; i++)
            {
                var system = runtime[i].system;
                // Every system, residue included, is moved and turned to face the planar forward
                // direction.
                system.transform.SetPositionAndRotation(center, Quaternion.LookRotation(forward, Vector3.up));
                var scale = system.transform.lossyScale;
                var shape = system.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.randomDirectionAmount = 1f;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                // Dividing by lossy scale keeps the box in world units. For example, a vertical
                // range of (-2, 6) gives a box 8 units tall.
                shape.scale = new Vector3(halfCell * 1.7f / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                    (profile.VerticalRange.y - profile.VerticalRange.x) * appliedScale / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                    halfCell * 2.2f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
            }
        }

        private void Refill(LayerRuntime layer, Vector3 position, Vector3 forward, bool initial, float now)
        {
            // Keeps particles inside a padded region, retires trail particles outside it, and
            // emits up to the budget.
            int count = layer.system.GetParticles(layer.buffer);
            float halfCell = spawnRadius * appliedScale;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            int alive = 0;
            // Trail-bearing layers (wind wisps, and the trail layer when it draws wakes) are faded
            // out rather than removed.
            bool particleTrails = layer.system.trails.enabled || layer == runtime[3] && Definition(3).trails;
            for (int index = 0; index < count; index++)
            {
                Vector3 delta = layer.buffer[index].position - position;
                float forwardOffset = Vector3.Dot(delta, forward);
                // At radius 20 and padding 1.15, the region is ±23 m to the side, 18.6 m behind to
                // 34.6 m ahead, and the vertical range widened by 1 unit each way.
                if (layer.buffer[index].remainingLifetime > 0f && Mathf.Abs(Vector3.Dot(delta, right)) <= halfCell * retainedVolumePadding &&
                    forwardOffset >= -halfCell * (.7f + retainedVolumePadding * .2f) && forwardOffset <= halfCell * (1.5f + retainedVolumePadding * .2f) &&
                    delta.y >= (profile.VerticalRange.x - 1f) * appliedScale && delta.y <= (profile.VerticalRange.y + 1f) * appliedScale)
                {
                    // Non-trail survivors are compacted to the front so dropped slots fall off the
                    // end.
                    if (!particleTrails) layer.buffer[alive] = layer.buffer[index];
                    alive++;
                }
                else if (particleTrails && layer.buffer[index].remainingLifetime > 0f)
                {
                    QueueRetirement(layer, layer.buffer[index], now);
                    alive++;
                }
            }
            // Trail layers write back the full, unchanged count; other layers write back only the
            // compacted survivors.
            if (alive != count) layer.system.SetParticles(layer.buffer, particleTrails ? count : alive);
            // A trail must finish its existing path; refill after retired slots become inactive.
            if (particleTrails && alive != count) return;
            // Emits only the shortfall up to the budget.
            layer.system.Emit(Mathf.Max(0, layer.budget - alive));
            if (!initial) return;
            // On first placement, stagger the remaining lifetimes so particles do not all expire together.
            count = layer.system.GetParticles(layer.buffer);
            for (int index = 0; index < count; index++)
            {
                // Remaining life becomes 18% to about 78% of the start lifetime depending on seed.
                // A seed ending in 500 keeps 48%.
                float maturity = WakeMaximumQuietSeconds + (layer.buffer[index].randomSeed % 1000u) * .0006f;
                layer.buffer[index].remainingLifetime = layer.buffer[index].startLifetime * maturity;
            }
            layer.system.SetParticles(layer.buffer, count);
        }

        private Transform ResolveTarget()
        {
            // An explicit target wins; otherwise the main camera is used if allowed.
            if (followTarget != null) return followTarget;
            if (!useMainCameraWhenTargetMissing) return null;
            // Re-resolve the main camera when the cached one is gone or inactive.
            if (cachedCamera == null || !cachedCamera.isActiveAndEnabled) cachedCamera = Camera.main;
            return cachedCamera == null ? null : cachedCamera.transform;
        }

        private Material FallbackMaterial()
        {
            // Created once and cached. It returns null if neither shader is found, and DontSave
            // keeps it out of saved scenes.
            if (fallbackMaterial != null) return fallbackMaterial;
            Shader shader = Shader.Find("BelvaBex/Ambient Particle") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) return null;
            fallbackMaterial = new Material(shader) { name = "Ambient fallback", hideFlags = HideFlags.DontSave };
            return fallbackMaterial;
        }

        private Material FallbackTrailMaterial()
        {
            // Created once and cached with HideAndDontSave, so it is neither shown nor saved.
            if (fallbackTrailMaterial == null)
                fallbackTrailMaterial = new Material(Shader.Find("BelvaBex/Ambient Trail")) { hideFlags = HideFlags.HideAndDontSave };
            return fallbackTrailMaterial;
        }

        /// <summary>Horizontal forward direction of the target, or world forward when it looks straight up or down.</summary>
        private static Vector3 PlanarForward(Transform target)
        {
            Vector3 planar = Vector3.ProjectOnPlane(target.forward, Vector3.up);
            // Falls back to world forward when the target looks within about 1.8 degrees of
            // straight up or down.
            return planar.sqrMagnitude < .001f ? Vector3.forward : planar.normalized;
        }

        private static Gradient CreateFade()
        {
            // Builds a new gradient on each call, so ConfigureLayer can scale a trail copy's
            // alphas without touching the shared fade.
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.1f, .02f),
                    new GradientAlphaKey(.5f, .05f), new GradientAlphaKey(1f, .09f),
                    new GradientAlphaKey(.85f, .7f), new GradientAlphaKey(0f, 1f),
                });
            return g;
        }
    }
}
