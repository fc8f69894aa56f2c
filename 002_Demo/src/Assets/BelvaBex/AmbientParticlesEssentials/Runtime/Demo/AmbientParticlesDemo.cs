/*
 * Draws an on-screen control panel for an AmbientBiomeParticles component and writes the user's
 * edits back to it. Each OnGUI pass first copies the effect's current values into the local fields
 * with SyncFromEffect. It then lets the sliders and toggles change those copies, and ApplyControls
 * pushes back only the values that changed. Layer toggles, wind toggles and the Reset button talk
 * to the effect directly. The list of profiles comes from the serialized list, gains the effect's
 * active profile in Awake, and can be replaced with SetProfiles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvaBex.AmbientParticlesEssentials.Demo
{
    [DisallowMultipleComponent]
    public sealed class AmbientParticlesDemo : MonoBehaviour
    {
        /// <summary>
        /// Effect being edited; if left unassigned, Awake looks for it on the same GameObject.
        /// </summary>
        [SerializeField] private AmbientBiomeParticles ambientParticles;
        [SerializeField] private List<AmbientParticleProfile> profiles = new List<AmbientParticleProfile>();
        [SerializeField] private bool showUi = true;

        /// <summary>
        /// Position in profiles of the highlighted profile button; it falls back to 0 when the
        /// active profile is not in the list.
        /// </summary>
        private int profileIndex;
        /// <summary>
        /// The following fields are per-pass copies of the effect's values; SyncFromEffect
        /// overwrites them before the sliders are drawn.
        /// </summary>
        private float density;
        private int particleCount;
        private float trailAmount;
        private float particleSize;
        private float movementSpeed;
        private float turbulence;
        private float windStrength;
        private float windAngle;
        private float brightness;
        private float opacity;
        private float spawnRadius;
        private Vector2 scroll;

        private void Awake()
        {
            if (ambientParticles == null) ambientParticles = GetComponent<AmbientBiomeParticles>();
            // Adds the effect's starting profile to the list so it always gets a button, without
            // adding it twice.
            if (ambientParticles != null && ambientParticles.Profile != null && !profiles.Contains(ambientParticles.Profile))
                profiles.Add(ambientParticles.Profile);
            // IndexOf returns -1 for a missing profile, and Mathf.Max turns that into 0.
            profileIndex = Mathf.Max(0, profiles.IndexOf(ambientParticles == null ? null : ambientParticles.Profile));
            SyncFromEffect();
        }

        private void OnGUI()
        {
            var current = Event.current;
            // The F1 check runs before the visibility test below, so F1 can show the panel again
            // once it is hidden.
            if (current.type == EventType.KeyDown && current.keyCode == KeyCode.F1)
            {
                showUi = !showUi;
                // Marks the key event as used so later GUI code in this pass does not handle the
                // same F1 press.
                current.Use();
            }

            if (!showUi || ambientParticles == null || ambientParticles.Profile == null) return;
            // Reads the values back from the effect on each pass so the sliders show the effect's
            // real state, including any changes made elsewhere.
            SyncFromEffect();
            // Leaves an 18-pixel margin around the panel and caps its height at 760; on a
            // 600-pixel-high screen the height is 600 - 36 = 564.
            GUILayout.BeginArea(new Rect(18f, 18f, 340f, Mathf.Min(760f, Screen.height - 36f)), GUI.skin.box);
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("AMBIENT PARTICLES ESSENTIALS", GUI.skin.label);
            GUILayout.Label("WASD: move · Q/E: turn · F1: UI");
            GUILayout.Space(8f);
            DrawProfileSelector();
            GUILayout.Space(8f);
            GUILayout.Label("Current Effect: " + ambientParticles.Profile.DisplayName);
            GUILayout.Label(ambientParticles.Profile.Description, GUI.skin.label);
            GUILayout.Space(10f);
            GUILayout.Label("Layers — shared particle budget");
            for (var i = 0; i < ambientParticles.LayerCount; i++)
            {
                var enabled = ambientParticles.IsLayerEnabled(i);
                var next = GUILayout.Toggle(enabled, ambientParticles.GetLayerName(i));
                // SetLayerEnabled is called only when the toggle actually changed, not on every
                // GUI pass.
                if (next != enabled) ambientParticles.SetLayerEnabled(i, next);
            }
            brightness = DrawSlider("Global Brightness", brightness, 0f, 8f);
            density = DrawSlider("Density", density, 0.01f, 1f);
            // Slider runs from 16 up to the effect's MaximumParticles constant.
            particleCount = DrawIntSlider("Total Particle Budget", particleCount, 16, AmbientBiomeParticles.MaximumParticles);
            trailAmount = DrawSlider("Trail Amount (x)", trailAmount, 0f, 5f);
            particleSize = DrawSlider("Particle Size", particleSize, 0.1f, 4f);
            movementSpeed = DrawSlider("Movement Speed", movementSpeed, 0f, 4f);
            turbulence = DrawSlider("Turbulence", turbulence, 0f, 4f);
            opacity = DrawSlider("Opacity", opacity, 0f, 1f);
            spawnRadius = DrawSlider("Spawn Radius", spawnRadius, 2f, 32f);
            GUILayout.Space(8f);
            var windEnabled = GUILayout.Toggle(ambientParticles.WindEnabled,
                "Directional wind (adds to natural drift)");
            if (windEnabled != ambientParticles.WindEnabled) ambientParticles.SetWindEnabled(windEnabled);
            var windVisuals = GUILayout.Toggle(ambientParticles.WindVisuals, "Wind wisps");
            if (windVisuals != ambientParticles.WindVisuals) ambientParticles.SetWindVisuals(windVisuals);
            windAngle = DrawSlider("Wind Direction (degrees)", windAngle, 0f, 360f);
            windStrength = DrawSlider("Wind Strength", windStrength, 0f, 1.5f);
            // Purely informational; the wind sliders still run ApplyControls as usual.
            if (ambientParticles.WindSource != null)
                GUILayout.Label("Direction / strength are driven by the WindZone.");
            // Runs after every slider has been drawn, so one pass can send several changed values.
            ApplyControls();
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            // The fields are re-read after the reset so the sliders show the restored values on
            // this pass.
            if (GUILayout.Button("Reset")) { ambientParticles.ResetToProfile(); SyncFromEffect(); }
            if (GUILayout.Button("Hide UI (F1)")) showUi = false;
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Replaces the whole selectable list; a null argument leaves it empty. This does not
        /// change the effect's profile, and the index falls back to 0 when the active profile is
        /// not in the new list.
        /// </summary>
        public void SetProfiles(IList<AmbientParticleProfile> sourceProfiles)
        {
            profiles.Clear();
            if (sourceProfiles != null) profiles.AddRange(sourceProfiles);
            profileIndex = Mathf.Max(0, profiles.IndexOf(ambientParticles == null ? null : ambientParticles.Profile));
        }

        private void DrawProfileSelector()
        {
            GUILayout.Label("Effect");
            GUILayout.BeginHorizontal();
            for (var i = 0; i < profiles.Count; i++)
            {
                var profile = profiles[i];
                // Null entries get no button but keep their slot, so the indices still match
                // profiles.
                if (profile == null) continue;
                // A toggle drawn with the Button style works as a radio button. Clicking the
                // button that is already selected returns false, and the index check stops the
                // current profile from being reapplied.
                if (GUILayout.Toggle(profileIndex == i, profile.DisplayName, "Button") && profileIndex != i)
                {
                    profileIndex = i;
                    ambientParticles.SetProfile(profile);
                    SyncFromEffect();
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Mathf.Approximately stops tiny float differences from calling the setters on every pass.
        /// Wind angle and strength are sent together through a single SetWind call whenever either
        /// one differs.
        /// </summary>
        private void ApplyControls()
        {
            if (!Mathf.Approximately(brightness, ambientParticles.GlobalBrightness)) ambientParticles.SetGlobalBrightness(brightness);
            if (!Mathf.Approximately(density, ambientParticles.Density)) ambientParticles.SetDensity(density);
            if (particleCount != ambientParticles.ParticleCount) ambientParticles.SetParticleCount(particleCount);
            if (!Mathf.Approximately(trailAmount, ambientParticles.TrailAmount)) ambientParticles.SetTrailAmount(trailAmount);
            if (!Mathf.Approximately(particleSize, ambientParticles.ParticleSizeMultiplier)) ambientParticles.SetParticleSize(particleSize);
            if (!Mathf.Approximately(movementSpeed, ambientParticles.MovementSpeedMultiplier)) ambientParticles.SetMovementSpeed(movementSpeed);
            if (!Mathf.Approximately(turbulence, ambientParticles.TurbulenceMultiplier)) ambientParticles.SetTurbulence(turbulence);
            if (!Mathf.Approximately(windStrength, ambientParticles.WindStrength) ||
                !Mathf.Approximately(windAngle, ambientParticles.WindAngle))
                ambientParticles.SetWind(windAngle, windStrength);
            if (!Mathf.Approximately(opacity, ambientParticles.OpacityMultiplier)) ambientParticles.SetOpacity(opacity);
            if (!Mathf.Approximately(spawnRadius, ambientParticles.SpawnRadius)) ambientParticles.SetSpawnRadius(spawnRadius);
        }

        private void SyncFromEffect()
        {
            // With no effect or no profile the fields keep their old values.
            if (ambientParticles == null || ambientParticles.Profile == null) return;
            density = ambientParticles.Density;
            profileIndex = Mathf.Max(0, profiles.IndexOf(ambientParticles.Profile));
            particleCount = ambientParticles.ParticleCount;
            trailAmount = ambientParticles.TrailAmount;
            particleSize = ambientParticles.ParticleSizeMultiplier;
            movementSpeed = ambientParticles.MovementSpeedMultiplier;
            turbulence = ambientParticles.TurbulenceMultiplier;
            windStrength = ambientParticles.WindStrength;
            windAngle = ambientParticles.WindAngle;
            brightness = ambientParticles.GlobalBrightness;
            opacity = ambientParticles.OpacityMultiplier;
            spawnRadius = ambientParticles.SpawnRadius;
        }

        private static float DrawSlider(string label, float value, float min, float max)
        {
            // Shows the value with two decimals above the slider.
            GUILayout.Label(string.Format("{0}: {1:0.00}", label, value));
            return GUILayout.HorizontalSlider(value, min, max);
        }

        private static int DrawIntSlider(string label, int value, int min, int max)
        {
            GUILayout.Label(string.Format("{0}: {1}", label, value));
            // The float slider is rounded to the nearest whole count, for example 100.6 becomes
            // 101.
            return Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max));
        }
    }
}
