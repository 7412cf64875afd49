// Stand-in for the game (Assembly-CSharp): double-precision universe vectors, rotations and ray casts, written from how src/ calls them.
using System;
using UnityEngine;

// A universe position or velocity in double precision; converts freely to and from Vector3.
public struct VectorLF3 : IEquatable<VectorLF3>
{
    public double x, y, z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static VectorLF3 zero => new VectorLF3(0, 0, 0);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public VectorLF3 normalized
    {
        get { double m = magnitude; return m > 1e-12 ? new VectorLF3(x / m, y / m, z / m) : zero; }
    }

    public static double Dot(VectorLF3 a, VectorLF3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static implicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static implicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator +(VectorLF3 a, Vector3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static VectorLF3 operator *(VectorLF3 a, float d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static VectorLF3 operator /(VectorLF3 a, double d) => new VectorLF3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(VectorLF3 a, VectorLF3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(VectorLF3 a, VectorLF3 b) => !(a == b);

    public bool Equals(VectorLF3 o) => this == o;
    public override bool Equals(object o) => o is VectorLF3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => "[" + x.ToString("0.000") + ", " + y.ToString("0.000") + ", " + z.ToString("0.000") + "]";
}

public static class Maths
{
    // v rotated by q, in double precision.
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        VectorLF3 u = new VectorLF3(q.x, q.y, q.z);
        VectorLF3 t = VectorLF3.Cross(u, v) * 2.0;
        return v + t * (double)q.w + VectorLF3.Cross(u, t);
    }

    // v rotated by the inverse of q.
    public static VectorLF3 QInvRotateLF(Quaternion q, VectorLF3 v)
    {
        return QRotateLF(new Quaternion(-q.x, -q.y, -q.z, q.w), v);
    }

    // The rotation of a body standing at pos on a sphere (up = away from the centre, forward = north), turned by angle degrees.
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 up = pos.normalized;
        Vector3 forward = Vector3.ProjectOnPlane(Vector3.up, up);
        if (forward.sqrMagnitude < 1e-6f) forward = Vector3.ProjectOnPlane(Vector3.forward, up);
        return Quaternion.LookRotation(forward.normalized, up) * Quaternion.AngleAxis(angle, Vector3.up);
    }
}

// A ray hit in double precision.
public struct RCHCPULF
{
}

public static class Phys
{
    // Ray (origin, unit dir, length) against a sphere; a ray starting inside hits at its origin.
    public static bool RayCastSphereLF(ref VectorLF3 origin, ref VectorLF3 dir, double length, ref VectorLF3 center, float radius, ref RCHCPULF hit)
    {
        VectorLF3 m = origin - center;
        double b = VectorLF3.Dot(m, dir);
        double c = m.sqrMagnitude - (double)radius * radius;
        if (c > 0 && b > 0) return false;
        double disc = b * b - c;
        if (disc < 0) return false;
        double t = Math.Max(0, -b - Math.Sqrt(disc));
        if (t > length) return false;
        return true;
    }
}
