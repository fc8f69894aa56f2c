/*
 * Reads the synced bus state every frame and drives the bus objects that BusBuilder creates in
 * Start. These include the door, cabin lights, emergency lamps, wheels, steering, gauges, warning
 * lamp, smoke, engine sound, headlights, passenger counter, charm and CCTV. Start must build the
 * bus first, because it caches the closed door position and creates the smoke pool and audio
 * source that Update uses. The last* fields hold the previous frame's values, so sounds and
 * flicker fire only when a value changes. Other code sets InteriorTint and DoorLightFlickerUntil
 * to restyle the lamps. OnDestroy switches CCTV off only if this component switched it on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak
{
    /// <summary>Binds synced state to procedurally-built bus: wheels, steering, gauges, lights, engine smoke.
    /// One per scene is fine (reads BusState.Instance). Add to same object as BusBuilder.</summary>
    [RequireComponent(typeof(BusBuilder))]
    public class BusVisuals : MonoBehaviour
    {
        public static Color? InteriorTint; // iç ışık tonu; boşsa varsayılan ton kullanılır
        public static float DoorLightFlickerUntil; // bu zamana kadar kapı lambası titrer

        BusBuilder builder;
        /// <summary>
        /// Starts as true, so a bus that spawns with its lights off gets a click and a flicker on
        /// its first frame.
        /// </summary>
        bool lastLights = true;
        Vector3 doorClosedPos;
        bool lastDoor;
        bool lastBroken;
        /// <summary>
        /// Seconds of random flicker left after the lights are toggled.
        /// </summary>
        float flickerT;
        /// <summary>
        /// Ten smoke cubes are created once and switched on or off each frame instead of being
        /// spawned.
        /// </summary>
        readonly List<Transform> smoke = new List<Transform>();
        AudioSource engineSource;
        float steerSmooth;
        bool lastBeam;
        /// <summary>
        /// Set only when this component has called Cctv.On, so On and Off run once per change.
        /// </summary>
        bool cctvByUpgrade;

        void Start()
        {
            builder = GetComponent<BusBuilder>();
            // The build must come first, because every builder field used below, starting with
            // doorPanel, is filled by it.
            builder.Build();
            doorClosedPos = builder.doorPanel.localPosition;
            gameObject.AddComponent<BusMirror>();
            gameObject.AddComponent<Weather>();

            // motor dumanı parçaları
            for (int i = 0; i < 10; i++)
            {
                var p = MatLib.Visual(PrimitiveType.Cube, builder.smokeRoot, Vector3.zero, Vector3.one * 0.2f, new Color(0.15f, 0.15f, 0.15f), 0f, "DumanParca");
                p.SetActive(false);
                smoke.Add(p.transform);
            }

            // The clip is assigned later in Update, once SoundFx exists.
            engineSource = gameObject.AddComponent<AudioSource>();
            engineSource.loop = true;
            engineSource.spatialBlend = 0.6f;
            engineSource.volume = 0.25f;
        }

        void Update()
        {
            var b = BusState.Instance;
            if (b == null || !b.IsSpawned || builder == null) return;
            float dt = Time.deltaTime;

            // -- Door --
            bool doorOpen = b.DoorOpen.Value;
            Vector3 doorTarget = doorClosedPos;
            // The open position is offset from the closed one by 0.12 on x and -1.4 on z.
            if (doorOpen) doorTarget = doorClosedPos + new Vector3(0.12f, 0f, -1.4f);
            // Each frame the door covers 6·dt of the remaining distance, which is about 10% per
            // frame at 60 fps.
            builder.doorPanel.localPosition = Vector3.Lerp(builder.doorPanel.localPosition, doorTarget, 6f * dt);
            builder.doorCollider.enabled = !doorOpen;
            if (doorOpen != lastDoor)
            {
                lastDoor = doorOpen;
                if (SoundFx.Instance != null) SoundFx.Instance.Play(SoundFx.Instance.door, BusBuilder.DoorInside + Vector3.up, 0.7f, 1f, 30f);
            }

            // -- interior lights (+ flicker when power cut) --
            bool lit = b.LightsOn.Value;
            // A change in light state starts a 0.6 s flicker and plays one click.
            if (lit != lastLights)
            {
                lastLights = lit;
                flickerT = 0.6f;
                if (SoundFx.Instance != null) SoundFx.Instance.Play(SoundFx.Instance.click, new Vector3(-1.2f, 1.5f, 3.7f), 0.8f, 1f, 30f);
            }
            bool glow = lit;
            // While the flicker lasts, the lights are on with a 50% chance each frame.
            if (flickerT > 0f) { flickerT -= dt; glow = Random.value < 0.5f; }

            // korku olayları sürerken ışıklar titrer
            if (glow && Time.time < HorrorDirector.FlickerUntil)
                glow = Mathf.PerlinNoise(Time.time * 22f, 0.3f) > 0.42f;

            var ep = EpisodeDirector.Instance;
            bool blackout = ep != null && ep.IsSpawned && ep.PowerOut.Value;
            bool flat = ep != null && ep.IsSpawned && ep.TireFlat.Value;
            // A blackout overrides both the toggle flicker and the horror flicker.
            if (blackout) glow = false;

            Color clean = InteriorTint ?? new Color(0.85f, 1f, 0.9f); // GİYDİRME: tonu buradan akar
            // son lamba arızalıymış gibi ara ara titrer
            float now = Time.time;
            // The last lamp stays lit only while a slow noise value and a fast one are both above
            // their thresholds, so it drops out at irregular moments.
            bool lastFlicker = glow && Mathf.PerlinNoise(now * 0.35f, 4.2f) > 0.22f && Mathf.PerlinNoise(now * 14f, 1.7f) > 0.18f;
            for (int i = 0; i < builder.interiorLights.Length; i++)
            {
                // Every lamp is rewritten every frame, and the last one is dimmer at 0.9.
                bool last = i == builder.interiorLights.Length - 1;
                var lampOn = last ? lastFlicker : glow;
                builder.interiorLights[i].enabled = lampOn;
                builder.interiorLights[i].intensity = last ? 0.9f : 1.25f;
                builder.interiorLights[i].color = clean;
            }
            if (builder.inspectLight != null) builder.inspectLight.enabled = glow;
            for (int i = 0; i < builder.lightBars.Length; i++)
            {
                bool last = i == builder.lightBars.Length - 1;
                bool on = last ? lastFlicker : glow;
                // The colour goes to sharedMaterial, so every renderer that uses the same material
                // changes with it.
                builder.lightBars[i].sharedMaterial.SetColor("_EmissionColor", on ? clean * (last ? 1.3f : 2f) : Color.black);
            }
            // Only wheel 1 is squashed to show the flat tyre.
            if (builder.wheels != null && builder.wheels.Length > 1 && builder.wheels[1] != null)
                builder.wheels[1].localScale = flat ? new Vector3(1f, 0.78f, 1.12f) : Vector3.one; // patlak = yere çökmüş durum

            // -- acil durum lambası: sürüşte ışıklar kapalıyken ya da akım yokken yanıp söner --
            if (builder.emergencyLights != null)
            {
                // The alarm runs during the Driving phase when the interior lights are off or the
                // power is out.
                bool alarmOn = !lit | blackout;
                alarmOn &= b.CurrentPhase == GamePhase.Driving;
                // The brightness factor swings between 0.1 and 1.0 about every 2.86 s.
                float alarmGlow = 0.55f + 0.45f * Mathf.Sin(Time.time * 2.2f);
                for (int i = 0; i < builder.emergencyLights.Length; i++)
                {
                    var light = builder.emergencyLights[i];
                    if (light == null) continue;
                    if (light.enabled != alarmOn) light.enabled = alarmOn;
                    if (alarmOn) light.intensity = 0.9f * alarmGlow;
                    // Lamps are matched to lights by index, and a missing lamp is skipped.
                    var lamp = builder.emergencyLamps != null && i < builder.emergencyLamps.Length ? builder.emergencyLamps[i] : null;
                    if (lamp != null)
                    {
                        var m = lamp.sharedMaterial;
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", alarmOn ? new Color(2.5f, 0.15f, 0.08f) * alarmGlow : Color.black);
                    }
                }
            }

            // -- wheels rotate with speed --
            if (builder.wheels != null)
            {
                // Degrees per frame are speed ÷ radius × Rad2Deg × dt, so 4.8 m/s gives 10 rad/s,
                // about 573° per second.
                float spin = b.Speed.Value / 0.48f * Mathf.Rad2Deg * dt; // wheel radius 0.48
                foreach (var w in builder.wheels)
                    if (w != null) w.Rotate(spin, 0f, 0f, Space.Self);
            }

            // -- steering wheel --
            float target = b.SteerInput.Value;
            steerSmooth = Mathf.Lerp(steerSmooth, target, 6f * dt);
            // A fixed 54° tilt comes first, then steering: full input of 1 turns the wheel -120°
            // about its own axis.
            builder.steeringWheel.localRotation = Quaternion.Euler(54f, 0f, 0f) * Quaternion.Euler(0f, 0f, -steerSmooth * 120f);

            // -- speedometer --
            if (builder.gaugeNeedles != null && builder.gaugeNeedles.Length == 2)
            {
                // Speed is converted to km/h and the needle runs from +120° to -120° over 0–100
                // km/h, so 50 km/h points at 0°.
                float speedNorm = Mathf.Clamp01(b.Speed.Value * 3.6f / 100f);
                float heatNorm = Mathf.Clamp01(b.EngineHeat.Value / 100f);
                // A broken engine makes the heat needle shake by ±8°.
                float shake = b.EngineBroken.Value ? Mathf.Sin(Time.time * 37f) * 8f : 0f;
                builder.gaugeNeedles[0].localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(120f, -120f, speedNorm));
                builder.gaugeNeedles[1].localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(120f, -120f, heatNorm) + shake);
            }

            if (builder.doorLight != null)
            {
                bool doorLit = doorOpen || b.AtStop.Value; // open always; stop warning only near platform (driver minimap flashes anyway)
                if (doorLit && Time.time < DoorLightFlickerUntil)
                    doorLit = Mathf.PerlinNoise(Time.time * 25f, 0.7f) > 0.45f;
                // Writes to the light only when its state changes.
                if (builder.doorLight.enabled != doorLit) builder.doorLight.enabled = doorLit;
            }

            if (builder.doorLamp != null)
            {
                bool open = b.DoorOpen.Value;
                var m = builder.doorLamp.sharedMaterial;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", open ? new Color(0.2f, 2.5f, 0.3f) : Color.black);
                m.color = open ? Color.green : new Color(0f, 0.15f, 0f);
            }

            // -- engine warning lamp: arıza ya da aşırı ısınmada yanıp söner --
            bool broken = b.EngineBroken.Value;
            bool hot = b.EngineHeat.Value > 75f;
            // Blinks with a 0.6 s period and is lit for the first 0.3 s of each period.
            bool lampLit = (broken || hot) && Mathf.Repeat(Time.time, 0.6f) < 0.3f;
            builder.engineWarning.sharedMaterial.color = lampLit ? Color.red : new Color(0.3f, 0f, 0f);
            builder.engineWarning.sharedMaterial.EnableKeyword("_EMISSION");
            builder.engineWarning.sharedMaterial.SetColor("_EmissionColor", lampLit ? new Color(3f, 0f, 0f) : Color.black);
            // The alarm sounds only on the frame the engine becomes broken.
            if (broken != lastBroken)
            {
                lastBroken = broken;
                if (broken && SoundFx.Instance != null) SoundFx.Instance.Play(SoundFx.Instance.alarm, BusBuilder.EnginePos, 1f, 1f, 30f);
            }

            // -- engine smoke --
            for (int i = 0; i < smoke.Count; i++)
            {
                var p = smoke[i];
                // A broken engine shows all ten puffs, while an engine that is only hot shows the
                // first three.
                bool show = broken || (hot && i < 3);
                p.gameObject.SetActive(show);
                if (!show) continue;
                // Each puff is offset by 0.1 in phase and loops about every 1.67 s. It rises 1.6
                // and drifts 0.4 back, and its size peaks mid-cycle before shrinking to 0.275 at
                // the end.
                float phase = Mathf.Repeat(Time.time * 0.6f + i * 0.1f, 1f);
                p.localPosition = new Vector3(Mathf.Sin(i * 1.7f + Time.time) * 0.25f, phase * 1.6f, phase * 0.4f);
                p.localScale = Vector3.one * Mathf.Lerp(0.15f, 0.55f, phase) * (1f - phase * 0.5f);
                p.localRotation = Quaternion.Euler(phase * 90f, i * 37f, 0f);
            }

            // -- engine audio: hıza bağlı ses --
            if (engineSource != null && SoundFx.Instance != null)
            {
                // The loop starts once, on the first frame in which SoundFx is available.
                if (engineSource.clip == null)
                {
                    engineSource.clip = SoundFx.Instance.engineLoop;
                    engineSource.Play();
                }
                float speedNorm = b.Speed.Value / BusState.MaxSpeed;
                bool driving = b.CurrentPhase == GamePhase.Driving && !blackout;
                // The target pitch is the base value plus 1.1 × the speed fraction, minus 0.2 when
                // broken; driving at full speed with a working engine gives 1.8.
                engineSource.pitch = Mathf.Lerp(engineSource.pitch, (driving ? 0.7f : 0.5f) + speedNorm * 1.1f - (broken ? 0.2f : 0f), 4f * dt);
                // The volume is scaled by the player's SFX setting and eased toward the target
                // like the pitch.
                engineSource.volume = Mathf.Lerp(engineSource.volume, (driving ? 0.22f + speedNorm * 0.15f : 0.08f) * GameSettings.Sfx, 3f * dt);
                engineSource.transform.position = transform.position;
            }

            // -- headlights (driving = strong) --
            bool beam = b.HighBeam.Value;
            if (beam != lastBeam)
            {
                lastBeam = beam;
                if (SoundFx.Instance != null) SoundFx.Instance.Play(SoundFx.Instance.click, BusBuilder.WheelCenter, 0.5f, 1f, 30f);
            }
            bool upgraded = b.HasUpgrade(Upgrade.Headlights);
            foreach (var head in builder.headLights)
            {
                head.enabled = !blackout;
                // A flat tyre makes the beam waver between 2.2 and 3.0 whatever the phase. Upgrade
                // and high beam then multiply the value, so driving with both gives 4 × 1.3 × 1.8
                // = 9.36.
                float intensity = flat ? 2.2f + Mathf.PerlinNoise(Time.time * 4f, 1f) * 0.8f : // patlak: gözünün önünde sallanıyor
                    b.CurrentPhase == GamePhase.Driving ? 4f : 1.8f;
                if (upgraded) intensity *= 1.3f;
                if (beam) intensity *= 1.8f;
                head.intensity = intensity;
                head.range = beam ? (upgraded ? 95 : 75) : (upgraded ? 66 : 50);
                head.spotAngle = beam ? 52 : 60;
            }

            // -- passenger counter --
            if (builder.counterText != null)
            {
                // The count is clamped to two digits and zero-padded, so 7 shows as "07".
                int count = Mathf.Clamp(b.Boarded.Value, 0, 99);
                string label = "YOLCU " + count.ToString("00");
                // Assigns the text only when it changes.
                if (builder.counterText.text != label) builder.counterText.text = label;
                bool counterLit = lit || b.CurrentPhase == GamePhase.Driving;
                builder.counterText.color = blackout ? new Color(0.2f, 0.05f, 0.03f)
                    : counterLit ? new Color(1f, 0.25f, 0.12f) : new Color(0.6f, 0.15f, 0.08f);
            }

            // -- nazar boncuğu: yükseltme alınınca görünür, direksiyonla sallanır --
            if (builder.nazar != null)
            {
                bool has = b.HasUpgrade(Upgrade.Nazar);
                if (builder.nazar.gameObject.activeSelf != has) builder.nazar.gameObject.SetActive(has);
                if (has)
                {
                    // An idle sine of 6° is added to a steering term that reaches full strength at
                    // a speed of 8.
                    float sway = Mathf.Sin(Time.time * 1.7f) * 6f + b.SteerInput.Value * -14f * Mathf.Clamp01(b.Speed.Value / 8f);
                    builder.nazar.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 1.1f) * 3f, 0f, sway);
                    bool broke = b.NazarBroken.Value;
                    if (builder.nazarCrack != null && builder.nazarCrack.activeSelf != broke) builder.nazarCrack.SetActive(broke);
                }
            }

            // -- CCTV: yükseltme varken sürüş boyunca açık --
            bool watching = b.HasUpgrade(Upgrade.Cctv) && b.CurrentPhase == GamePhase.Driving;
            // Cctv.On and Cctv.Off run only on transitions, and Tick runs every frame while this
            // component holds it on.
            if (watching != cctvByUpgrade)
            {
                cctvByUpgrade = watching;
                if (watching) Cctv.On(); else Cctv.Off();
                if (builder.cctvMonitor != null) builder.cctvMonitor.localScale = watching ? Vector3.one * 1.5f : Vector3.one * 1.25f;
            }
            if (cctvByUpgrade) Cctv.Tick();
        }

        void OnDestroy()
        {
            // Releases the CCTV only if this component had turned it on.
            if (cctvByUpgrade) { cctvByUpgrade = false; Cctv.Off(); }
        }
    }
}
