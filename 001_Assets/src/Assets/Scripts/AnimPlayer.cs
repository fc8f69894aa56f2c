/*
 * Plays animation clips on an Animator through a private PlayableGraph whose two-input mixer
 * crossfades from the previous clip to the new one. Init must run once before any Play call,
 * because PlayClip returns false while the graph is invalid. Each new clip goes into the slot that
 * is not active, and whatever that slot held is destroyed first. Update then moves weight from the
 * old slot to the new one over the fade time. Done and Normalized compare the active slot's
 * playable time with the current clip's length.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace SonDurak
{
    /// <summary>
    /// Iki klip arasi yumusak gecisli Playable oynatici. Animator'u kendisi surer
    /// (Animator bilesenin Controller'i bos kalmali).
    /// </summary>
    public class AnimPlayer : MonoBehaviour
    {
        private Animator animator;
        private PlayableGraph graph;
        private AnimationMixerPlayable mixer;
        /// <summary>
        /// Two clip playables, indexed by mixer input; active is the one fading in or fully
        /// weighted, and 1 - active is the one fading out.
        /// </summary>
        private readonly AnimationClipPlayable[] slots = new AnimationClipPlayable[2];
        private int active;
        private AnimationClip current;
        /// <summary>
        /// fadeT runs from 0 to 1 during a crossfade; 1 means the fade is finished and the active
        /// slot holds full weight.
        /// </summary>
        private float fadeT = 1f, fadeTime = 0.25f;
        private float speed = 1f;

        public AnimationClip Current => current;
        public string CurrentName => current ? current.name : "";

        /// <summary>Mevcut klip sonuna geldi mi (loop degilse).</summary>
        public bool Done
        {
            get
            {
                if (current == null || !slots[active].IsValid()) return true;
                if (current.isLooping) return false;
                // Done is reported 0.02 seconds before the end, so a clip of length 1.0 counts as
                // done once its time reaches 0.98.
                return slots[active].GetTime() >= current.length - 0.02f;
            }
        }

        /// <summary>0..1 ilerleme (loop'lu klipte dongu icinde).</summary>
        public float Normalized
        {
            get
            {
                if (current == null || !slots[active].IsValid() || current.length <= 0f) return 0f;
                float t = (float)(slots[active].GetTime() / current.length);
                if (!current.isLooping) return Mathf.Clamp01(t);
                // A looping clip's playable time keeps growing, so the ratio is wrapped: time 2.5
                // on a 1-second clip gives 0.5.
                return Mathf.Repeat(t, 1f);
            }
        }

        public void Init(Animator a)
        {
            animator = a;
            graph = PlayableGraph.Create("SonDurakAnim_" + name);
            // Game-time updates make the graph follow Time.timeScale, so a time scale of 0 also
            // stops the animation.
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            var output = AnimationPlayableOutput.Create(graph, "Anim", a);
            // One mixer input per slot is enough to blend the outgoing clip with the incoming one.
            mixer = AnimationMixerPlayable.Create(graph, 2);
            output.SetSourcePlayable(mixer);
            graph.Play();
        }

        /// <summary>Adi (key) ile klip oynat. Ayni klip zaten oynuyorsa bastan baslatilmaz.</summary>
        public bool Play(string key, float fade = 0.25f, float spd = 1f, float startNormalized = -1f)
        {
            return PlayClip(AnimLib.Get(key), fade, spd, startNormalized);
        }

        /// <summary>Loop olmayan klip: bittiginde Done=true.</summary>
        public bool PlayOnce(string key, float fade = 0.15f, float spd = 1f)
        {
            // Start 0 with restart true replays the clip from its first frame even when it is
            // already the current clip.
            return PlayClip(AnimLib.Get(key), fade, spd, 0f, true);
        }

        public bool PlayClip(AnimationClip clip, float fade = 0.25f, float spd = 1f,
                             float startNormalized = -1f, bool restart = false)
        {
            if (clip == null || !graph.IsValid()) return false;
            speed = spd;
            // Asking for the current clip again only updates its speed, so calling this every
            // frame neither restarts nor re-fades it.
            if (clip == current && !restart)
            {
                if (slots[active].IsValid()) slots[active].SetSpeed(spd);
                return true;
            }
            int next = 1 - active;
            // The inactive slot holds the clip that the last switch was fading out; it is
            // disconnected and destroyed before reuse, so a new request during a fade cuts that
            // clip at once.
            if (slots[next].IsValid())
            {
                graph.Disconnect(mixer, next);
                slots[next].Destroy();
            }
            var p = AnimationClipPlayable.Create(graph, clip);
            p.SetSpeed(spd);
            p.SetApplyFootIK(true);
            // Without an explicit start, a looping clip begins at a random phase, while a
            // non-looping clip starts at 0.
            float t0 = startNormalized >= 0f ? startNormalized
                     : (clip.isLooping ? Random.value : 0f);
            p.SetTime(t0 * clip.length);
            // The new input is connected with weight 0, and Update raises it as fadeT advances.
            mixer.ConnectInput(next, p, 0, 0f);
            slots[next] = p;
            active = next;
            current = clip;
            fadeTime = Mathf.Max(0.01f, fade);
            // A fade of 0.01 or less switches instantly by setting the weights here and leaving
            // fadeT at 1. With fade 0.25, fadeT instead grows by deltaTime/0.25 per frame and
            // reaches 1 after a quarter second.
            fadeT = fade <= 0.01f ? 1f : 0f;
            if (fadeT >= 1f)
            {
                mixer.SetInputWeight(active, 1f);
                mixer.SetInputWeight(1 - active, 0f);
            }
            return true;
        }

        public void SetSpeed(float spd)
        {
            speed = spd;
            if (slots[active].IsValid()) slots[active].SetSpeed(spd);
        }

        /// <summary>O anki pozda dondur (oynatma hizi sifir).</summary>
        public void Freeze()
        {
            SetSpeed(0f);
        }

        private void Update()
        {
            if (!graph.IsValid()) return;
            if (fadeT < 1f)
            {
                fadeT = Mathf.Min(1f, fadeT + Time.deltaTime / fadeTime);
                mixer.SetInputWeight(active, fadeT);
                mixer.SetInputWeight(1 - active, 1f - fadeT);
            }
            else
            {
                // Once the fade is done, the weights are pinned every frame so the old slot
                // contributes nothing.
                mixer.SetInputWeight(active, 1f);
                mixer.SetInputWeight(1 - active, 0f);
            }
        }

        private void OnDestroy()
        {
            // Destroying the graph releases every playable created in it; the graph is created in
            // Init and owned by this component.
            if (graph.IsValid()) graph.Destroy();
        }
    }
}
