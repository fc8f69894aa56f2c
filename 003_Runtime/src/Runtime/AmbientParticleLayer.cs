/*
 * Holds the serializable settings for one particle layer: its share of a particle budget, size,
 * lifetime, speed and noise multipliers, tint, optional motion trails and an optional detached
 * wake. The field initializers supply the defaults. The constructor overwrites only nine of them,
 * so every other setting keeps its initializer value unless a caller changes it afterward, as the
 * profile presets do with object initializers.
 */
using UnityEngine;

namespace BelvaBex.AmbientParticlesEssentials
{
    /// <summary>
    /// Editable child particle layer that travels with particle profile assets.
    /// </summary>
    [System.Serializable]
    public sealed class AmbientParticleLayer
    {
        /// <summary>
        /// Sets the label, the budget share, the size, speed and noise multipliers, the drift, spin
        /// and proportion pairs, and the tint in one call, leaving brightness, lifetime, noise
        /// frequency, trail and wake settings at their field defaults.
        /// </summary>
        public AmbientParticleLayer(string label, float share, float size, float speed, float noise,
            Vector2 drift, Vector2 spin, Vector2 proportions, Color color)
        {
            name = label; budgetShare = share; sizeMultiplier = size; speedMultiplier = speed;
            noiseMultiplier = noise; verticalSpeed = drift; angularSpeed = spin; aspect = proportions; tint = color;
        }

        public string name = "Fine motes";
        /// <summary>
        /// Fraction of the profile's shared budget in 0..1; the shipped presets pick four shares
        /// that add up to exactly 1, for example .64 + .25 + .08 + .03.
        /// </summary>
        [Range(0, 1)] public float budgetShare = 0.7f;
        [Range(0, 8)] public float brightness = 1f;
        [Min(0.01f)] public float sizeMultiplier = 1;
        [Range(0.1f, 4)] public float lifetimeMultiplier = 1;
        [Min(0)] public float speedMultiplier = 1;
        [Min(0)] public float noiseMultiplier = 1;
        [Min(0.01f)] public float noiseFrequency = 0.15f;
        [Min(0)] public float noiseScroll = 0.08f;
        public Vector2 verticalSpeed = Vector2.zero;
        public Vector2 angularSpeed = Vector2.zero;
        /// <summary>
        /// Hidden from the inspector, so it changes only through the constructor or code; every
        /// preset passes Vector2.one.
        /// </summary>
        [HideInInspector] public Vector2 aspect = Vector2.one;
        [Range(0, 1)] public float brightnessVariation = 0.2f;
        /// <summary>
        /// ColorUsage(true, false) shows alpha in the picker but not HDR intensity.
        /// </summary>
        [ColorUsage(true, false)] public Color tint = Color.white;
        [Header("Motion trails (independent of the round particle)")]
        public bool trails;
        [Range(0, 1)] public float trailRatio = 1;
        [Tooltip("Maximum trail duration in seconds. Shorter-lived particles have proportionally shorter trails.")]
        [Range(0.1f, 5)] public float trailLifetime = 1.6f;
        [Range(0.01f, 1.5f)] public float trailWidth = 0.12f;
        [Range(0.04f, 0.3f)] public float trailVertexDistance = 0.08f;
        [Range(0, 1)] public float trailOpacity = 0.45f;
        [Tooltip("Used by native wind wisps only. Style trail motes use the round particle material.")]
        public Material trailMaterial;
        [Tooltip("Small 3D motes deposited at each sampled position of a style trail. A shared hard cap protects frame time.")]
        [Range(1, 4)] public int trailMotesPerSample = 3;
        [Header("Detached wake (fourth style layer only)")]
        public bool shedResidue;
        [Tooltip("Share of this layer's existing budget reserved for independently fading wake particles.")]
        [Range(0.5f, 0.9f)] public float residueBudgetShare = 0.75f;
        [Range(0.2f, 3)] public float residueLifetime = 1.2f;
        [Range(1, 12)] public float residueRate = 6;
        [Range(0.1f, 3.5f)] public float residueSize = 0.65f;
        [Range(0.01f, 1.2f)] public float residueSpread = 0.08f;
        [Range(0, 0.5f)] public float residueDrift = 0.12f;
        [Range(0, 1)] public float residueOpacity = 0.85f;
        /// <summary>
        /// Alpha 0 in the default end tint, as in every preset's end tint.
        /// </summary>
        [ColorUsage(true, false)] public Color residueEndTint = new Color(1, 0.8f, 0.6f, 0);
        public Material material;
    }
}
