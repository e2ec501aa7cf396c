// Stand-in for the Unity engine: rigid bodies, sphere, capsule and box colliders, the scene
// queries over them, and a small physics step (gravity, movement, resting on static ground).
// No rotation dynamics and no contacts between moving bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        // Kept for whoever reads it back; the step here never tunnels differently by mode.
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        // The mean of its solid colliders' centres (Unity weighs by volume); its position if none.
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                int count = 0;
                foreach (Collider c in GetComponentsInChildren<Collider>())
                {
                    if (c.enabled && !c.isTrigger && c.attachedRigidbody == this)
                    {
                        sum += c.bounds.center;
                        count++;
                    }
                }
                return count > 0 ? sum / count : position;
            }
        }

        // Applied to the velocity at once rather than at the next step, so a reader sees it.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.VelocityChange:
                    velocity += force;
                    break;
                case ForceMode.Acceleration:
                    velocity += force * dt;
                    break;
                case ForceMode.Impulse:
                    velocity += force / m;
                    break;
                default:
                    velocity += force * (dt / m);
                    break;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // The nearest body on this object or above it.
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        // The world-space axis-aligned box around the shape.
        public abstract Bounds bounds { get; }

        // Distance from the shape's surface, negative inside; the shape is convex, so this is
        // convex too.
        internal abstract float Distance(Vector3 point);

        // Where a ray from outside (unit direction) first enters the shape grown by inflate.
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal);

        internal static float MaxAbs(float a, float b) { return Math.Max(Math.Abs(a), Math.Abs(b)); }

        internal static bool CastSphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            Vector3 oc = origin - center;
            float b = Vector3.Dot(oc, direction), h = b * b - (Vector3.Dot(oc, oc) - radius * radius);
            distance = h < 0f ? -1f : -b - (float)Math.Sqrt(h);
            normal = (origin + direction * distance - center).normalized;
            return distance >= 0f;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter { get { return transform.TransformPoint(center); } }
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * MaxAbs(s.x, MaxAbs(s.y, s.z)); } }

        public override Bounds bounds { get { return new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius)); } }

        internal override float Distance(Vector3 point) { return Vector3.Distance(point, WorldCenter) - WorldRadius; }

        internal override bool Cast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal)
        {
            return CastSphere(origin, direction, WorldCenter, WorldRadius + inflate, out distance, out normal);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The axis it lies along: 0 x, 1 y, 2 z.
        public int direction { get; set; } = 1;

        // The segment joining its two end spheres, and their radius, in world space.
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float along = Math.Abs(s.Axis(direction));
            r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            Vector3 axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = transform.TransformPoint(center);
            float half = Math.Max(0f, height * along * 0.5f - r);
            a = c - axis * half;
            b = c + axis * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.extents += Vector3.one * r;
                return box;
            }
        }

        internal override float Distance(Vector3 point)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(point, a + ab * t) - r;
        }

        // The first entry into the union of the two end spheres and the cylinder between them.
        internal override bool Cast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            r += inflate;
            distance = float.MaxValue;
            normal = Vector3.zero;
            foreach (Vector3 end in new[] { a, b })
            {
                if (CastSphere(origin, direction, end, r, out float t, out Vector3 n) && t < distance)
                {
                    distance = t;
                    normal = n;
                }
            }
            Vector3 ba = b - a, oa = origin - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, direction), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            // A ray along the axis meets an end sphere first, so the side is only tried otherwise.
            if (k2 > 1e-8f)
            {
                float k1 = baba * Vector3.Dot(oa, direction) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = k1 * k1 - k2 * k0;
                float t = h < 0f ? -1f : (-k1 - (float)Math.Sqrt(h)) / k2, y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba && t < distance)
                {
                    distance = t;
                    Vector3 p = origin + direction * t;
                    normal = (p - (a + ba * (y / baba))).normalized;
                }
            }
            return distance < float.MaxValue;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // An oriented box: its centre, rotation and half size in world space.
        void World(out Vector3 c, out Quaternion q, out Vector3 half)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            q = transform.rotation;
            half = Vector3.Scale(size * 0.5f, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }

        static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 c, out Quaternion q, out Vector3 half);
                Vector3 extents = Abs(q * Vector3.right) * half.x + Abs(q * Vector3.up) * half.y + Abs(q * Vector3.forward) * half.z;
                return new Bounds(c, extents * 2f);
            }
        }

        internal override float Distance(Vector3 point)
        {
            World(out Vector3 c, out Quaternion q, out Vector3 half);
            Vector3 d = Abs(Quaternion.Inverse(q) * (point - c)) - half;
            float outside = Vector3.Max(d, Vector3.zero).magnitude;
            return outside > 0f ? outside : Math.Max(d.x, Math.Max(d.y, d.z));
        }

        // Slabs in the box's own frame; the box grown by inflate keeps square edges.
        internal override bool Cast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal)
        {
            World(out Vector3 c, out Quaternion q, out Vector3 half);
            Quaternion inverse = Quaternion.Inverse(q);
            Vector3 o = inverse * (origin - c), d = inverse * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float h = half.Axis(i) + inflate, oi = o.Axis(i), di = d.Axis(i);
                if (Math.Abs(di) < 1e-9f)
                {
                    if (Math.Abs(oi) > h)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
            }
            if (axis < 0 || near > far || near < 0f)
            {
                return false;
            }
            // The face entered is the one facing against the ray on that axis.
            float sign = d.Axis(axis) > 0f ? -1f : 1f;
            normal = q * ((axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward) * sign);
            distance = near;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody { get { return collider ? collider.attachedRigidbody : null; } }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        // Every layer but 2 (Ignore Raycast).
        public const int DefaultRaycastLayers = ~(1 << 2);
        // Resting bodies lose this much horizontal speed per second.
        const float GroundFriction = 6f;
        const float Skin = 0.005f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Sweep(origin, direction, 0f, maxDistance, Candidates(layerMask, queryTriggerInteraction));
        }

        // The ray against every shape grown by the radius; the point is on the shape itself.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Sweep(origin, direction, radius, maxDistance, Candidates(layerMask, queryTriggerInteraction));
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count < results.Length && c.Distance(position) <= radius)
                {
                    results[count++] = c;
                }
            }
            return count;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // Distance to a convex shape is convex along the segment: a ternary search finds
                // its least value.
                float low = 0f, high = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = low + (high - low) / 3f, m2 = high - (high - low) / 3f;
                    if (c.Distance(Vector3.Lerp(start, end, m1)) < c.Distance(Vector3.Lerp(start, end, m2)))
                    {
                        high = m2;
                    }
                    else
                    {
                        low = m1;
                    }
                }
                if (c.Distance(Vector3.Lerp(start, end, (low + high) * 0.5f)) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        // Enabled colliders on active objects, passed by the layer mask and the trigger rule.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (GameObject go in GameObject.Live)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                foreach (Component component in go.Components)
                {
                    if (component is Collider c && c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    {
                        found.Add(c);
                    }
                }
            }
            return found;
        }

        static RaycastHit[] Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, List<Collider> colliders)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero)
            {
                return hits.ToArray();
            }
            foreach (Collider c in colliders)
            {
                if (c.Distance(origin) <= radius)
                {
                    // Starting inside: a ray does not see the shape; a sphere cast reports it at
                    // distance 0 facing back along the sweep, with a zero point, as Unity does.
                    if (radius > 0f)
                    {
                        hits.Add(new RaycastHit { collider = c, normal = -d });
                    }
                    continue;
                }
                if (c.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
                }
            }
            return hits.ToArray();
        }

        // One fixed step over every free root body: non-kinematic, with no body above it.
        internal static void Step(float dt)
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                Rigidbody body = go.GetComponent<Rigidbody>();
                Transform parent = go.transform.parent;
                if (body && !body.isKinematic && go.activeInHierarchy && (parent == null || !parent.GetComponentInParent<Rigidbody>()))
                {
                    Simulate(body, dt);
                }
            }
        }

        // Child bodies (ragdoll parts) ride along in the hierarchy and take the root's velocity.
        static void Simulate(Rigidbody body, float dt)
        {
            if (body.useGravity)
            {
                body.velocity += gravity * dt;
            }
            var own = new List<Collider>();
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (c.enabled && !c.isTrigger)
                {
                    own.Add(c);
                }
            }
            Bounds before = Union(own);
            body.transform.position += body.velocity * dt;
            if (own.Count > 0)
            {
                Rest(body, own, before, dt);
            }
            foreach (Rigidbody child in body.GetComponentsInChildren<Rigidbody>(true))
            {
                if (child != body)
                {
                    child.velocity = body.velocity;
                }
            }
        }

        // Stands the body on the highest static surface under it that its lowest point reached.
        static void Rest(Rigidbody body, List<Collider> own, Bounds before, float dt)
        {
            var statics = new List<Collider>();
            foreach (Collider c in Candidates(AllLayers, QueryTriggerInteraction.Ignore))
            {
                Rigidbody owner = c.attachedRigidbody;
                if ((!owner || owner.isKinematic) && !own.Contains(c))
                {
                    statics.Add(c);
                }
            }
            Bounds after = Union(own);
            // Probes go down from the body's middle (the higher of before and after the move, so a
            // fast fall can't pass a floor) to its bottom, at the centre and halfway to each side.
            float top = Math.Max(before.center.y, after.center.y), bottom = after.min.y;
            float ground = float.NegativeInfinity;
            for (int i = 0; i < 5; i++)
            {
                float dx = i == 1 ? 0.5f : i == 2 ? -0.5f : 0f, dz = i == 3 ? 0.5f : i == 4 ? -0.5f : 0f;
                var origin = new Vector3(after.center.x + dx * after.extents.x, top, after.center.z + dz * after.extents.z);
                foreach (RaycastHit hit in Sweep(origin, Vector3.down, 0f, top - bottom + Skin, statics))
                {
                    ground = Math.Max(ground, hit.point.y);
                }
            }
            if (bottom > ground + Skin)
            {
                return;
            }
            body.transform.position += Vector3.up * Math.Max(0f, ground - bottom);
            Vector3 v = body.velocity;
            float speed = (float)Math.Sqrt(v.x * v.x + v.z * v.z);
            float keep = speed > 0f ? Math.Max(0f, speed - GroundFriction * dt) / speed : 0f;
            body.velocity = new Vector3(v.x * keep, Math.Max(0f, v.y), v.z * keep);
        }

        static Bounds Union(List<Collider> colliders)
        {
            Bounds box = colliders.Count > 0 ? colliders[0].bounds : default(Bounds);
            foreach (Collider c in colliders)
            {
                box.Encapsulate(c.bounds);
            }
            return box;
        }
    }
}
