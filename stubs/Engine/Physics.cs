// Stand-in for the engine's physics (UnityEngine.Physics, colliders, CharacterController) and
// navigation (UnityEngine.AI.NavMesh). Every collider is taken as its world-space box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        [NonSerialized] bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
        protected virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world-space box around the collider's local box.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 world = transform.TransformPoint(corner);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        protected override Bounds LocalBox => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        protected override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public class ControllerColliderHit
    {
        public Vector3 point;
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f, stepOffset = 0.3f, slopeLimit = 45f, skinWidth = 0.08f, minMoveDistance = 0.001f;
        public bool isGrounded { get; private set; }
        protected override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        /// <summary>
        /// Moves the object, then stands it on the highest non-trigger collider under its
        /// footprint (its own hierarchy left out) that is no higher than a step above its feet.
        /// </summary>
        public void Move(Vector3 motion)
        {
            Vector3 pos = transform.position;
            float feet = pos.y;
            pos += motion;
            float? ground = null;
            foreach (Collider c in Physics.LiveColliders())
            {
                if (c.isTrigger || c.transform.IsChildOf(transform)) continue;
                Bounds b = c.bounds;
                if (pos.x + radius < b.min.x || pos.x - radius > b.max.x || pos.z + radius < b.min.z || pos.z - radius > b.max.z) continue;
                if (b.max.y > feet + stepOffset + 1e-4f) continue;
                if (ground == null || b.max.y > ground) ground = b.max.y;
            }
            isGrounded = ground.HasValue && pos.y <= ground.Value + 1e-4f;
            if (isGrounded) pos.y = ground.Value;
            transform.position = pos;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static readonly HashSet<(Collider, Collider)> Touching = new HashSet<(Collider, Collider)>();

        internal static IEnumerable<Collider> LiveColliders() =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Collider>()).Where(c => c.Live);

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            LiveColliders().Where(c => (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // A ray against a box grown by `grow`; a ray that starts inside the grown box hits at 0
        // when `startInside` is set (sweeps), and does not hit at all otherwise (rays).
        static bool Intersect(Vector3 origin, Vector3 dir, float maxDistance, Bounds b, float grow, bool startInside, out RaycastHit hit)
        {
            hit = default;
            b.extents += Vector3.one * grow;
            if (b.Contains(origin))
            {
                if (!startInside) return false;
                // A sweep that starts inside the grown box reports the origin as the point, unlike
                // Unity, which gives the zero vector as the point for colliders that overlap at
                // the start of a sweep.
                hit.point = origin;
                hit.normal = -dir;
                return true;
            }
            float tMin = 0f, tMax = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = dir[i] > 0f ? -1f : 1f; }
                tMax = Math.Min(tMax, far);
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false;
            hit.distance = tMin;
            hit.point = origin + dir * tMin;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            hit.normal = n;
            return true;
        }

        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, float grow, bool sweep)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(mask, q))
                if (Intersect(origin, dir, maxDistance, c.bounds, grow, sweep, out RaycastHit hit)) { hit.collider = c; hits.Add(hit); }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Cast(origin, direction, maxDistance, layerMask, q, 0f, false);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, maxDistance, layerMask, q, 0f, false);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, end - start, (end - start).magnitude, layerMask, q, 0f, false).Length > 0;

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, q, radius, true);

        /// <summary>The capsule is swept as the box around its two end spheres.</summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 mid = (point1 + point2) * 0.5f, half = (point1 - point2) * 0.5f;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                Bounds b = c.bounds;
                b.extents += new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
                if (Intersect(mid, direction.normalized, maxDistance, b, radius, true, out RaycastHit hit)) { hit.collider = c; hits.Add(hit); }
            }
            return hits.ToArray();
        }

        /// <summary>
        /// Trigger contacts: a trigger and a character controller whose boxes overlap give
        /// OnTriggerEnter once, OnTriggerStay each frame and OnTriggerExit when they part, sent to
        /// the trigger's object. Static colliders take no part, as in the engine.
        /// </summary>
        internal static void RunTriggerContacts()
        {
            Collider[] live = LiveColliders().ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in live.Where(c => c.isTrigger))
                foreach (Collider other in live.Where(c => c is CharacterController && !c.isTrigger && c.gameObject != trigger.gameObject))
                    if (trigger.bounds.Intersects(other.bounds)) now.Add((trigger, other));
            foreach (var pair in now)
                Send(pair.Item1, Touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter", pair.Item2);
            foreach (var pair in Touching.Where(p => !now.Contains(p)).ToArray())
                if (!pair.Item1.destroyed) Send(pair.Item1, "OnTriggerExit", pair.Item2);
            Touching.Clear();
            Touching.UnionWith(now);
        }

        static void Send(Collider trigger, string message, Collider other)
        {
            foreach (MonoBehaviour b in trigger.gameObject.GetComponents<MonoBehaviour>())
                if (b.enabled && !b.destroyed) Messages.Send(b, message, other);
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    /// <summary>The walkable areas are flat boxes that the level registers.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static readonly List<Bounds> Areas = new List<Bounds>();

        /// <summary>
        /// areaMask is ignored here, so every registered area is searched, unlike Unity, which
        /// samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (Bounds area in Areas)
            {
                Vector3 p = area.ClosestPoint(sourcePosition);
                p.y = area.center.y;
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit.position = p; hit.hit = true; }
            }
            return hit.hit;
        }
    }
}
