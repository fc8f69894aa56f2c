/*
 * Stores one ambient particle look as an asset: volume, appearance and motion settings plus layers
 * that split a shared particle budget. Fields are private and exposed through read-only
 * properties, and SetBrightness is the only setter. The three Configure…Defaults methods overwrite
 * every field with a preset, including a fresh four-layer array. OnValidate clamps inspector edits
 * into consistent ranges. Revision rises on every SetBrightness call and every OnValidate pass,
 * while the Configure methods leave it unchanged, so a holder can compare it against a stored
 * value to notice edits.
 */
using UnityEngine;

namespace BelvaBex.AmbientParticlesEssentials
{
    /// <summary>Shared, validated look and behavior for ambient particles.</summary>
    [CreateAssetMenu(fileName = "AmbientParticleProfile", menuName = "BelvaBex/Ambient Particles Essentials/Particle Profile")]
    public sealed class AmbientParticleProfile : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField] private string displayName = "Floating Dust";
        [TextArea(2, 3)]
        [SerializeField] private string description = "Subtle airborne dust designed for caves, ruins, dungeons and dry environments.";

        [Header("Volume")]
        [SerializeField, Range(0.05f, 1f)] private float density = 0.8f;
        /// <summary>
        /// OnValidate clamps this again to 16..MaximumParticles, matching the slider range.
        /// </summary>
        [SerializeField, Range(16, AmbientBiomeParticles.MaximumParticles)] private int maxParticles = AmbientBiomeParticles.DefaultParticleBudget;
        [SerializeField, Min(2f)] private float spawnRadius = AmbientBiomeParticles.DefaultSpawnRadius;
        [SerializeField] private Vector2 verticalRange = new Vector2(-1.5f, 4f);
        /// <summary>
        /// OnValidate keeps this at least .1 below spawnRadius.
        /// </summary>
        [SerializeField, Min(0f)] private float minimumCameraDistance = 1.25f;
        [SerializeField, Min(0.5f)] private float lifetime = 26f;

        [Header("Appearance")]
        [SerializeField] private Vector2 particleSize = new Vector2(0.03f, 0.085f);
        [SerializeField, ColorUsage(true, false)] private Color color = new Color(1f, 0.82f, 0.55f, 0.26f);

        [Header("Style brightness")]
        [SerializeField, Range(0, 8)] private float brightness = 1;

        [Header("Motion")]
        [SerializeField] private Vector2 movementSpeed = new Vector2(0.015f, 0.08f);
        [SerializeField, InspectorName("Natural Drift Direction"), Tooltip("Ambient drift retained even when the component's directional wind is disabled.")]
        private Vector3 windDirection = new Vector3(1f, 0.08f, 0.25f);
        [SerializeField, Min(0f), InspectorName("Natural Drift Strength")] private float windStrength = 0.12f;
        [SerializeField, Min(0f)] private float turbulence = 0.08f;
        /// <summary>
        /// Not clamped anywhere in this class, so negative values pass through.
        /// </summary>
        [SerializeField] private float gravityModifier;
        [Header("Layers (shared particle budget)")]
        [SerializeField] private AmbientParticleLayer[] layers;

        public float Brightness => brightness;
        /// <summary>
        /// Clamps to 0..8, so 9 is stored as 8, then bumps Revision.
        /// </summary>
        public void SetBrightness(float value) { brightness = Mathf.Clamp(value, 0, 8); Revision++; }
        /// <summary>
        /// An auto-property with a private setter is not serialized by Unity, so the counter is not
        /// saved with the asset.
        /// </summary>
        public int Revision { get; private set; }
        /// <summary>
        /// Caps the count at four: six stored layers report 4, and a null array reports 0.
        /// </summary>
        public int LayerCount => layers != null ? Mathf.Min(4, layers.Length) : 0;
        /// <summary>
        /// Returns the stored layer object itself, so changes made through it alter this profile.
        /// </summary>
        public AmbientParticleLayer GetLayer(int index) => layers[index];

        public string DisplayName => displayName;
        public string Description => description;
        public float Density => density;
        public int MaxParticles => maxParticles;
        public float SpawnRadius => spawnRadius;
        public Vector2 VerticalRange => verticalRange;
        public float MinimumCameraDistance => minimumCameraDistance;
        public float Lifetime => lifetime;
        public Vector2 ParticleSize => particleSize;
        public Color Color => color;
        public Vector2 MovementSpeed => movementSpeed;
        public Vector3 WindDirection => windDirection;
        public float WindStrength => windStrength;
        public float Turbulence => turbulence;
        public float GravityModifier => gravityModifier;

        /// <summary>Applies the carefully tuned defaults to this profile instance.</summary>
        public void ConfigureFloatingDustDefaults()
        {
            // Assigns fields directly, so OnValidate clamping does not run and Revision is not
            // bumped.
            displayName = "Floating Dust";
            description = "Subtle airborne dust designed for caves, ruins, dungeons and dry environments.";
            density = 0.8f; maxParticles = AmbientBiomeParticles.DefaultParticleBudget; spawnRadius = AmbientBiomeParticles.DefaultSpawnRadius;
            verticalRange = new Vector2(-1.5f, 4);
            minimumCameraDistance = 1.25f;
            lifetime = 26;
            particleSize = new Vector2(0.03f, 0.085f);
            color = new Color(1f, 0.82f, 0.55f, 0.26f);
            movementSpeed = new Vector2(0.015f, 0.08f);
            windDirection = new Vector3(1f, 0.08f, 0.25f);
            windStrength = 0.12f;
            turbulence = 0.08f;
            gravityModifier = 0;
            brightness = 1.15f;
            // The four shares .64 + .25 + .08 + .03 add up to 1. Only the fourth layer turns on
            // trails and wake shedding, in line with the layer's "fourth style layer only" header.
            layers = new[] {
                new AmbientParticleLayer("Fine golden dust", .64f, 1f, .35f, .45f, new Vector2(-.015f, .015f), Vector2.zero, Vector2.one, Color.white),
                new AmbientParticleLayer("Soft round motes", .25f, 2.3f, .65f, 1f, new Vector2(-.04f,.02f), Vector2.zero, Vector2.one, new Color(1,.94f,.82f,.8f)),
                new AmbientParticleLayer("Defocused dust", .08f, 5.8f, .4f, .7f, new Vector2(-.025f,.01f), Vector2.zero, Vector2.one, new Color(1,.9f,.7f,.28f)),
                new AmbientParticleLayer("Dust streamlets", .03f, 1.1f, 8f, .65f, new Vector2(-.02f,.05f), Vector2.zero, Vector2.one, new Color(1f,.94f,.75f,1.3f)){
                    trails=true, trailLifetime=4.2f, trailWidth=.95f, trailOpacity=.85f, brightness=2.8f, noiseFrequency=.2f, noiseScroll=.08f,
                    shedResidue=true, residueLifetime=1.6f, residueSpread=.42f, residueDrift=.12f,
                    residueSize=1.7f, residueEndTint=new Color(.72f,.6f,.44f,0)
                }
            };
        }

        /// <summary>Applies the carefully tuned defaults to this profile instance.</summary>
        public void ConfigurePollenAndSporesDefaults()
        {
            displayName = "Pollen & Spores";
            description = "Soft organic motes for forests, gardens, wetlands and magical biomes.";
            density = 0.8f; maxParticles = AmbientBiomeParticles.DefaultParticleBudget; spawnRadius = AmbientBiomeParticles.DefaultSpawnRadius;
            verticalRange = new Vector2(-1f, 4.8f);
            minimumCameraDistance = 1.25f;
            lifetime = 30;
            particleSize = new Vector2(0.05f, 0.11f);
            color = new Color(0.88f, 0.94f, 0.48f, 0.4f);
            movementSpeed = new Vector2(0.03f, 0.16f);
            windDirection = new Vector3(0.7f, 0.22f, 0.4f);
            windStrength = 0.18f;
            turbulence = 0.2f;
            gravityModifier = 0;
            brightness = 1.3f;
            color = new Color(1f, .92f, .65f, .45f);
            // Shares .55 + .3 + .1 + .05 add up to 1. The fourth layer again carries the trails
            // and the wake.
            layers = new[] {
                new AmbientParticleLayer("Golden pollen", .55f, 1f, .8f, .65f, new Vector2(-.025f,.08f), Vector2.zero, Vector2.one, Color.white),
                new AmbientParticleLayer("Round luminous spores", .3f, 2.2f, .5f, 1.2f, new Vector2(.025f,.12f), Vector2.zero, Vector2.one, new Color(.82f,1,.82f,.85f)){noiseFrequency=.35f, noiseScroll=.12f},
                new AmbientParticleLayer("Rose spore halos", .1f, 4.5f, .4f, .7f, new Vector2(-.015f,.065f), Vector2.zero, Vector2.one, new Color(1,.48f,.85f,.5f)),
                new AmbientParticleLayer("Spore meanders", .05f, 1.4f, 4.5f, .65f, new Vector2(.08f,.2f), Vector2.zero, Vector2.one, new Color(1f,.85f,.6f,1.2f)){
                    trails=true, trailLifetime=4.5f, trailWidth=1.15f, trailOpacity=.75f, brightness=2f, noiseFrequency=.25f, noiseScroll=.1f,
                    shedResidue=true, residueLifetime=2.2f, residueSpread=.8f, residueDrift=.16f,
                    residueSize=2.8f, residueEndTint=new Color(.9f,.62f,.85f,0)
                }
            };
        }

        /// <summary>Applies the carefully tuned defaults to this profile instance.</summary>
        public void ConfigureAmbientAshDefaults()
        {
            displayName = "Ambient Ash";
            description = "Fine drifting ash for volcanic, burned, industrial and post-apocalyptic biomes.";
            density = 0.8f; maxParticles = AmbientBiomeParticles.DefaultParticleBudget; spawnRadius = AmbientBiomeParticles.DefaultSpawnRadius;
            verticalRange = new Vector2(-1.2f, 4.5f);
            minimumCameraDistance = 1.25f;
            lifetime = 28;
            particleSize = new Vector2(0.035f, 0.09f);
            color = new Color(0.48f, 0.47f, 0.46f, 0.5f);
            movementSpeed = new Vector2(0.02f, 0.11f);
            windDirection = new Vector3(0.85f, 0.03f, 0.35f);
            windStrength = 0.22f;
            turbulence = 0.14f;
            gravityModifier = 0;
            brightness = 1.5f;
            color = new Color(1f, .82f, .66f, .5f);
            // Shares .52 + .3 + .12 + .06 add up to 1. The first layer's drift pair (-.18, -.06)
            // is wholly negative, unlike the other presets' first layers.
            layers = new[] {
                new AmbientParticleLayer("Cool drifting ash", .52f, 1f, .5f, .6f, new Vector2(-.18f,-.06f), Vector2.zero, Vector2.one, new Color(.52f,.65f,.8f,.75f)),
                new AmbientParticleLayer("Round glowing embers", .3f, 2f, .6f, 1.5f, new Vector2(-.05f,.12f), Vector2.zero, Vector2.one, new Color(1,.35f,.055f,1)){noiseFrequency=.4f, noiseScroll=.16f, brightness=1.6f},
                new AmbientParticleLayer("Soft ember halos", .12f, 5f, .4f, .9f, new Vector2(-.09f,.015f), Vector2.zero, Vector2.one, new Color(1,.23f,.04f,.45f)),
                new AmbientParticleLayer("Rising ember trails", .06f, 1.1f, 5.5f, .8f, new Vector2(.18f,.45f), Vector2.zero, Vector2.one, new Color(1f,.25f,.035f,1.3f)){
                    trails=true, trailLifetime=3f, trailWidth=.65f, trailOpacity=.9f, noiseFrequency=.32f, noiseScroll=.12f, brightness=2.8f,
                    shedResidue=true, residueLifetime=.95f, residueSpread=.35f, residueDrift=.22f,
                    residueSize=1.4f, residueEndTint=new Color(.5f,.08f,.015f,0)
                }
            };
        }

        /// <summary>
        /// Runs Unity's editor validation hook after inspector edits and on load. The steps are
        /// ordered so that each clamp reads values already fixed above it.
        /// </summary>
        private void OnValidate()
        {
            // Bumped before any clamp, so even an edit that changes nothing still counts.
            Revision++;
            brightness = Mathf.Clamp(brightness, 0, 8);
            maxParticles = Mathf.Clamp(maxParticles, 16, AmbientBiomeParticles.MaximumParticles);
            spawnRadius = Mathf.Max(2f, spawnRadius);
            // Depends on spawnRadius having been raised to at least 2 first: spawnRadius 1 becomes
            // 2, then a distance of 5 becomes 1.9.
            minimumCameraDistance = Mathf.Clamp(minimumCameraDistance, 0f, spawnRadius - .1f);
            lifetime = Mathf.Max(.5f, lifetime);
            particleSize.x = Mathf.Max(.001f, particleSize.x);
            // Follows the x clamp, so (0.1, 0.05) becomes (0.1, 0.1) and the pair stays ordered.
            particleSize.y = Mathf.Max(particleSize.x, particleSize.y);
            movementSpeed.x = Mathf.Max(0, movementSpeed.x);
            // Same ordering for speed: (0.2, 0.1) becomes (0.2, 0.2).
            movementSpeed.y = Mathf.Max(movementSpeed.x, movementSpeed.y);
            // Only the upper bound moves: (3, 2) becomes (3, 3.1), and x itself is left unclamped.
            verticalRange.y = Mathf.Max(verticalRange.x + .1f, verticalRange.y);
        }
    }
}
