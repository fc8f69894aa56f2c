// Stand-in for Unity's physics on axis-aligned boxes: colliders give world bounds; Raycast, RaycastAll,
// OverlapBoxNonAlloc and ComputePenetration work on those boxes; CharacterController.Move stops at solid boxes.
// Rigidbody only holds its data: nothing in the project relies on simulated bodies.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Collider : Component
    {
        private bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.one;

        public Bounds bounds => BoundsAt(transform.position, this is CharacterController ? Quaternion.identity : transform.rotation);   // the character's capsule stays upright

        internal Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            var s = Vector3.Scale(transform.lossyScale, LocalSize) * 0.5f;
            var c = position + rotation * Vector3.Scale(transform.lossyScale, LocalCenter);
            var ext = Vector3.zero;
            foreach (var axis in new[] { Vector3.right * s.x, Vector3.up * s.y, Vector3.forward * s.z })
            {
                var a = rotation * axis;
                ext += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
            }
            return new Bounds(c, ext * 2f);
        }

        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => Vector3.one * radius * 2f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);
    }

    public class MeshCollider : Collider
    {
        internal override Vector3 LocalCenter => GetComponent<MeshFilter>()?.sharedMesh?.bounds.center ?? Vector3.zero;
        internal override Vector3 LocalSize => GetComponent<MeshFilter>()?.sharedMesh?.bounds.size ?? Vector3.one;
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);

        /// <summary>Moves axis by axis and stops at solid boxes; grounded when a downward move is blocked.</summary>
        public void Move(Vector3 motion)
        {
            if (!enabled) return;
            isGrounded = false;
            foreach (var step in new[] { new Vector3(motion.x, 0f, 0f), new Vector3(0f, motion.y, 0f), new Vector3(0f, 0f, motion.z) })
            {
                if (step == Vector3.zero) continue;
                var from = transform.position;
                transform.position = from + step;
                var hit = Blocker();
                if (hit == null) continue;
                bool ahead = step.x != 0f ? Mathf.Abs(motion.x) > Mathf.Abs(motion.z) : step.z != 0f && Mathf.Abs(motion.z) >= Mathf.Abs(motion.x);
                if (ahead)   // a box grazed at its side on the way ahead is slid past, as the round capsule does
                {
                    var side = step.x != 0f ? Vector3.forward : Vector3.right;
                    float up = Vector3.Dot(hit.bounds.max - bounds.min, side), down = Vector3.Dot(hit.bounds.min - bounds.max, side);
                    float push = up < -down ? up : down;
                    transform.position += side * push;
                    if (Mathf.Abs(push) < radius * 0.5f && Blocker() == null) continue;
                }
                if (step.y < 0f) isGrounded = true;
                transform.position = from;
            }
        }

        private Collider Blocker()
        {
            var me = bounds;
            me.Expand(-0.01f);   // a touching face does not block (Unity keeps a skin width)
            return Physics.Solids().FirstOrDefault(c => c != this && !c.transform.IsChildOf(transform) && c.bounds.Intersects(me));
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // There is no mass here: Force adds force times fixedDeltaTime and Impulse adds the
            // force itself, as Acceleration and VelocityChange do, whereas Unity divides both by
            // the body's mass.
            if (mode == ForceMode.Impulse || mode == ForceMode.VelocityChange) linearVelocity += force;
            else linearVelocity += force * Time.fixedDeltaTime;
        }

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void WakeUp() { }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        internal static IEnumerable<Collider> Solids() => All(QueryTriggerInteraction.Ignore);

        private static List<Collider> colliders;
        private static int listedFrame = -1;

        /// <summary>The colliders are listed once a frame (SyncTransforms lists them again), as Unity syncs them.</summary>
        private static IEnumerable<Collider> All(QueryTriggerInteraction q)
        {
            if (colliders == null || listedFrame != Time.frameCount)
            {
                colliders = GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).ToList();
                listedFrame = Time.frameCount;
            }
            // UseGlobal is treated as Ignore here, so a Raycast leaves out triggers, unlike Unity,
            // whose default Physics.queriesHitTriggers setting lets such queries hit triggers.
            return colliders.Where(c => c.Live && (q == QueryTriggerInteraction.Collide || !c.isTrigger));
        }

        private static bool Layer(Collider c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in All(q))
                if (Layer(c, layerMask) && Enter(c.bounds, ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = ray.origin + ray.direction * d });
            return hits.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            // The orientation argument is ignored, so the query box is always axis-aligned, unlike
            // Unity, which rotates the box by orientation.
            var box = new Bounds(center, halfExtents * 2f);
            int n = 0;
            foreach (var c in All(q))
                if (n < results.Length && Layer(c, mask) && c.bounds.Intersects(box)) results[n++] = c;
            return n;
        }

        /// <summary>The shortest move (direction and distance) that separates collider A, posed as given, from B.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            var a = colliderA.BoundsAt(positionA, rotationA);
            var b = colliderB.BoundsAt(positionB, rotationB);
            direction = Vector3.zero;
            distance = 0f;
            if (!a.Intersects(b)) return false;
            distance = float.MaxValue;
            float[] pos = { b.max.x - a.min.x, b.max.y - a.min.y, b.max.z - a.min.z };
            float[] neg = { a.max.x - b.min.x, a.max.y - b.min.y, a.max.z - b.min.z };
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < 3; i++)
            {
                float d = Mathf.Min(pos[i], neg[i]);
                if (d >= distance) continue;
                distance = d;
                direction = pos[i] < neg[i] ? axes[i] : -axes[i];
            }
            return distance > 0f;
        }

        /// <summary>Slab test: the distance along the ray at which it enters the box (0 when it starts inside).</summary>
        private static bool Enter(Bounds b, Ray ray, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            // A ray that starts inside a box hits it at distance 0 here, whereas Unity's raycasts
            // do not detect a collider that contains the ray's origin.
            distance = near;
            return true;
        }

        public static void SyncTransforms() => colliders = null;
        /// <summary>
        /// This call does nothing here, so CharacterController.Move is still blocked by a pair
        /// marked as ignored, unlike Unity, which stops the two colliders from colliding.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
    }
}
