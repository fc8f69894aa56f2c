// Stand-in for Unity's animation types (Animator, AnimationClip, Playables, Animations). They hold their data;
// nothing is animated. A clip playable's time runs with game time while its graph is playing.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18 }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool isLooping { get; internal set; }
    }

    public class RuntimeAnimatorController : Object { }

    /// <summary>There are no character models, so no avatar: isHuman is false and there are no bones.</summary>
    public class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Fixed at false in this stub, whereas in Unity the value reflects the avatar in use.
        /// </summary>
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        /// <summary>
        /// Does nothing in this stub; Unity sets the named trigger parameter on the controller.
        /// </summary>
        public void SetTrigger(string name) { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { GameTime = 1 }

    internal sealed class GraphData
    {
        internal bool alive = true, playing;
        internal DirectorUpdateMode mode;
    }

    /// <summary>One playable: a clip (with its own time and speed) or a mixer (with weighted inputs).</summary>
    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal bool alive = true, footIK;
        internal AnimationClip clip;
        internal double time, speed = 1, stamp;
        internal PlayableNode[] inputs;
        internal float[] weights;

        internal bool Valid => alive && graph.alive;
        internal double Time => graph.playing ? time + (UnityEngine.Time.timeAsDouble - stamp) * speed : time;
        internal void Restamp(double value) { time = value; stamp = UnityEngine.Time.timeAsDouble; }
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData() };
        public bool IsValid() => data != null && data.alive;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => data.mode = value;
        public void Play() => data.playing = true;
        public void Destroy() => data.alive = false;
        public void Disconnect(UnityEngine.Animations.AnimationMixerPlayable input, int inputPort) => input.node.inputs[inputPort] = null;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal PlayableNode node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var node = new PlayableNode { graph = graph.data, clip = clip };
            node.Restamp(0);
            return new AnimationClipPlayable { node = node };
        }

        public bool IsValid() => node != null && node.Valid;
        public void Destroy() => node.alive = false;
        public double GetTime() => node.Time;
        public void SetTime(double value) => node.Restamp(value);
        public void SetSpeed(double value) { node.Restamp(node.Time); node.speed = value; }
        public void SetApplyFootIK(bool value) => node.footIK = value;
    }

    public struct AnimationMixerPlayable
    {
        internal PlayableNode node;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount)
            => new AnimationMixerPlayable { node = new PlayableNode { graph = graph.data, inputs = new PlayableNode[inputCount], weights = new float[inputCount] } };

        public void ConnectInput(int inputIndex, AnimationClipPlayable sourcePlayable, int sourceOutputIndex, float weight)
        {
            node.inputs[inputIndex] = sourcePlayable.node;
            node.weights[inputIndex] = weight;
        }

        public void SetInputWeight(int inputIndex, float weight) => node.weights[inputIndex] = weight;
    }

    public struct AnimationPlayableOutput
    {
        private Animator target;
        private PlayableNode source;

        /// <summary>
        /// This stub ignores the graph and name and never attaches the output to the graph. In
        /// Unity, Create adds the output to the graph, where it drives the target Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
            => new AnimationPlayableOutput { target = target };

        public void SetSourcePlayable(AnimationMixerPlayable playable) => source = playable.node;
    }
}
