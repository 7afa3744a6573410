// Stand-in for OpenTK 4's OpenTK.Mathematics, which the package registry here does not serve.
// Only the members this project calls; the arithmetic is handed on to System.Numerics.
using System;
using Num = System.Numerics;

namespace OpenTK.Mathematics
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static readonly Vector2 Zero = new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float value) : this(value, value, value) { }
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static readonly Vector3 Zero = new Vector3(0f);
        public static readonly Vector3 One = new Vector3(1f);
        public static readonly Vector3 UnitX = new Vector3(1f, 0f, 0f);
        public static readonly Vector3 UnitY = new Vector3(0f, 1f, 0f);

        public float Length => ToNumerics().Length();

        public static Vector3 Normalize(Vector3 v) => From(Num.Vector3.Normalize(v.ToNumerics()));
        public static Vector3 Cross(Vector3 a, Vector3 b) => From(Num.Vector3.Cross(a.ToNumerics(), b.ToNumerics()));
        public static Vector3 ComponentMin(Vector3 a, Vector3 b) => From(Num.Vector3.Min(a.ToNumerics(), b.ToNumerics()));
        public static Vector3 ComponentMax(Vector3 a, Vector3 b) => From(Num.Vector3.Max(a.ToNumerics(), b.ToNumerics()));

        public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.ToNumerics() + b.ToNumerics());
        public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.ToNumerics() - b.ToNumerics());
        public static Vector3 operator *(Vector3 v, float s) => From(v.ToNumerics() * s);

        internal Num.Vector3 ToNumerics() => new Num.Vector3(X, Y, Z);
        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Color4
    {
        public float R, G, B, A;

        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }

        public static Color4 White => new Color4(1f, 1f, 1f, 1f);

        public static explicit operator Vector4(Color4 c) => new Vector4(c.R, c.G, c.B, c.A);
    }

    public struct Quaternion
    {
        internal Num.Quaternion Value;

        public static Quaternion Identity => new Quaternion { Value = Num.Quaternion.Identity };

        /// <summary>
        /// OpenTK returns Identity for a zero axis and normalizes any other axis; System.Numerics
        /// uses the axis as given, so a non-unit axis gives a non-unit quaternion, and a zero axis
        /// gives (0, 0, 0, cos(angle/2)).
        /// </summary>
        public static Quaternion FromAxisAngle(Vector3 axis, float angle) =>
            new Quaternion { Value = Num.Quaternion.CreateFromAxisAngle(axis.ToNumerics(), angle) };
    }

    /// <summary>
    /// Row-vector convention (v * M) as in OpenTK; the memory order is row by row.
    /// </summary>
    public struct Matrix4
    {
        internal Num.Matrix4x4 Value;

        public static Matrix4 Identity => new Matrix4 { Value = Num.Matrix4x4.Identity };

        public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up) =>
            new Matrix4 { Value = Num.Matrix4x4.CreateLookAt(eye.ToNumerics(), target.ToNumerics(), up.ToNumerics()) };

        public static Matrix4 CreateTranslation(Vector3 v) => new Matrix4 { Value = Num.Matrix4x4.CreateTranslation(v.ToNumerics()) };
        public static Matrix4 CreateScale(Vector3 v) => new Matrix4 { Value = Num.Matrix4x4.CreateScale(v.ToNumerics()) };
        public static Matrix4 CreateFromQuaternion(Quaternion q) => new Matrix4 { Value = Num.Matrix4x4.CreateFromQuaternion(q.Value) };

        /// <summary>
        /// OpenGL's clip space, with depth from -1 at depthNear to 1 at depthFar (System.Numerics
        /// maps depth to 0..1, so this one is built here).
        /// </summary>
        public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar)
        {
            // OpenTK throws ArgumentOutOfRangeException unless fovy lies in (0, π), aspect and
            // both depths are positive and depthNear is below depthFar; nothing is checked here,
            // so aspect 0 gives an infinite first entry.
            float f = 1f / MathF.Tan(fovy / 2f);
            float range = depthNear - depthFar;
            return new Matrix4
            {
                Value = new Num.Matrix4x4(
                    f / aspect, 0f, 0f, 0f,
                    0f, f, 0f, 0f,
                    0f, 0f, (depthFar + depthNear) / range, -1f,
                    0f, 0f, 2f * depthFar * depthNear / range, 0f)
            };
        }
    }

    public static class MathHelper
    {
        public static float DegreesToRadians(float degrees) => degrees * MathF.PI / 180f;
        public static float RadiansToDegrees(float radians) => radians * 180f / MathF.PI;
    }
}
