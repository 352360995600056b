// Stand-in for Unity's UnityEngine maths (vectors, quaternions, matrices, bounds, colour, Mathf,
// Random) in Unity's conventions: left-handed, degrees, Euler order Z, X, Y. Not the engine.
using System;

namespace UnityEngine;

/// <summary>
/// This stub has no ToString override, so a Vector2 prints its type name, unlike Unity's, which
/// prints its components as (x, y).
/// </summary>
public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 up => new Vector2(0f, 1f);
    public static Vector2 down => new Vector2(0f, -1f);
    public static Vector2 left => new Vector2(-1f, 0f);
    public static Vector2 right => new Vector2(1f, 0f);

    public float sqrMagnitude => x * x + y * y;
    public float magnitude => (float)Math.Sqrt(x * x + y * y);
    public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
    public static float Angle(Vector2 from, Vector2 to)
    {
        double d = Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return d < 1e-15 ? 0f : (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, Dot(from, to) / d))) * 180.0 / Math.PI);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

    public override bool Equals(object other) => other is Vector2 v && this == v;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 left => new Vector3(-1f, 0f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public static Vector3 back => new Vector3(0f, 0f, -1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public void Normalize() => this = normalized;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => n.sqrMagnitude < 1e-15f ? v : v - n * (Dot(v, n) / n.sqrMagnitude);

    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        Vector3 d = target - current;
        float m = d.magnitude;
        return m <= maxDistanceDelta || m < 1e-12f ? target : current + d / m * maxDistanceDelta;
    }

    public static float Angle(Vector3 from, Vector3 to)
    {
        float d = (float)Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
        return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Here deltaTime and maxSpeed must always be passed, unlike Unity, whose shorter overloads
    /// default to Time.deltaTime and an unlimited maximum speed.
    /// </summary>
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        smoothTime = Math.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime;
        float x = omega * deltaTime;
        float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
        Vector3 change = ClampMagnitude(current - target, maxSpeed * smoothTime);
        Vector3 originalTo = target;
        target = current - change;
        Vector3 temp = (currentVelocity + omega * change) * deltaTime;
        currentVelocity = (currentVelocity - omega * temp) * exp;
        Vector3 output = target + (change + temp) * exp;
        if (Dot(originalTo - current, output - originalTo) > 0f)
        {
            output = originalTo;
            currentVelocity = zero;
        }
        return output;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public override bool Equals(object other) => other is Vector3 v && this == v;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

/// <summary>
/// This stub has no ToString override, so a Quaternion prints its type name, unlike Unity's, which
/// prints (x, y, z, w).
/// </summary>
public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // Inverse of Euler: 0..360 each.
    public Vector3 eulerAngles
    {
        get
        {
            Quaternion q = Normalize(this);
            double m00 = 1.0 - 2.0 * (q.y * q.y + q.z * q.z), m01 = 2.0 * (q.x * q.y - q.w * q.z);
            double m02 = 2.0 * (q.x * q.z + q.w * q.y), m10 = 2.0 * (q.x * q.y + q.w * q.z);
            double m11 = 1.0 - 2.0 * (q.x * q.x + q.z * q.z), m12 = 2.0 * (q.y * q.z - q.w * q.x);
            double m22 = 1.0 - 2.0 * (q.x * q.x + q.y * q.y);
            double sx = Math.Max(-1.0, Math.Min(1.0, -m12));
            if (Math.Abs(sx) > 0.999999)
            {
                return new Vector3(Wrap360(Math.Asin(sx)), Wrap360(Math.Atan2(sx * m01, m00)), 0f);
            }
            return new Vector3(Wrap360(Math.Asin(sx)), Wrap360(Math.Atan2(m02, m22)), Wrap360(Math.Atan2(m10, m11)));
        }
    }

    private static float Wrap360(double radians)
    {
        double d = radians * (180.0 / Math.PI) % 360.0;
        float f = (float)(d < 0.0 ? d + 360.0 : d);
        return f >= 360f ? 0f : f;
    }

    public static Quaternion Normalize(Quaternion q)
    {
        float m = (float)Math.Sqrt(Dot(q, q));
        return m < 1e-20f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized;
        double half = angle * Mathf.Deg2Rad * 0.5;
        float s = (float)Math.Sin(half);
        return n.sqrMagnitude < 1e-10f ? identity : new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
    }

    // Z first, then X, then Y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public static Quaternion Inverse(Quaternion q)
    {
        float n = Dot(q, q);
        return n < 1e-20f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
        return d > 1f - 1e-6f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 f = from.normalized;
        Vector3 t = to.normalized;
        float d = Vector3.Dot(f, t);
        if (d < -0.999999f)
        {
            Vector3 axis = Vector3.Cross(Vector3.right, f);
            return AngleAxis(180f, axis.sqrMagnitude < 1e-6f ? Vector3.Cross(Vector3.up, f) : axis);
        }
        Vector3 c = Vector3.Cross(f, t);
        return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        t = Mathf.Clamp01(t);
        float d = Dot(a, b);
        if (d < 0f)
        {
            b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            d = -d;
        }
        float wa = 1f - t;
        float wb = t;
        if (d < 0.9995f)
        {
            double theta = Math.Acos(d);
            wa = (float)(Math.Sin((1.0 - t) * theta) / Math.Sin(theta));
            wb = (float)(Math.Sin(t * theta) / Math.Sin(theta));
        }
        return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        return angle == 0f ? to : Slerp(from, to, maxDegreesDelta / angle);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    public override bool Equals(object other) => other is Quaternion q && this == q;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
}

public struct Matrix4x4
{
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    // Column-major, as the field order.
    private float[] ToArray() => new[] { m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33 };

    private static Matrix4x4 FromArray(float[] a) => new Matrix4x4
    {
        m00 = a[0], m10 = a[1], m20 = a[2], m30 = a[3], m01 = a[4], m11 = a[5], m21 = a[6], m31 = a[7],
        m02 = a[8], m12 = a[9], m22 = a[10], m32 = a[11], m03 = a[12], m13 = a[13], m23 = a[14], m33 = a[15],
    };

    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        Vector3 c0 = q * new Vector3(s.x, 0f, 0f);
        Vector3 c1 = q * new Vector3(0f, s.y, 0f);
        Vector3 c2 = q * new Vector3(0f, 0f, s.z);
        return FromArray(new[] { c0.x, c0.y, c0.z, 0f, c1.x, c1.y, c1.z, 0f, c2.x, c2.y, c2.z, 0f, pos.x, pos.y, pos.z, 1f });
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);

    public Vector3 MultiplyVector(Vector3 v) => new Vector3(
        m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

    public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
    {
        float[] a = lhs.ToArray();
        float[] b = rhs.ToArray();
        float[] m = new float[16];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                m[c * 4 + r] = a[r] * b[c * 4] + a[4 + r] * b[c * 4 + 1] + a[8 + r] * b[c * 4 + 2] + a[12 + r] * b[c * 4 + 3];
            }
        }
        return FromArray(m);
    }
}

/// <summary>
/// This stub has no ToString override, so Bounds prints its type name, unlike Unity's, which prints
/// its center and extents.
/// </summary>
public struct Bounds
{
    private Vector3 m_Center;
    private Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_Center = center;
        m_Extents = size * 0.5f;
    }

    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 size => m_Extents * 2f;
    public Vector3 min => m_Center - m_Extents;
    public Vector3 max => m_Center + m_Extents;

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    public void Expand(float amount) => m_Extents += Vector3.one * (amount * 0.5f);

    public bool Intersects(Bounds b) =>
        min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
}

/// <summary>
/// This stub has no ToString override, so a Color prints its type name, unlike Unity's, which
/// prints RGBA(r, g, b, a).
/// </summary>
public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f);
    public static Color red => new Color(1f, 0f, 0f);
    public static Color yellow => new Color(1f, 0.921568632f, 0.0156862754f);
}

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Infinity = float.PositiveInfinity;
    public const float Deg2Rad = PI * 2f / 360f;
    public const float Rad2Deg = 1f / Deg2Rad;
    public static readonly float Epsilon = float.Epsilon;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Atan(float f) => (float)Math.Atan(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Exp(float power) => (float)Math.Exp(power);
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int value) => Math.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Floor(float f) => (float)Math.Floor(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
    public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);

    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        return d > 180f ? d - 360f : d;
    }

    public static float MoveTowards(float current, float target, float maxDelta) =>
        Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

    // Smooth gradient noise in 0..1 (not Unity's exact values).
    public static float PerlinNoise(float x, float y)
    {
        int xi = FloorToInt(x);
        int yi = FloorToInt(y);
        float xf = x - xi;
        float yf = y - yi;
        float u = xf * xf * xf * (xf * (xf * 6f - 15f) + 10f);
        float v = yf * yf * yf * (yf * (yf * 6f - 15f) + 10f);
        float a = Lerp(Grad(xi, yi, xf, yf), Grad(xi + 1, yi, xf - 1f, yf), u);
        float b = Lerp(Grad(xi, yi + 1, xf, yf - 1f), Grad(xi + 1, yi + 1, xf - 1f, yf - 1f), u);
        return Clamp01((Lerp(a, b, v) * 1.4142f + 1f) * 0.5f);
    }

    private static float Grad(int ix, int iy, float dx, float dy)
    {
        uint h = (uint)(ix * 374761393 + iy * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        double angle = (h ^ (h >> 16)) / 4294967296.0 * Math.PI * 2.0;
        return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
    }
}

public static class Random
{
    private static uint s_x, s_y, s_z, s_w;

    static Random() => InitState(Environment.TickCount);

    public static void InitState(int seed)
    {
        s_x = (uint)seed;
        s_y = s_x * 1812433253u + 1u;
        s_z = s_y * 1812433253u + 1u;
        s_w = s_z * 1812433253u + 1u;
    }

    private static uint Next()
    {
        uint t = s_x ^ (s_x << 11);
        s_x = s_y;
        s_y = s_z;
        s_z = s_w;
        s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
        return s_w;
    }

    // 0..1, both ends included, as Unity's.
    public static float value => (Next() & 0x7FFFFFu) / 8388607f;

    public static float Range(float min, float max) => min + (max - min) * value;

    // Max exclusive, as Unity's int Range.
    public static int Range(int min, int max) =>
        min == max ? min : (max > min ? min + (int)(Next() % (uint)(max - min)) : min - (int)(Next() % (uint)(min - max)));
}
