// Stand-in for Unity's UnityEngine physics surface (Physics queries against collider bounds,
// colliders, Rigidbody, HingeJoint, Collision). Nothing moves by itself: a host or test moves
// bodies as the physics engine would. Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum ForceMode
{
    Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5,
}

public enum RigidbodyInterpolation
{
    None = 0, Interpolate = 1, Extrapolate = 2,
}

public enum CollisionDetectionMode
{
    Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3,
}

[Flags]
public enum RigidbodyConstraints
{
    None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
}

public enum QueryTriggerInteraction
{
    UseGlobal = 0, Ignore = 1, Collide = 2,
}

public struct LayerMask
{
    private int m_Mask;

    public int value { get => m_Mask; set => m_Mask = value; }

    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
}

public struct RaycastHit
{
    private Collider m_Collider;

    internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
    {
        m_Collider = collider;
        this.point = point;
        this.normal = normal;
        this.distance = distance;
    }

    public Collider collider => m_Collider;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    /// <summary>
    /// In this stub, transform is always the hit collider's transform, unlike Unity, which gives
    /// the transform of the collider's attached Rigidbody when there is one.
    /// </summary>
    public Transform transform => m_Collider?.transform;
}

public class Collision
{
    public Collision()
    {
    }

    // The stand-in's own: a test or host plays the physics engine's part.
    public Collision(Collider collider, Vector3 relativeVelocity)
    {
        this.collider = collider;
        this.relativeVelocity = relativeVelocity;
    }

    public Collider collider { get; }
    public Vector3 relativeVelocity { get; }
    public GameObject gameObject => collider?.gameObject;
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;

    private static readonly HashSet<long> s_ignored = new HashSet<long>();

    public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    public static bool queriesHitTriggers = true;

    internal static void ResetState()
    {
        gravity = new Vector3(0f, -9.81f, 0f);
        queriesHitTriggers = true;
        s_ignored.Clear();
    }

    private static long PairKey(Collider a, Collider b)
    {
        long i = Math.Min(a.GetInstanceID(), b.GetInstanceID());
        long j = Math.Max(a.GetInstanceID(), b.GetInstanceID());
        return (i << 32) | (uint)j;
    }

    // Records the pair (nothing collides here anyway); GetIgnoreCollision reads it back.
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (collider1 != null && collider2 != null && ignore)
        {
            s_ignored.Add(PairKey(collider1, collider2));
        }
        else if (collider1 != null && collider2 != null)
        {
            s_ignored.Remove(PairKey(collider1, collider2));
        }
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
        collider1 != null && collider2 != null && s_ignored.Contains(PairKey(collider1, collider2));

    // Enabled colliders on active objects in the layer mask; triggers as the query says.
    private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
    {
        bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        return EngineLoop.s_components.FindAll(c => c is Collider col && col.IsNativeAlive && col.enabled && col.m_gameObject.activeInHierarchy
            && ((1 << col.m_gameObject.layer) & layerMask) != 0 && (!col.isTrigger || triggers)).ConvertAll(c => (Collider)c);
    }

    // Slab test of a ray against a box; t is 0 when the origin is inside.
    private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal, out bool inside)
    {
        float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
        float tmin = float.NegativeInfinity;
        float tmax = float.PositiveInfinity;
        normal = -d;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(ds[i]) < 1e-12f)
            {
                if (os[i] < lo[i] || os[i] > hi[i])
                {
                    tmax = float.NegativeInfinity;
                }
                continue;
            }
            float t1 = (lo[i] - os[i]) / ds[i];
            float t2 = (hi[i] - os[i]) / ds[i];
            if (Math.Min(t1, t2) > tmin)
            {
                tmin = Math.Min(t1, t2);
                float s = t1 < t2 ? -1f : 1f;
                normal = new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
            }
            tmax = Math.Min(tmax, Math.Max(t1, t2));
        }
        inside = tmin < 0f;
        t = Math.Max(0f, tmin);
        return tmin <= tmax && tmax >= 0f;
    }

    private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
    {
        // This stub sorts hits nearest first before copying them, unlike Unity, which gives the
        // results of its non-allocating casts in no set order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        int n = Math.Min(hits.Count, results.Length);
        hits.CopyTo(0, results, 0, n);
        return n;
    }

    // Against each collider's world bounds; a ray starting inside a collider does not hit it, as Unity's.
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 dir = direction.normalized;
        List<RaycastHit> hits = new List<RaycastHit>();
        foreach (Collider c in dir == Vector3.zero ? new List<Collider>() : Candidates(layerMask, queryTriggerInteraction))
        {
            if (RayBox(origin, dir, c.bounds, out float t, out Vector3 n, out bool inside) && !inside && t <= maxDistance)
            {
                hits.Add(new RaycastHit(c, origin + dir * t, n, t));
            }
        }
        return Fill(hits, results);
    }

    // The sphere swept against each collider's bounds grown by the radius; one overlapping at the
    // start is hit at distance 0 and point zero, as Unity's.
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 dir = direction.normalized;
        List<RaycastHit> hits = new List<RaycastHit>();
        foreach (Collider c in dir == Vector3.zero ? new List<Collider>() : Candidates(layerMask, queryTriggerInteraction))
        {
            Bounds b = c.bounds;
            Bounds grown = b;
            grown.Expand(radius * 2f);
            if (RayBox(origin, dir, grown, out float t, out Vector3 n, out bool inside) && t <= maxDistance)
            {
                Vector3 point = inside ? Vector3.zero : Vector3.Min(Vector3.Max(origin + dir * t, b.min), b.max);
                hits.Add(new RaycastHit(c, point, inside ? -dir : n, t));
            }
        }
        return Fill(hits, results);
    }

    // Colliders whose bounds meet the bounds of the oriented box.
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion),
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Bounds box = Collider.BoxBounds(center, halfExtents, p => center + Quaternion.Normalize(orientation) * (p - center));
        return Candidates(layerMask, queryTriggerInteraction).FindAll(c => c.bounds.Intersects(box)).ToArray();
    }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    // The Rigidbody on its object or the nearest above.
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

    // World AABB of the collider's shape through its transform.
    public Bounds bounds => ComputeBounds();

    internal virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);

    internal static Bounds BoxBounds(Vector3 center, Vector3 half, Func<Vector3, Vector3> toWorld)
    {
        Bounds b = new Bounds(toWorld(center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            b.Encapsulate(toWorld(center + Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
        }
        return b;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds ComputeBounds() => BoxBounds(center, size * 0.5f, transform.TransformPoint);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override Bounds ComputeBounds()
    {
        Vector3 s = transform.lossyScale;
        float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    // 0 = X, 1 = Y, 2 = Z.
    public int direction { get; set; } = 1;

    internal override Bounds ComputeBounds()
    {
        float along = Math.Max(height * 0.5f, radius);
        Vector3 half = new Vector3(direction == 0 ? along : radius, direction == 1 ? along : radius, direction == 2 ? along : radius);
        return BoxBounds(center, half, transform.TransformPoint);
    }
}

public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public RigidbodyConstraints constraints { get; set; }
    public float maxDepenetrationVelocity { get; set; } = 1e32f;
    public float maxAngularVelocity { get; set; } = 7f;

    // Force and torque change velocities at once (over mass, torque included); nothing integrates.
    private Vector3 Change(Vector3 amount, ForceMode mode)
    {
        float m = mass > 0f ? mass : 1f;
        return mode == ForceMode.Force ? amount * (Time.fixedDeltaTime / m) : mode == ForceMode.Acceleration ? amount * Time.fixedDeltaTime
            : mode == ForceMode.Impulse ? amount / m : amount;
    }

    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);
    public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
}

public struct JointLimits
{
    public float min;
    public float max;
    public float bounciness;
}

public struct JointSpring
{
    public float spring;
    public float damper;
    public float targetPosition;
}

public struct JointMotor
{
    public float targetVelocity;
    public float force;
}

public class Joint : Component
{
    private Rigidbody m_connectedBody;

    public Vector3 axis { get; set; } = Vector3.right;
    public Vector3 anchor { get; set; }
    public Vector3 connectedAnchor { get; set; }
    public bool autoConfigureConnectedAnchor { get; set; } = true;

    public Rigidbody connectedBody
    {
        get => m_connectedBody;
        set
        {
            m_connectedBody = value;
            RecordPose();
        }
    }
}

public class HingeJoint : Joint
{
    private Quaternion m_restRelative = Quaternion.identity;
    private float m_lastAngle;

    public bool useLimits { get; set; }
    public JointLimits limits { get; set; }
    public bool useSpring { get; set; }
    public JointSpring spring { get; set; }
    public bool useMotor { get; set; }
    public JointMotor motor { get; set; }

    // Degrees per second over the last fixed step.
    public float velocity { get; private set; }

    private Quaternion Relative => Quaternion.Inverse(connectedBody != null ? connectedBody.transform.rotation : Quaternion.identity) * transform.rotation;

    // The zero angle is the pose relative to the connected body when the joint is made, copied,
    // or given a connected body.
    internal override void RecordPose()
    {
        if (transform != null)
        {
            m_restRelative = Relative;
            m_lastAngle = 0f;
            velocity = 0f;
        }
    }

    // Signed turn of its object about its axis since the rest pose, -180..180 degrees.
    public float angle
    {
        get
        {
            Quaternion d = Quaternion.Inverse(m_restRelative) * Relative;
            Vector3 a = axis.normalized;
            return a == Vector3.zero ? 0f : Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(d.x * a.x + d.y * a.y + d.z * a.z, d.w) * Mathf.Rad2Deg);
        }
    }

    internal override void Tick(string phase, float dt)
    {
        if (phase != "Physics")
        {
            return;
        }
        float now = angle;
        velocity = Mathf.DeltaAngle(m_lastAngle, now) / dt;
        m_lastAngle = now;
    }
}
