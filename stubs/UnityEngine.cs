// Stand-in for the game engine's UnityEngine namespace: not the engine. Vector math is real;
// drawing, input and GUI calls do nothing, since nothing is rendered here.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public void Normalize() => this = normalized;
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1E-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta;
        }
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            // Each axis is damped on its own, so maxSpeed caps every axis separately, while Unity
            // caps the length of the whole change and checks overshoot on the vector.
            float vx = velocity.x, vy = velocity.y, vz = velocity.z;
            var r = new Vector3(
                Mathf.SmoothDamp(current.x, target.x, ref vx, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.y, target.y, ref vy, smoothTime, maxSpeed, deltaTime),
                Mathf.SmoothDamp(current.z, target.z, ref vz, smoothTime, maxSpeed, deltaTime));
            velocity = new Vector3(vx, vy, vz);
            return r;
        }
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 velocity, float smoothTime)
            => SmoothDamp(current, target, ref velocity, smoothTime, float.PositiveInfinity, Time.deltaTime);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1E-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    /// <summary>Only rotations about the vertical axis are used by the mod; kept as an angle in degrees.</summary>
    public struct Quaternion
    {
        public float yAngle;
        public static Quaternion identity => default;
        /// <summary>
        /// Keeps only y, so any x or z turn is dropped, while Unity's Euler rotates about all three
        /// axes.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { yAngle = y };
        /// <summary>
        /// Any axis turns about the vertical, and only the sign of axis.y is used, where Unity
        /// turns about the axis given.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis) => new Quaternion { yAngle = axis.y < 0f ? -angle : angle };
        public Vector3 eulerAngles => new Vector3(0f, Mathf.Repeat(yAngle, 360f), 0f);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float rad = q.yAngle * Mathf.Deg2Rad;
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            return new Vector3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { yAngle = a.yAngle + b.yAngle };
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// identity is all zeros here and TRS ignores its arguments, so these matrices carry no
        /// position, rotation or scale, while Unity's identity has ones on its diagonal.
        /// </summary>
        public static Matrix4x4 identity => default;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public const float PI = (float)Math.PI;
        public const float Epsilon = float.Epsilon;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float d = DeltaAngle(current, target);
            if (-maxDelta < d && d < maxDelta) return target;
            return MoveTowards(current, current + d, maxDelta);
        }
        /// <summary>Critically damped spring toward the target, as game code expects of it.</summary>
        public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Math.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float origTarget = target;
            float maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange);
            target = current - change;
            float temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (origTarget - current > 0f == output > origTarget)
            {
                output = origTarget;
                velocity = (output - origTarget) / deltaTime;
            }
            return output;
        }
        public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime)
            => SmoothDamp(current, target, ref velocity, smoothTime, float.PositiveInfinity, Time.deltaTime);
        public static float SmoothDampAngle(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime)
            => SmoothDamp(current, current + DeltaAngle(current, target), ref velocity, smoothTime, maxSpeed, deltaTime);
        public static float SmoothDampAngle(float current, float target, ref float velocity, float smoothTime)
            => SmoothDampAngle(current, target, ref velocity, smoothTime, float.PositiveInfinity, Time.deltaTime);
    }

    public static class Time
    {
        /// <summary>The host stand-in advances one frame per tick at 60 frames a second.</summary>
        public static float deltaTime = 1f / 60f;
        /// <summary>
        /// frameCount and realtimeSinceStartup are plain fields that stay at zero unless set, while
        /// Unity advances them itself and lets nothing set them.
        /// </summary>
        public static int frameCount;
        public static float realtimeSinceStartup;
    }

    public class Object
    {
        public string name;
        /// <summary>
        /// True for any instance that is not null, even one that Unity treats as destroyed and so
        /// as false.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;
    }

    public class Shader : Object
    {
        public Shader() { }
        /// <summary>
        /// Uses the string's hash code, unlike Unity, which gives each property name its own id.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Texture : Object { public int width = 64, height = 64; }
    public class Texture2D : Texture { public Texture2D(int w, int h) { width = w; height = h; } }
    public class Mesh : Object { }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public int renderQueue;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; }
        /// <summary>
        /// Both SetColor overloads ignore the property and set the one color field, and GetColor
        /// returns it for any id, while Unity keeps a value per property.
        /// </summary>
        public void SetColor(int id, Color c) => color = c;
        public void SetColor(string name, Color c) => color = c;
        public void SetTexture(string name, Texture t) => mainTexture = t;
        public Color GetColor(int id) => color;
        /// <summary>
        /// True for any id, unlike Unity, which answers per shader property.
        /// </summary>
        public bool HasProperty(int id) => true;
        /// <summary>
        /// Uses the object hash, which two materials may share, while Unity's instance IDs are
        /// unique.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public class MaterialPropertyBlock
    {
        public void SetColor(int id, Color c) { }
        public void Clear() { }
    }

    public static class Graphics
    {
        /// <summary>Where each mesh was drawn and with what; the stand-in draws nothing on a screen.</summary>
        public static readonly System.Collections.Generic.List<(Vector3 position, Material material)> meshesDrawn = new System.Collections.Generic.List<(Vector3, Material)>();
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) => meshesDrawn.Add((position, material));
        /// <summary>
        /// Only the five-argument overload above records into meshesDrawn, and this overload and
        /// the two below drop the call.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submesh, MaterialPropertyBlock props) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submesh, MaterialPropertyBlock props) { }
    }

    public class Camera : Object
    {
        /// <summary>Plain top-down projection: one cell is 50 pixels, x to the right, z up the screen.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => new Vector3(position.x * 50f, position.z * 50f, position.y);
    }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }
    public enum TextAnchor { UpperLeft, MiddleCenter, MiddleLeft }

    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Layout;
        public int button;
        public void Use() => type = EventType.Used;
    }

    public static class Input
    {
        /// <summary>The buttons held down, set by whoever drives the stand-in's input.</summary>
        public static readonly bool[] mouseButtonsHeld = new bool[3];
        public static bool GetMouseButton(int button) => mouseButtonsHeld[button];
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed fields here, where Unity reports the real window size and does not let it be set.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public class GUIStyleState { public Color textColor = Color.white; }
    public class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize = 12;
        public bool richText;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { normal.textColor = other.normal.textColor; alignment = other.alignment; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap; }
        /// <summary>
        /// Estimates rather than measures: each character is 0.6 of fontSize wide and the height is
        /// 1.5 fontSize, so "abc" at 12 gives 21.6 by 18, while Unity measures with the font.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content.text?.Length ?? 0) * fontSize * 0.6f, fontSize * 1.5f);
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        /// <summary>The text of every label drawn, in order; the stand-in draws nothing on a screen.</summary>
        public static readonly System.Collections.Generic.List<string> labelsDrawn = new System.Collections.Generic.List<string>();
        public static void Label(Rect rect, string text) => labelsDrawn.Add(text);
        public static void Label(Rect rect, string text, GUIStyle style) => labelsDrawn.Add(text);
        public static void DrawTexture(Rect rect, Texture tex) { }
    }
}
