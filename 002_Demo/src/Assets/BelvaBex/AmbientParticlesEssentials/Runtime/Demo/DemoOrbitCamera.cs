/*
 * Camera for walking around the demo on the ground with WASD movement, Q/E yaw turning and Shift
 * sprint. OnGUI turns key down and up events into held-key flags. Update reads those flags each
 * frame to turn the camera and then move it. Pitch is read once in Awake and never changes after
 * that.
 */
using UnityEngine;

namespace BelvaBex.AmbientParticlesEssentials.Demo
{
    [DisallowMultipleComponent]
    public sealed class DemoOrbitCamera : MonoBehaviour
    {
        [Header("Demo Navigation")]
        [Min(0.1f)][SerializeField] private float walkSpeed = 5.0f;
        [Min(1.0f)][SerializeField] private float sprintMultiplier = 2.0f;
        [Min(1.0f)][SerializeField] private float turnSpeed = 105.0f;

        private float yaw;
        private float pitch;
        private bool forward;
        private bool back;
        private bool left;
        private bool right;
        private bool turnLeft;
        private bool turnRight;
        private bool sprint;

        private void OnGUI()
        {
            var current = Event.current;
            // Repeated KeyDown events for a held key just set the flag to true again.
            if (current.type != EventType.KeyDown && current.type != EventType.KeyUp) return;
            var isDown = current.type == EventType.KeyDown;
            switch (current.keyCode)
            {
                case KeyCode.W:
                    forward = isDown;
                    break;
                case KeyCode.S:
                    back = isDown;
                    break;
                case KeyCode.A:
                    left = isDown;
                    break;
                case KeyCode.D:
                    right = isDown;
                    break;
                case KeyCode.Q:
                    turnLeft = isDown;
                    break;
                case KeyCode.E:
                    turnRight = isDown;
                    break;
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    sprint = isDown;
                    break;
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            // Clears every flag on focus loss, because the KeyUp events can be missed while the
            // window is unfocused and the keys would stay held.
            if (!focused) forward = back = left = right = turnLeft = turnRight = sprint = false;
        }

        private void Awake()
        {
            var euler = transform.eulerAngles;
            yaw = euler.y;
            // eulerAngles gives values from 0 to 360, so a slight upward tilt is read as 350 and
            // is changed to -10 here.
            pitch = NormalizePitch(euler.x);
        }

        private void Update()
        {
            UpdateLook();

            var direction = new Vector3((right ? 1.0f : 0.0f) - (left ? 1.0f : 0.0f), 0.0f,
                (forward ? 1.0f : 0.0f) - (back ? 1.0f : 0.0f));
            // Skips movement when no key is held or opposite keys cancel each other out.
            if (direction.sqrMagnitude < 0.001f) return;
            // Flattening forward onto the ground plane keeps a tilted camera from climbing or
            // diving while walking; direction.y is always 0, so the up term adds nothing.
            var planarForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            var motion = planarForward.normalized * direction.z + transform.right * direction.x + Vector3.up * direction.y;
            // Normalizing means diagonal movement is no faster than straight movement.
            direction = motion.normalized;
            var speed = walkSpeed * (sprint ? sprintMultiplier : 1.0f);
            var position = transform.position + direction * speed * Time.deltaTime;
            // Keeps the camera between heights 1 and 5.
            position.y = Mathf.Clamp(position.y, 1.0f, 5.0f);
            transform.position = position;
        }

        private void UpdateLook()
        {
            var lookInput = (turnRight ? 1.0f : 0.0f) - (turnLeft ? 1.0f : 0.0f);
            // Pressing Q and E together gives 0, and the rotation is left unchanged.
            if (Mathf.Approximately(lookInput, 0.0f)) return;
            yaw += lookInput * turnSpeed * Time.deltaTime;
            // The rotation is rebuilt from the stored pitch and yaw, with roll always 0.
            transform.rotation = Quaternion.Euler(pitch, yaw, 0.0f);
        }

        private static float NormalizePitch(float angle)
        {
            return angle > 180.0f ? angle - 360.0f : angle;
        }
    }
}
