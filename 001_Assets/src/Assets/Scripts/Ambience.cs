/*
 * Builds and mixes the game's looping ambient soundscape and drives scene fog density from the
 * player's situation. Start creates eight looping sources plus a reverb zone under this object.
 * Each frame, Update reads the player, bus, episode and horror state to pick target volumes, and
 * Set fades each source toward its target. The same pass combines a danger level, shared by the
 * heartbeat, breathing, dread drone, choir and the screen's fear value, and schedules occasional
 * distant one-shot sounds while driving.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>Sürekli ortam sesleri + kendi yankı odası (otobüsün sesi dışarıya/tünele göre değişir).</summary>
    public class Ambience : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every Ambience instance. It eases toward 1, 1.15 (rain) or
        /// 1.7 (fog) and multiplies the fog target.
        /// </summary>
        private static float WeatherFog = 1f; // hava/yol farkındalığı: puslu gecede sis da yoğun
        private AudioSource drone, wind, buzz, heart, breath, growl, dread, choir;
        private AudioReverbZone reverb;
        /// <summary>
        /// Refreshed from RoadView.BaseFog at the start of every Update.
        /// </summary>
        private float baseFog;

        /// <summary>
        /// Creates a child object per clip so each sound can be positioned separately. Spatial
        /// sources fade linearly between 1 and 9 units. The source only starts playing if
        /// GameAssets returns a clip.
        /// </summary>
        private AudioSource Loop(string clip, float vol, bool spatial, Vector3 pos)
        {
            var go = new GameObject("Ortam_" + clip);
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            var s = go.AddComponent<AudioSource>();
            s.clip = GameAssets.Clip(clip);
            s.loop = true;
            // Scaled by the ambience setting here and again in Set, so later setting changes apply
            // as Set fades.
            s.volume = vol * GameSettings.Ambience;
            s.spatialBlend = spatial ? 1f : 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 1f;
            s.maxDistance = 9f;
            s.dopplerLevel = 0f;
            if (s.clip != null) s.Play();
            return s;
        }

        void Start()
        {
            drone = Loop("amb_drone", 0.30f, false, Vector3.zero);
            wind = Loop("wind", 0.10f, false, Vector3.zero);
            buzz = Loop("light_buzz", 0.12f, true, new Vector3(0, 2.3f, 0));
            // Starts silent and is only raised by Update's fades.
            heart = Loop("heartbeat", 0f, false, Vector3.zero);
            breath = Loop("breath", 0f, false, Vector3.zero);
            growl = Loop("monster_growl", 0f, true, Vector3.zero);  // kovalayan yaratık sesi — yaklaşınca duyarsın
            // Widened beyond the default 9 so the creature is heard from further away.
            growl.maxDistance = 14f;
            dread = Loop("amb_drone2", 0f, false, Vector3.zero);   // derin düşük drone: gerginlikle yükselir
            choir = Loop("choir_pad", 0f, false, Vector3.zero);    // uzak koro pedi: ritüel/kırmızı gökyüzünde
            // Otobüsün yankısı (iç mekan akustiği)
            var rv = new GameObject("OtobusYankisi");
            rv.transform.SetParent(transform, false);
            rv.transform.position = new Vector3(0, 1.2f, 0);
            reverb = rv.AddComponent<AudioReverbZone>();
            // Listeners inside 5 units get full reverb, fading out by 8.
            reverb.minDistance = 5f;
            reverb.maxDistance = 8f;
            reverb.reverbPreset = AudioReverbPreset.Stoneroom;
        }

        void Update()
        {
            var pl = PlayerController.Local;
            var bus = BusState.Instance;
            baseFog = RoadView.BaseFog;

            // Hava durumu farkındalığı: sürüş sırasında kötü havada sis yoğunlaşır
            float wf = bus != null && bus.IsSpawned && bus.CurrentPhase == GamePhase.Driving
                ? (bus.Weather.Value == Weather.Fog ? 1.7f : (bus.Weather.Value == Weather.Rain ? 1.15f : 1f)) : 1f;
            // At 0.12 per second, a change from clear (1) to fog (1.7) takes about 5.8 seconds.
            WeatherFog = Mathf.MoveTowards(WeatherFog, wf, Time.deltaTime * 0.12f); // yavaş yavaş

            // With no local player or spawned bus, every source fades to a fixed menu or idle mix,
            // and the rest of the frame is skipped.
            if (pl == null || bus == null || !bus.IsSpawned) { Set(drone, 0.35f); Set(wind, 0.18f); Set(buzz, 0); Set(heart, 0); Set(breath, 0); Set(growl, 0); Set(dread, 0.12f); Set(choir, 0); return; }

            bool outside = pl.IsOutside;
            bool door = bus.DoorOpen.Value;

            Set(wind, outside ? 0.6f : (door ? 0.25f : 0.08f));
            Set(drone, outside ? 0.42f : 0.30f);

            var ep = EpisodeDirector.Instance;
            bool lit = bus.LightsOn.Value && !(ep != null && ep.IsSpawned && ep.PowerOut.Value); // kesinti varsa floresan ölü
            bool surging = Time.time < HorrorDirector.FlickerUntil;
            Set(buzz, lit ? (surging ? 0.45f : 0.12f) : 0f);

            bool tunnel = RoadView.Instance != null && RoadView.Instance.InTunnel;
            bool dark = bus.DarkAt(bus.Distance.Value);
            // Example: a baseFog of 0.02, with the player outside (×1.45) and in a tunnel (×1.6),
            // gives about 0.046 before the dark, boost and weather factors.
            float targetFog = (outside ? baseFog * 1.45f : baseFog) * (tunnel ? 1.6f : 1f) * (dark ? 1.25f : 1f) * (Time.time < RoadView.FogBoostUntil ? 3.2f : 1f) * WeatherFog;
            // This eases toward the target rather than snapping to it, closing about 2×deltaTime
            // of the gap each frame.
            RenderSettings.fogDensity = Mathf.Lerp(RenderSettings.fogDensity, targetFog, 2f * Time.deltaTime);

            // kalp atma: yaklaşan duman / kovalayan yolcu / hasar
            float danger = 0f;
            var hz = HorrorDirector.Instance;
            if (hz != null)
            {
                float dz = hz.StalkerDistanceToLocal();
                // Closeness scales from 0 at 16 units to 1 at contact. A stalker 8 units away
                // gives 0.5.
                if (dz < 16f) danger = Mathf.Max(danger, 1f - dz / 16f);
            }
            Passenger nearest = null; float nd = 999f;
            foreach (var p in Passenger.All)
            {
                // Only hunting passengers count, and only the nearest one is kept.
                if (p == null || !p.IsSpawned || p.CurrentState != PassengerState.Hunting) continue;
                float d = Vector3.Distance(p.transform.position, pl.transform.position);
                if (d < nd) { nd = d; nearest = p; }
            }
            if (ep != null && ep.IsSpawned) danger = Mathf.Max(danger, ep.LocalDanger());
            if (pl.IsWounded) danger = Mathf.Max(danger, 0.45f);
            if (nearest != null)
            {
                // Hunting passengers use a shorter 8-unit range. At 2 units, danger becomes at
                // least 0.75. The growl source follows that passenger.
                danger = Mathf.Max(danger, 1f - nd / 8f);
                growl.transform.position = nearest.transform.position + Vector3.up * 1.5f;
                Set(growl, 0.8f);
            }
            else Set(growl, 0f);

            // With a danger of 0.5, the heartbeat target is 0.65 and its pitch is 1.3.
            Set(heart, Mathf.Clamp01(danger * 1.3f));
            heart.pitch = 1f + danger * 0.6f; // kalp atışı hızlanır
            Set(breath, outside ? 0.15f + danger * 0.5f : danger * 0.4f);
            if (PS1Screen.Instance != null) PS1Screen.Instance.FearBase = danger * 0.8f;

            // gerilim drone'u: bölge ağırlaşıyor (terminale yaklaştıkça) + kesinti/duman/ritüelde yükselir
            float region = Mathf.Clamp01(bus.NextStop.Value / 7f);
            bool ritual = ep != null && ep.Active;
            bool blackout = !lit;
            Set(dread, 0.12f + region * 0.25f + (blackout ? 0.2f : 0f) + danger * 0.3f);
            Set(choir, (ritual ? 0.18f : 0f) + danger * 0.45f + (blackout ? 0.10f : 0f)); // kesinti/tehlike korosu

            // uzak mekansız sesler (ara sıra): pencerenin dışından. Bölge ilerledikçe daha sık.
            if (bus.CurrentPhase == GamePhase.Driving && Time.time > nextDistant)
            {
                // At region 1 the gap shrinks to 16.8 to 36 seconds. The first sound can come
                // after 25 seconds of game time.
                nextDistant = Time.time + Random.Range(28f, 60f) * Mathf.Lerp(1f, 0.6f, region); // terminale yaklaştıkça daha sık
                var fx = SoundFx.Instance;
                if (fx != null)
                {
                    string cl = DistantClips[Random.Range(0, DistantClips.Length)];
                    // Places the sound on a random bearing 28 to 55 units out, at a height of 0 to
                    // 6.
                    float ang = Random.Range(0f, Mathf.PI * 2f), rr = Random.Range(28f, 55f);
                    Vector3 pos = new Vector3(Mathf.Cos(ang) * rr, Random.Range(0f, 6f), Mathf.Sin(ang) * rr);
                    fx.PlayNamed(cl, pos, cl == "sub_boom" ? 0.8f : 0.55f, Random.Range(0.8f, 1.05f), 120f);
                }
            }
        }

        private static void Set(AudioSource s, float vol)
        {
            if (s == null) return;
            // Uses unscaled time, so fades keep moving even when timeScale is 0. At 0.8 per
            // second, rising from 0 to 0.8 takes about one second.
            s.volume = Mathf.MoveTowards(s.volume, vol * GameSettings.Ambience, Time.unscaledDeltaTime * 0.8f);
        }

        /// <summary>
        /// Howl and scrape are listed twice, so each is picked with a chance of 2 in 7.
        /// </summary>
        private static readonly string[] DistantClips = { "distant_howl", "metal_scrape", "sub_boom", "static_burst", "lullaby", "distant_howl", "metal_scrape" };
        private float nextDistant = 25f;
    }
}
