// Stand-in for the game's double-precision vector math (Assembly-CSharp).
using System;
using UnityEngine;

public struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public VectorLF3 normalized { get { var m = magnitude; return m > 1e-12 ? this * (1d / m) : new VectorLF3(); } }
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static explicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public static class Maths
{
    /// <summary>Rotates v by q in double precision.</summary>
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        double tx = 2d * (q.y * v.z - q.z * v.y), ty = 2d * (q.z * v.x - q.x * v.z), tz = 2d * (q.x * v.y - q.y * v.x);
        return new VectorLF3(v.x + q.w * tx + (q.y * tz - q.z * ty), v.y + q.w * ty + (q.z * tx - q.x * tz), v.z + q.w * tz + (q.x * ty - q.y * tx));
    }
}
