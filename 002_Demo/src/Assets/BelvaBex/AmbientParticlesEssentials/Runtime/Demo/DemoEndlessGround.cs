/*
 * Moves this object under the observer in steps of snapDistance on x and z, with y fixed at 0.
 */
using UnityEngine;

namespace BelvaBex.AmbientParticlesEssentials.Demo
{
    [DisallowMultipleComponent]
    public sealed class DemoEndlessGround : MonoBehaviour
    {
        [SerializeField] private Transform observer;
        [SerializeField] private float snapDistance = 10.0f;

        private void LateUpdate()
        {
            if (observer == null && Camera.main != null) observer = Camera.main.transform;
            if (observer == null) return;
            // Kept at least 1 so the division cannot be by zero; with snap 10, an observer at x 23
            // gives x 20.
            var snap = Mathf.Max(1.0f, snapDistance);
            transform.position = new Vector3(
                Mathf.Round(observer.position.x / snap) * snap,
                0.0f,
                Mathf.Round(observer.position.z / snap) * snap);
        }
    }
}
