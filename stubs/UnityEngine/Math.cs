// Stand-in for Unity's math types: vectors, quaternions (degrees, Euler in Z-X-Y order), colours, Mathf and Random.
using System;
using System.Globalization;

namespace UnityEngine {
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 right => new Vector2(1, 0);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector2Int {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y) : this(x, y, 0) { }
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4 {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion {
        public float x, y, z, w;
        internal Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        internal static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis) {
            var n = axis.normalized;
            float half = angle * Mathf.Deg2Rad / 2, s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>Unity's order: z first, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward) {
            float flat = (float)Math.Sqrt(forward.x * forward.x + forward.z * forward.z);
            return Euler((float)Math.Atan2(-forward.y, flat) * Mathf.Rad2Deg, (float)Math.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0);
        }

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        internal static float Angle(Quaternion a, Quaternion b) =>
            (float)Math.Acos(Math.Min(Math.Abs(Dot(a, b)), 1)) * 2 * Mathf.Rad2Deg;

        internal static Quaternion FromTo(Vector3 from, Vector3 to) {
            var axis = Vector3.Cross(from, to);
            float angle = (float)Math.Acos(Mathf.Clamp(Vector3.Dot(from.normalized, to.normalized), -1, 1)) * Mathf.Rad2Deg;
            if (axis.sqrMagnitude < 1e-10f) axis = Math.Abs(from.x) < .9f ? Vector3.Cross(from, Vector3.right) : Vector3.Cross(from, Vector3.up);
            return AngleAxis(angle, axis);
        }

        static Quaternion Slerp(Quaternion a, Quaternion b, float t) {
            float dot = Dot(a, b);
            if (dot < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            double theta = Math.Acos(Math.Min(dot, 1)), sin = Math.Sin(theta);
            float wa = sin < 1e-6 ? 1 - t : (float)(Math.Sin((1 - t) * theta) / sin);
            float wb = sin < 1e-6 ? t : (float)(Math.Sin(t * theta) / sin);
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) {
            float angle = Angle(from, to);
            return angle == 0 ? to : Slerp(from, to, Math.Min(1, maxDegreesDelta / angle));
        }

        public Vector3 eulerAngles {
            get {
                float m12 = 2 * (y * z - w * x), m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y);
                float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z), m20 = 2 * (x * z - w * y), m00 = 1 - 2 * (y * y + z * z);
                double ex = Math.Asin(Mathf.Clamp(-m12, -1, 1)), ey, ez;
                if (Math.Abs(m12) < .9999f) { ey = Math.Atan2(m02, m22); ez = Math.Atan2(m10, m11); }
                else { ey = Math.Atan2(-m20, m00); ez = 0; }
                static float Wrap(double radians) => (float)((radians * Mathf.Rad2Deg % 360 + 360) % 360);
                return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Bounds {
        internal Vector3 min, max;
        public Bounds(Vector3 center, Vector3 size) { min = center - size * .5f; max = center + size * .5f; }
        public Vector3 size => max - min;
        public void Encapsulate(Bounds bounds) { min = Vector3.Min(min, bounds.min); max = Vector3.Max(max, bounds.max); }
    }

    public struct Ray {
        internal Vector3 origin, direction;
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Plane {
        readonly Vector3 normal;
        readonly float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }

        public bool Raycast(Ray ray, out float enter) {
            float along = Vector3.Dot(ray.direction, normal);
            if (Math.Abs(along) < 1e-6f) { enter = 0; return false; }
            enter = (-Vector3.Dot(ray.origin, normal) - distance) / along;
            return enter > 0;
        }
    }

    public struct Rect {
        internal float x, y;
        public float width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
    }

    public struct Mathf {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180 / PI;
        internal const float Deg2Rad = PI / 180;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(params float[] values) { float least = values[0]; foreach (var v in values) least = Min(least, v); return least; }
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0 : Clamp01((value - a) / (b - a));

        public static float LerpAngle(float a, float b, float t) {
            float turn = ((b - a) % 360 + 360) % 360;
            if (turn > 180) turn -= 360;
            return a + turn * Clamp01(t);
        }

        public static float SmoothStep(float from, float to, float t) {
            t = Clamp01(t);
            t = -2 * t * t * t + 3 * t * t;
            return to * t + from * (1 - t);
        }
    }

    public static class Random {
        static readonly System.Random source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? source.Next(minInclusive, maxExclusive) : minInclusive;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)source.NextDouble() * (maxInclusive - minInclusive);

        public static Vector3 insideUnitSphere {
            get {
                while (true) {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1) return v;
                }
            }
        }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t) {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32 {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    }

    public class ColorUtility {
        static readonly string[] names = { "red", "f00", "cyan", "0ff", "blue", "00f", "yellow", "ff0", "white", "fff", "black", "000",
            "grey", "808080", "gray", "808080", "green", "008000", "lime", "0f0", "magenta", "f0f", "orange", "ffa500" };

        /// <summary>Takes #RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name; a failed parse gives clear.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color) {
            color = Color.clear;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex = null;
            if (htmlString[0] == '#') hex = htmlString.Substring(1);
            else for (int i = 0; i < names.Length; i += 2) if (names[i] == htmlString.ToLowerInvariant()) hex = names[i + 1];
            if (hex == null || !(hex.Length is 3 or 4 or 6 or 8)) return false;
            if (hex.Length < 5) hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            if (hex.Length == 6) hex += "ff";
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            color = new Color((value >> 24) / 255f, (value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
            return true;
        }
    }
}
