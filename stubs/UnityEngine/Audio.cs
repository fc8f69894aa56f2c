// Stand-in for Unity's audio types. They hold their data; no sound is played. An AudioSource counts as
// playing from Play until its clip's length has passed in unscaled game time (or for ever when looping).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioReverbPreset { Generic = 1, Stoneroom = 5 }

    /// <summary>Keeps its samples (interleaved by channel).</summary>
    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;

        public bool isPlaying => playing && clip != null && isActiveAndEnabled
            && (loop || (Time.unscaledTime - startedAt) * Math.Abs(pitch) < clip.length);

        public void Play()
        {
            playing = clip != null;
            startedAt = Time.unscaledTime;
        }

        public void Stop() => playing = false;
        /// <summary>
        /// The empty body plays nothing and leaves the clip and isPlaying untouched; Unity plays
        /// the given clip once on this source, scaled by volumeScale, alongside any clip already
        /// playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioReverbZone : Behaviour
    {
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
    }
}
