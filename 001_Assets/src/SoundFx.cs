/*
 * Plays short game sounds from a singleton. Awake registers the instance, adds a 2D source for UI
 * sounds, and loads each clip through GameAssets. Any clip still missing is synthesised in memory
 * from a formula sampled by Make. Play spawns a temporary 3D AudioSource object that destroys
 * itself after the clip finishes, and every playback volume is scaled by GameSettings.Sfx.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Olaylar için kısa sesler: korna, kaza, sarsıntı, çığlık, para, kapı, şalter, alarm, motor.
    /// Asset bulunamazsa ses runtime'da üretilir.
    /// </summary>
    public class SoundFx : MonoBehaviour
    {
        public static SoundFx Instance { get; private set; }

        public AudioClip horn, crash, bump, scream, coin, door, click, alarm, engineLoop;

        private const int Rate = 44100;
        private AudioSource ui;
        private delegate float Sample(float t, int i);

        private void Awake()
        {
            // Each Awake overwrites Instance, so the last SoundFx to wake is the one callers
            // reach.
            Instance = this;
            ui = gameObject.AddComponent<AudioSource>();
            // spatialBlend 0 makes the UI source fully 2D, with no distance attenuation.
            ui.spatialBlend = 0f;
            if (horn == null) horn = GameAssets.Clip("horn");
            if (crash == null) crash = GameAssets.Clip("crash");
            if (bump == null) bump = GameAssets.Clip("bump");
            if (scream == null) scream = GameAssets.Clip("scream");
            if (coin == null) coin = GameAssets.Clip("coin");
            if (door == null) door = GameAssets.Clip("door_hiss");
            if (click == null) click = GameAssets.Clip("click");
            if (alarm == null) alarm = GameAssets.Clip("alarm");
            if (engineLoop == null) engineLoop = GameAssets.Clip("engine_loop");

            // Asset yoksa dalga üretilir.
            if (horn == null) horn = Make("korna", 0.7f,
                (t, i) => Env(t, 0.7f, 0.02f, 0.1f) * 0.35f * (Square(t * 349f) + Square(t * 440f)));
            if (crash == null) crash = Make("kaza", 0.9f,
                (t, i) => Mathf.Exp(-t * 4f) * (Noise(i) * 0.8f + Mathf.Sin(t * 70f * Mathf.PI * 2f) * 0.4f));
            if (bump == null) bump = Make("sarsinti", 0.35f,
                (t, i) => Mathf.Exp(-t * 12f) * (Mathf.Sin(t * 55f * Mathf.PI * 2f) * 0.9f + Noise(i) * 0.3f));
            // Sawtooth whose pitch slides from 950 to 380 Hz over the clip, with a slight wobble
            // and some added noise.
            if (scream == null) scream = Make("ciglik", 1.1f,
                (t, i) => Env(t, 1.1f, 0.05f, 0.4f) * 0.5f
                    * (Saw(t * Mathf.Lerp(950f, 380f, t / 1.1f) + Mathf.Sin(t * 40f) * 8f) * 0.7f + Noise(i) * 0.3f));
            // A two-step chime: 1320 Hz for the first 0.08 seconds, then 1760 Hz.
            if (coin == null) coin = Make("para", 0.25f,
                (t, i) => Env(t, 0.25f, 0.005f, 0.15f) * 0.3f * Mathf.Sin(t * (t < 0.08f ? 1320f : 1760f) * Mathf.PI * 2f));
            if (door == null) door = Make("kapi", 0.6f,
                (t, i) => Env(t, 0.6f, 0.05f, 0.3f) * 0.2f * Noise(i));
            if (click == null) click = Make("salter", 0.12f,
                (t, i) => Mathf.Exp(-t * 60f) * Noise(i) * 0.8f);
            // An 880 Hz square wave gated on for 0.15 seconds in every 0.3 seconds.
            if (alarm == null) alarm = Make("alarm", 1.2f,
                (t, i) => (Mathf.Repeat(t, 0.3f) < 0.15f ? 1f : 0f) * 0.25f * Square(t * 880f));
            if (engineLoop == null) engineLoop = Make("motor", 1f,
                (t, i) => 0.4f * (Saw(t * 55f) * 0.6f + Saw(t * 110f) * 0.25f + Mathf.Sin(t * 27.5f * Mathf.PI * 2f) * 0.3f));
        }

        /// <summary>Dünyanın bir yerine kısa ses: geçici bir AudioSource açıp basar, biter sonra kendini siler.</summary>
        public AudioSource Play(AudioClip clip, Vector3 pos, float volume, float pitch = 1f,
            float maxDistance = 30f)
        {
            if (clip == null) return null;
            var go = new GameObject("Ses_" + clip.name);
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // The caller's volume is multiplied by the global effects setting.
            src.volume = volume * GameSettings.Sfx;
            src.pitch = pitch;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.Play();
            // Clip length is divided by pitch because higher pitch plays faster, with pitch
            // floored at 0.1 to bound the delay. A 0.2-second margin is added. For example, a
            // 0.7-second clip at pitch 2 is destroyed after 0.55 seconds.
            Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
            return src;
        }

        /// <summary>Adlı ses çal — yoksa sessizlik.</summary>
        public AudioSource PlayNamed(string name, Vector3 pos, float volume, float pitch = 1f,
            float maxDistance = 30f)
        {
            return Play(GameAssets.Clip(name), pos, volume, pitch, maxDistance);
        }

        /// <summary>Önek_N serisinin rastgele biri.</summary>
        public void PlayVariant(string prefix, int count, Vector3 pos, float volume, float maxDistance = 18f)
        {
            // The integer Random.Range excludes its upper bound, so the suffix runs from 0 to
            // count-1.
            var clip = GameAssets.Clip(prefix + "_" + Random.Range(0, count));
            Play(clip, pos, volume, Random.Range(0.90f, 1.10f), maxDistance);
        }

        /// <summary>Oyuncunun kendi duyduğu ses (UI tık, para şıngırtısı) — mesafe süzgeci yok.</summary>
        public void PlayUI(AudioClip clip, float volume = 0.6f)
        {
            if (clip != null && ui != null) ui.PlayOneShot(clip, volume * GameSettings.Sfx);
        }

        public void PlayUINamed(string name, float volume = 0.6f) => PlayUI(GameAssets.Clip(name), volume);

        /// <summary>Çarpışma gibi: şiddete göre silik ya da güçlü ses.</summary>
        public void Bump(float strength)
        {
            // Strength of 0.9 or more plays the crash at full volume. Anything weaker plays the
            // bump at 0.4 + strength, capped at 1.
            if (strength >= 0.9f) Play(crash, new Vector3(0f, 1f, 5f), 1f, 1f, 30f);
            else Play(bump, new Vector3(0f, 0f, 0f), Mathf.Clamp01(0.4f + strength), 1f, 30f);
        }

        // ---------------------------------------------------------------
        // Runtime'da dalga üretimi
        // ---------------------------------------------------------------

        private static AudioClip Make(string name, float seconds, Sample f)
        {
            // For example, 0.25 seconds gives 11025 mono samples.
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(f(i / (float)Rate, i), -1f, 1f);
            // Mono at 44100 Hz, with all samples written up front rather than streamed.
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Linear fade-in over attack, flat at 1, then a linear fade-out over the last release
        /// seconds. For example, t 0.01 with attack 0.02 gives 0.5.
        /// </summary>
        private static float Env(float t, float len, float attack, float release)
        {
            if (t < attack) return t / attack;
            if (t > len - release) return Mathf.Clamp01((len - t) / release);
            return 1f;
        }

        /// <summary>
        /// Period is one phase unit, so passing t times a frequency yields that frequency in Hz.
        /// </summary>
        private static float Square(float phase) => Mathf.Repeat(phase, 1f) < 0.5f ? 1f : -1f;
        private static float Saw(float phase) => Mathf.Repeat(phase, 1f) * 2f - 1f;
        /// <summary>
        /// Noise comes from hashing the sample index, so it is deterministic and every generated
        /// clip gets the same noise sequence for the same indexes.
        /// </summary>
        private static float Noise(int i)
        {
            uint x = (uint)(i * 747796405 + 2891336453);
            x = ((x >> (int)((x >> 28) + 4)) ^ x) * 277803737u;
            x = (x >> 22) ^ x;
            return x / 4294967295f * 2f - 1f;
        }
    }
}
