// Stand-in for the Unity engine's physics: colliders, rigidbodies, layers and the scene queries
// (Raycast, RaycastAll, SphereCast, Linecast, OverlapSphere, CheckSphere, ...), answered from the
// colliders that exist, worked out exactly for their shapes:
// - SphereCollider, CapsuleCollider and BoxCollider in world space (position, rotation, scale of their
//   transform; a sphere takes the largest scale axis, as Unity does);
// - MeshCollider as the box of its mesh's bounds (convex or not);
// - the ground: a flat plane at y = 0, solid below. It is one static TerrainCollider on a GameObject
//   named "Ground" in the layer "terrain", kept out of the scene's object list (so Engine.Roots,
//   FindObjectsOfType, Update loops and Engine.Reset never see it) but a real collider: a hit on the
//   ground has hit.collider == Physics.Ground, whose gameObject, transform and GetComponent work. Set
//   Physics.groundEnabled = false for a world without ground.
// Only enabled colliders on objects active in the hierarchy count. As in Unity, a ray or sphere that
// starts inside a collider does not hit it, triggers are hit unless queriesHitTriggers is false or the
// query says QueryTriggerInteraction.Ignore, and the layer mask filters on the collider's GameObject layer.
//
// Each Engine.Step runs Physics.Step after FixedUpdate (Unity's order):
// - non-kinematic rigidbodies move by their velocity, with gravity when useGravity, damping by
//   linearDamping, and are kept on top of the ground (their colliders' lowest point at y >= 0, with
//   the downward speed cut). Bodies do not collide with each other or with other colliders;
// - triggers: each pair of a trigger collider and another collider (not the ground) that starts to
//   overlap gets OnTriggerEnter(Collider other) on both sides' MonoBehaviours (the scripts of the
//   collider's GameObject and of its attached Rigidbody's GameObject), OnTriggerStay while it goes on
//   and OnTriggerExit when it ends. Unlike Unity, no Rigidbody is needed on either side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Scene queries gather the live colliders through Physics.Colliders, drop those that fail the
    /// layer and trigger rules in Passes, and ask each remaining shape for its Cast or Closest
    /// answer. A new shape therefore needs only bounds and Closest, plus Cast where it has a closed
    /// form; otherwise the base Cast marches on Closest. Casts collect every hit and sort them by
    /// distance, and the single-hit forms take the first. Simulate first moves each Rigidbody by
    /// its velocity. Triggers then compares the overlapping trigger pairs with the set kept in
    /// _touching from the previous step to choose Enter, Stay or Exit messages, and ResetState
    /// empties that set.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    /// <summary>A set of layers as bits; the names are Valheim's layers.</summary>
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        private static readonly string[] Names = BuildNames();

        private static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "effect"; n[9] = "character"; n[10] = "piece"; n[11] = "terrain"; n[12] = "item";
            n[13] = "ghost"; n[14] = "character_trigger"; n[15] = "static_solid"; n[16] = "piece_nonsolid";
            n[17] = "character_net"; n[18] = "character_ghost"; n[19] = "hitbox"; n[20] = "character_noenv";
            n[21] = "vehicle"; n[22] = "Default_small"; n[23] = "smoke"; n[24] = "WaterVolume"; n[25] = "weapon";
            n[26] = "blocker"; n[27] = "pathblocker"; n[28] = "viewblock"; n[29] = "LavaVolume"; n[30] = "skybox";
            return n;
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new() { m_Mask = v };

        /// <summary>
        /// Layer names come from the fixed table above, unlike Unity, which reads them from the
        /// project's tag and layer settings; a name that is not in the table gives -1 in both.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            var mask = 0;
            foreach (var n in names ?? Array.Empty<string>())
            {
                var l = NameToLayer(n);
                if (l >= 0)
                {
                    mask |= 1 << l;
                }
            }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
        public Transform transform => _collider != null ? _collider.transform : null;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    /// <summary>Base of the collider shapes. Its world-space shape answers the physics queries.</summary>
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        public PhysicsMaterial sharedMaterial;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, whose material getter gives this
        /// collider its own copy of the shared material and returns that copy; a change made here
        /// reaches every collider that shares the material.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;

        /// <summary>The world-space box around the shape.</summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        /// <summary>The point of the shape nearest to p; p itself when p is inside.</summary>
        public Vector3 ClosestPoint(Vector3 p) => Closest(p);

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Cast(ray.origin, ray.direction, maxDistance, 0f, out var t, out var point, out var normal))
            {
                return false;
            }
            hit = new RaycastHit { _collider = this, point = point, normal = normal, distance = t };
            return true;
        }

        internal bool Live => !_destroyed && m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        internal virtual Vector3 Closest(Vector3 p) => transform.position;

        /// <summary>
        /// A sphere of the given radius (0: a ray) moving from o along the unit direction d: the
        /// distance t it travels before touching the shape, the contact point and the surface normal.
        /// False when it misses within maxDistance or starts touching it.
        /// </summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float maxDistance, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            // A general march on the exact distance to the shape, for shapes without a closed form.
            t = 0;
            point = normal = default;
            if ((Closest(o) - o).magnitude <= radius)
            {
                return false;
            }
            for (var i = 0; i < 400 && t <= maxDistance; i++)
            {
                var p = o + d * t;
                var dist = (Closest(p) - p).magnitude - radius;
                if (dist < 1e-4f)
                {
                    point = Closest(p);
                    normal = radius > 0 || (p - point).sqrMagnitude > 1e-12f ? (p - point).normalized : -d;
                    return true;
                }
                t += MathF.Max(dist, 1e-4f);
            }
            return false;
        }

        /// <summary>True when this shape and the other overlap (alternating nearest points, for convex shapes).</summary>
        internal bool Overlaps(Collider other)
        {
            if (!bounds.Intersects(other.bounds))
            {
                return false;
            }
            var x = other.bounds.center;
            for (var i = 0; i < 16; i++)
            {
                var a = Closest(x);
                var b = other.Closest(a);
                if ((a - b).sqrMagnitude < 1e-8f)
                {
                    return true;
                }
                if ((b - x).sqrMagnitude < 1e-12f)
                {
                    break;
                }
                x = b;
            }
            return false;
        }

        // ---- shape helpers shared by the sphere and the capsule ----
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            var t = len < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        internal static Vector3 ClosestOnCapsule(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            var c = ClosestOnSegment(a, b, p);
            var off = p - c;
            return off.magnitude <= r ? p : c + off.normalized * r;
        }

        /// <summary>First entry of a ray into a sphere; -1 when it misses.</summary>
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var oc = o - c;
            var b = Vector3.Dot(oc, d);
            var cc = Vector3.Dot(oc, oc) - r * r;
            var h = b * b - cc;
            if (h < 0)
            {
                return -1;
            }
            var t = -b - MathF.Sqrt(h);
            return t >= 0 ? t : -1;
        }

        /// <summary>First entry of a ray into the capsule (segment a-b, radius r); -1 when it misses.</summary>
        internal static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            var best = float.PositiveInfinity;
            foreach (var t in new[] { RaySphere(o, d, a, r), RaySphere(o, d, b, r) })
            {
                if (t >= 0 && t < best)
                {
                    best = t;
                }
            }
            var ba = b - a;
            var oa = o - a;
            var baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                var bard = Vector3.Dot(ba, d);
                var baoa = Vector3.Dot(ba, oa);
                var rdoa = Vector3.Dot(d, oa);
                var oaoa = Vector3.Dot(oa, oa);
                var qa = baba - bard * bard;
                var qb = baba * rdoa - baoa * bard;
                var qc = baba * oaoa - baoa * baoa - r * r * baba;
                var h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0)
                {
                    var t = (-qb - MathF.Sqrt(h)) / qa;
                    var y = baoa + t * bard;
                    if (t >= 0 && y > 0 && y < baba && t < best)
                    {
                        best = t;
                    }
                }
            }
            return float.IsPositiveInfinity(best) ? -1 : best;
        }

        internal bool CastCapsule(Vector3 a, Vector3 b, float r, Vector3 o, Vector3 d, float maxDistance, float radius,
            out float t, out Vector3 point, out Vector3 normal)
        {
            point = normal = default;
            var R = r + radius;
            t = -1;
            if ((ClosestOnSegment(a, b, o) - o).magnitude <= R)
            {
                return false;
            }
            t = RayCapsule(o, d, a, b, R);
            if (t < 0 || t > maxDistance)
            {
                return false;
            }
            var centre = o + d * t;
            var axis = ClosestOnSegment(a, b, centre);
            normal = (centre - axis).normalized;
            point = axis + normal * r;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return m_Radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                var r = WorldRadius;
                return new Bounds(transform.TransformPoint(m_Center), new Vector3(r, r, r) * 2f);
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            var c = transform.TransformPoint(m_Center);
            return ClosestOnCapsule(c, c, WorldRadius, p);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            var c = transform.TransformPoint(m_Center);
            return CastCapsule(c, c, WorldRadius, o, d, maxDistance, radius, out t, out point, out normal);
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        /// <summary>The axis along the height: 0 x, 1 y, 2 z.</summary>
        public int direction { get => m_Direction; set => m_Direction = value; }

        /// <summary>The world segment between the two cap centres and the world radius.</summary>
        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var axisScale = MathF.Abs(s[m_Direction]);
            var other = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (i != m_Direction)
                {
                    other = MathF.Max(other, MathF.Abs(s[i]));
                }
            }
            r = m_Radius * other;
            var half = MathF.Max(m_Height * axisScale * 0.5f - r, 0f);
            var local = Vector3.zero;
            local[m_Direction] = 1f;
            var axis = (transform.rotation * local).normalized;
            var c = transform.TransformPoint(m_Center);
            a = c - axis * half;
            b = c + axis * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out var a, out var b, out var r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Expand(r * 2f);
                return box;
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            World(out var a, out var b, out var r);
            return ClosestOnCapsule(a, b, r, p);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            World(out var a, out var b, out var r);
            return CastCapsule(a, b, r, o, d, maxDistance, radius, out t, out point, out normal);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal virtual void Box(out Vector3 localCenter, out Vector3 localSize)
        {
            localCenter = m_Center;
            localSize = m_Size;
        }

        /// <summary>World centre, rotation and half size of the oriented box.</summary>
        internal void World(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Box(out var lc, out var ls);
            c = transform.TransformPoint(lc);
            rot = transform.rotation;
            var s = Vector3.Scale(ls, transform.lossyScale);
            half = new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)) * 0.5f;
        }

        public override Bounds bounds
        {
            get
            {
                World(out var c, out var rot, out var half);
                var b = new Bounds(c, Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    b.Encapsulate(c + rot * corner);
                }
                return b;
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            World(out var c, out var rot, out var half);
            var l = Quaternion.Inverse(rot) * (p - c);
            var q = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return c + rot * q;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            if (radius > 0)
            {
                return base.Cast(o, d, maxDistance, radius, out t, out point, out normal);
            }
            // A ray: the slab test in the box's own frame.
            t = 0;
            point = normal = default;
            World(out var c, out var rot, out var half);
            var inv = Quaternion.Inverse(rot);
            var lo = inv * (o - c);
            var ld = inv * d;
            if (MathF.Abs(lo.x) <= half.x && MathF.Abs(lo.y) <= half.y && MathF.Abs(lo.z) <= half.z)
            {
                return false;
            }
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(ld[i]) < 1e-12f)
                {
                    if (MathF.Abs(lo[i]) > half[i])
                    {
                        return false;
                    }
                    continue;
                }
                var t1 = (-half[i] - lo[i]) / ld[i];
                var t2 = (half[i] - lo[i]) / ld[i];
                var near = MathF.Min(t1, t2);
                if (near > tmin)
                {
                    tmin = near;
                    axis = i;
                }
                tmax = MathF.Min(tmax, MathF.Max(t1, t2));
            }
            if (axis < 0 || tmin > tmax || tmin < 0 || tmin > maxDistance)
            {
                return false;
            }
            t = tmin;
            point = o + d * t;
            var n = Vector3.zero;
            n[axis] = ld[axis] > 0 ? -1f : 1f;
            normal = rot * n;
            return true;
        }
    }

    /// <summary>A mesh collider, answered as the box of its mesh's bounds.</summary>
    public class MeshCollider : BoxCollider
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private bool m_Convex;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }

        internal override void Box(out Vector3 localCenter, out Vector3 localSize)
        {
            if (m_Mesh == null)
            {
                localCenter = Vector3.zero;
                localSize = Vector3.zero;
                return;
            }
            localCenter = m_Mesh.bounds.center;
            localSize = m_Mesh.bounds.size;
        }
    }

    /// <summary>The flat ground: the plane y = 0, solid below (see Physics.Ground).</summary>
    public class TerrainCollider : Collider
    {
        private const float Far = 1e6f;
        public override Bounds bounds => new(new Vector3(0, -Far / 2, 0), new Vector3(Far * 2, Far, Far * 2));
        internal override Vector3 Closest(Vector3 p) => p.y <= 0 ? p : new Vector3(p.x, 0, p.z);
        internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0;
            point = default;
            normal = Vector3.up;
            if (o.y - radius <= 0 || d.y >= 0)
            {
                return false;
            }
            t = (o.y - radius) / -d.y;
            if (t > maxDistance)
            {
                return false;
            }
            var c = o + d * t;
            point = new Vector3(c.x, 0, c.z);
            return true;
        }
    }

    public class Rigidbody : Component
    {
        [SerializeField] private Vector3 m_Velocity;
        [SerializeField] private Vector3 m_AngularVelocity;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private bool m_UseGravity = true;
        public float mass = 1f;
        public float linearDamping;
        public RigidbodyConstraints constraints;

        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
        [Obsolete("Use linearVelocity")] public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        /// <summary>The body's position, which is its transform's.</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void Sleep() => m_Velocity = m_AngularVelocity = Vector3.zero;

        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        /// <summary>
        /// The velocity changes at once, so reading linearVelocity right after this call already
        /// shows the force, unlike Unity, which adds up forces and applies them in the next physics
        /// step. Example: mass 2, ForceMode.Force with (10,0,0) and fixedDeltaTime 0.02 adds
        /// (0.1,0,0).
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            var m = mass <= 0 ? 1f : mass;
            m_Velocity += mode switch
            {
                ForceMode.Force => f * Time.fixedDeltaTime / m,
                ForceMode.Acceleration => f * Time.fixedDeltaTime,
                ForceMode.Impulse => f / m,
                _ => f,
            };
        }

        /// <summary>One physics step: gravity, damping, motion, and standing on the ground.</summary>
        internal void Integrate(float dt)
        {
            if (m_IsKinematic || _destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            if (m_UseGravity)
            {
                m_Velocity += Physics.gravity * dt;
            }
            if (linearDamping > 0)
            {
                m_Velocity *= 1f / (1f + linearDamping * dt);
            }
            // Only the position flags act here. The body is never turned by angularVelocity, so
            // the FreezeRotation flags change nothing, unlike Unity, which rotates non-kinematic
            // bodies by their angular velocity each step.
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) m_Velocity.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) m_Velocity.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) m_Velocity.z = 0;
            if (m_Velocity.sqrMagnitude > 0)
            {
                transform.position += m_Velocity * dt;
            }
            if (!Physics.groundEnabled)
            {
                return;
            }
            var lowest = float.PositiveInfinity;
            foreach (var c in gameObject.GetComponentsInChildren<Collider>())
            {
                if (c.Live && !c.isTrigger)
                {
                    lowest = MathF.Min(lowest, c.bounds.min.y);
                }
            }
            if (float.IsPositiveInfinity(lowest))
            {
                lowest = transform.position.y;
            }
            if (lowest < 0)
            {
                transform.position += new Vector3(0, -lowest, 0);
                if (m_Velocity.y < 0)
                {
                    m_Velocity.y = 0;
                }
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>False: Engine.Step moves no bodies and sends no trigger messages (Simulate still does).</summary>
        public static bool autoSimulation { get; set; } = true;
        /// <summary>Stand-in: whether the ground plane at y = 0 exists.</summary>
        public static bool groundEnabled { get; set; } = true;

        private static TerrainCollider _ground;

        /// <summary>Stand-in: the ground's collider (on the GameObject "Ground", layer "terrain").</summary>
        public static TerrainCollider Ground
        {
            get
            {
                if (_ground == null)
                {
                    var go = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
                    go.tag = "Untagged";
                    Engine.Objects.Remove(go);
                    _ground = go.AddComponent<TerrainCollider>();
                }
                return _ground;
            }
        }

        /// <summary>Every collider that queries see: live ones in the scene, then the ground.</summary>
        internal static List<Collider> Colliders(bool withGround = true)
        {
            var list = new List<Collider>();
            foreach (var g in Engine.Objects.ToArray())
            {
                if (!g || !g.activeInHierarchy)
                {
                    continue;
                }
                foreach (var c in g.Components)
                {
                    if (c is Collider col && col.Live)
                    {
                        list.Add(col);
                    }
                }
            }
            if (withGround && groundEnabled)
            {
                list.Add(Ground);
            }
            return list;
        }

        private static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
        {
            if ((mask & (1 << c.gameObject.layer)) == 0)
            {
                return false;
            }
            if (!c.isTrigger)
            {
                return true;
            }
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d.sqrMagnitude < 0.5f)
            {
                return hits;
            }
            foreach (var c in Colliders())
            {
                if (!Passes(c, mask, q))
                {
                    continue;
                }
                if (c.Cast(origin, d, maxDistance, radius, out var t, out var point, out var normal))
                {
                    hits.Add(new RaycastHit { _collider = c, distance = t, point = point, normal = normal });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool CastFirst(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            var all = CastAll(origin, direction, radius, maxDistance, mask, q);
            hit = all.Count > 0 ? all[0] : default;
            return all.Count > 0;
        }

        // ---- Raycast ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(ray.origin, ray.direction, 0, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(ray.origin, ray.direction, 0, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>Every collider along the ray (each once), nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Keeps the nearest hits when results is too short, since CastAll has sorted them; Unity
        /// gives these results in no set order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // ---- SphereCast ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastFirst(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        /// <summary>
        /// Colliders that the sphere already touches at its start are left out, unlike Unity's
        /// SphereCastAll, which returns them with distance 0, point zero and a normal against the
        /// sweep. Results here come nearest first, where Unity sets no order.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // ---- Linecast ----
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            hitInfo = default;
            return d.sqrMagnitude > 1e-12f && CastFirst(start, d, 0, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---- overlaps ----
        /// <summary>Every collider within radius of the position (touching the sphere).</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders().Where(c => Passes(c, layerMask, queryTriggerInteraction) && (c.Closest(position) - position).magnitude <= radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// The position and rotation arguments are ignored and the collider's own transform is
        /// used, unlike Unity, which places the collider at the given position and rotation for
        /// this query.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => collider.ClosestPoint(point);

        private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            var x = Collider.ClosestOnSegment(a, b, c.bounds.center);
            for (var i = 0; i < 16; i++)
            {
                var p = c.Closest(x);
                var nx = Collider.ClosestOnSegment(a, b, p);
                if ((nx - x).sqrMagnitude < 1e-12f)
                {
                    return (p - nx).magnitude;
                }
                x = nx;
            }
            return (c.Closest(x) - x).magnitude;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            var n = Math.Min(found.Count, results.Length);
            for (var i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }

        // ---- simulation ----
        private static HashSet<(Collider, Collider)> _touching = new();

        /// <summary>Runs one physics step by hand (bodies, then trigger messages).</summary>
        public static void Simulate(float step)
        {
            foreach (var g in Engine.Objects.ToArray())
            {
                if (g && g.activeInHierarchy)
                {
                    foreach (var rb in g.Components.OfType<Rigidbody>().ToArray())
                    {
                        rb.Integrate(step);
                    }
                }
            }
            Triggers();
        }

        /// <summary>Forgets the trigger contacts (Engine.Reset: a fresh scene).</summary>
        internal static void ResetState() => _touching.Clear();

        internal static void Step(float dt)
        {
            if (autoSimulation)
            {
                Simulate(dt);
            }
        }

        private static void Triggers()
        {
            var all = Colliders(false);
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in all.Where(c => c.isTrigger))
            {
                foreach (var other in all)
                {
                    if (other == trigger || other.gameObject == trigger.gameObject || (other.isTrigger && now.Contains((other, trigger))))
                    {
                        continue;
                    }
                    if (trigger.Overlaps(other))
                    {
                        now.Add((trigger, other));
                    }
                }
            }
            var before = _touching;
            _touching = now;
            foreach (var pair in now)
            {
                var entered = !before.Contains(pair);
                Send(pair.Item1, entered ? "OnTriggerEnter" : "OnTriggerStay", pair.Item2);
                Send(pair.Item2, entered ? "OnTriggerEnter" : "OnTriggerStay", pair.Item1);
            }
            foreach (var pair in before)
            {
                if (!now.Contains(pair))
                {
                    Send(pair.Item1, "OnTriggerExit", pair.Item2);
                    Send(pair.Item2, "OnTriggerExit", pair.Item1);
                }
            }
        }

        /// <summary>Calls method(Collider other) on the scripts of the collider's object and of its body's object.</summary>
        private static void Send(Collider self, string method, Collider other)
        {
            if (self._destroyed || self.gameObject == null || self.gameObject._destroyed)
            {
                return;
            }
            var targets = new List<GameObject> { self.gameObject };
            var body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject)
            {
                targets.Add(body.gameObject);
            }
            foreach (var go in targets)
            {
                foreach (var mb in go.Components.OfType<MonoBehaviour>().ToArray())
                {
                    // Disabled scripts are skipped here, unlike Unity, which also sends trigger
                    // messages to disabled MonoBehaviours.
                    if (!mb || !mb.isActiveAndEnabled)
                    {
                        continue;
                    }
                    for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(Collider) }, null);
                        if (m == null)
                        {
                            continue;
                        }
                        try
                        {
                            m.Invoke(mb, new object[] { other });
                        }
                        catch (TargetInvocationException e)
                        {
                            Console.WriteLine($"[Error] {mb.GetType().Name}.{method}: {e.InnerException}");
                        }
                        break;
                    }
                }
            }
        }
    }

}
