// Stand-in for UnityEngine's maths and clock (vectors, Quaternion, Mathf, Color, Rect, Bounds,
// Random, Time, Screen); the rotations hand on to System.Numerics. Not Unity's code.
using System;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        // Angulo em graus entre os dois vetores
        public static float Angle(Vector3 a, Vector3 b)
        {
            var den = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return den < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / den, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // Gira current para target, no maximo maxRadians; o tamanho anda no maximo maxMagnitudeDelta
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadians, float maxMagnitudeDelta)
        {
            float mc = current.magnitude, mt = target.magnitude;
            float m = mc + Mathf.Clamp(mt - mc, -maxMagnitudeDelta, maxMagnitudeDelta);
            if (Angle(current, target) * Mathf.Deg2Rad <= maxRadians) return target.normalized * m;
            return Quaternion.AngleAxis(maxRadians * Mathf.Rad2Deg, Eixo(current, target)) * current.normalized * m;
        }

        // Eixo de giro de a para b; para vetores opostos, qualquer perpendicular
        internal static Vector3 Eixo(Vector3 a, Vector3 b)
        {
            var e = Cross(a, b);
            if (e.sqrMagnitude < 1e-12f) e = Cross(a, right);
            if (e.sqrMagnitude < 1e-12f) e = Cross(a, up);
            return e;
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static N.Quaternion Num(Quaternion q) => new N.Quaternion(q.x, q.y, q.z, q.w);
        static Quaternion Uni(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

        /// <summary>
        /// Unlike Unity, whose product is left as it comes, the result here is normalized, so
        /// chained rotations never drift in length.
        /// </summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => Uni(N.Quaternion.Normalize(Num(a) * Num(b)));
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), Num(q));
            return new Vector3(r.X, r.Y, r.Z);
        }
        public static Quaternion Inverse(Quaternion q) => Uni(N.Quaternion.Inverse(Num(q)));
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var e = axis.normalized;
            return Uni(N.Quaternion.CreateFromAxisAngle(new N.Vector3(e.x, e.y, e.z), angle * Mathf.Deg2Rad));
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to) =>
            Vector3.Angle(from, to) < 1e-4f ? identity : AngleAxis(Vector3.Angle(from, to), Vector3.Eixo(from, to));
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0), Rad2Deg = (float)(180.0 / Math.PI);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static float SmoothStep(float a, float b, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return a + (b - a) * t; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        /// <summary>
        /// Exact per-channel comparison, while Unity's Color equality tolerates tiny differences,
        /// so two nearly equal colours can compare unequal here.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        /// <summary>
        /// Prints only red, green and blue with up to two decimals, whereas Unity prints all four
        /// channels as RGBA with three.
        /// </summary>
        public override string ToString() => $"({r:0.##}, {g:0.##}, {b:0.##})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same sequence, unlike Unity's generator, which
        /// is seeded anew each run.
        /// </summary>
        static readonly System.Random gerador = new System.Random(7);
        /// <summary>
        /// The max bound is never returned here, whereas Unity's float Range can return it.
        /// </summary>
        public static float Range(float min, float max) => min + (float)gerador.NextDouble() * (max - min);
    }

    // O relogio anda 1/60 s por quadro do Motor
    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Always 1/60 and equal to the unscaled step; Unity's deltaTime follows the real frame
        /// time scaled by timeScale, which this stub lacks.
        /// </summary>
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Avancar()
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = 1f / 60f;
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
        }

        internal static void Zerar() => time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size, while Unity reports the current window or screen resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
