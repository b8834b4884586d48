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
        public static Vector3 WorldNorth => new Vector3(0f, 1f, 0f);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public void Normalize()
        {
            float l = Length();
            if (l == 0f) return;
            X /= l; Y /= l; Z /= l;
        }

        public Vector3 Normalized { get { Vector3 v = this; v.Normalize(); return v; } }

        public float DistanceTo(Vector3 p) => (this - p).Length();
        public float DistanceToSquared(Vector3 p) => (this - p).LengthSquared();
        public float DistanceTo2D(Vector3 p) => new Vector2(X - p.X, Y - p.Y).Length();
        public float DistanceToSquared2D(Vector3 p) => (X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).Length();
        public static float DistanceSquared(Vector3 a, Vector3 b) => (a - b).LengthSquared();
        public static float Distance2D(Vector3 a, Vector3 b) => a.DistanceTo2D(b);
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b)
            => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public static Vector3 Normalize(Vector3 v) => v.Normalized;

        /// <summary>Heading in degrees of this direction, 0 = north, counter-clockwise.</summary>
        public float ToHeading()
        {
            float h = (float)(System.Math.Atan2(-X, Y) * 180.0 / System.Math.PI);
            return h < 0f ? h + 360f : h;
        }

        public Vector3 Around(float distance)
        {
            double a = World.Rng.NextDouble() * System.Math.PI * 2.0;
            return this + new Vector3((float)System.Math.Cos(a) * distance, (float)System.Math.Sin(a) * distance, 0f);
        }

        public static Vector3 RandomXY()
        {
            double a = World.Rng.NextDouble() * System.Math.PI * 2.0;
            return new Vector3((float)System.Math.Cos(a), (float)System.Math.Sin(a), 0f);
        }

        public float this[int i]
        {
            get => i == 0 ? X : i == 1 ? Y : Z;
            set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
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
        public float LengthSquared() => X * X + Y * Y;

        public void Normalize()
        {
            float l = Length();
            if (l == 0f) return;
            X /= l; Y /= l;
        }

        public Vector2 Normalized { get { Vector2 v = this; v.Normalize(); return v; } }

        public float DistanceTo(Vector2 p) => (this - p).Length();
        public static float Distance(Vector2 a, Vector2 b) => (a - b).Length();
        public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
        public static Vector2 Normalize(Vector2 v) => v.Normalized;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * t;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator *(float s, Vector2 a) => a * s;
        public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "X:{0:0.##} Y:{1:0.##}", X, Y);
    }
}
