// Stand-in of the script hook's GTA.Math types (not the real library): the vector maths that
// the mod calls, written from its calls.
using System;

namespace GTA.Math
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        public static Vector3 WorldUp => new Vector3(0f, 0f, 1f);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize()
        {
            float l = Length();
            if (l == 0f) return;
            X /= l; Y /= l; Z /= l;
        }

        public Vector3 Normalized { get { Vector3 v = this; v.Normalize(); return v; } }

        public float DistanceTo(Vector3 p) => (this - p).Length();
        public float DistanceTo2D(Vector3 p) => new Vector2(X - p.X, Y - p.Y).Length();

        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        /// <summary>Heading in degrees of this direction, 0 = north, counter-clockwise.</summary>
        public float ToHeading()
        {
            float h = (float)(System.Math.Atan2(-X, Y) * 180.0 / System.Math.PI);
            return h < 0f ? h + 360f : h;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "X:{0:0.##} Y:{1:0.##} Z:{2:0.##}", X, Y, Z);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 Zero => new Vector2(0f, 0f);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y);

        public void Normalize()
        {
            float l = Length();
            if (l == 0f) return;
            X /= l; Y /= l;
        }

        public Vector2 Normalized { get { Vector2 v = this; v.Normalize(); return v; } }

        public float DistanceTo(Vector2 p) => (this - p).Length();
        public static Vector2 Normalize(Vector2 v) => v.Normalized;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "X:{0:0.##} Y:{1:0.##}", X, Y);
    }
}
