// Stand-in for the Unity value types and views the mapping module adds to Math.cs: Rect, Color32,
// Screen, Camera (a perspective projection) and Renderer; each computes for real.
using System;

namespace UnityEngine
{
    public partial struct Vector2
    {
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public partial struct Vector3
    {
        public Vector3(float x, float y) : this(x, y, 0f) { }

        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException();
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else throw new IndexOutOfRangeException();
            }
        }

        public void Normalize() => this = normalized;

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float square = Dot(planeNormal, planeNormal);
            return square < 1e-10f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / square);
        }
    }

    public partial struct Color
    {
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public partial struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static partial class Mathf
    {
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float MoveTowards(float current, float target, float maxDelta)
            => Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        // Classic gradient noise on the integer lattice, mapped to 0..1.
        public static float PerlinNoise(float x, float y)
        {
            // This lattice hash gives other values than Unity's PerlinNoise at the same
            // coordinates.
            int xi = FloorToInt(x), yi = FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
            float Grad(int ix, int iy, float dx, float dy)
            {
                int h = unchecked(ix * 374761393 + iy * 668265263);
                h = unchecked((h ^ (h >> 13)) * 1274126177) & 3;
                return (h & 1) == 0 ? ((h & 2) == 0 ? dx : -dx) + dy : ((h & 2) == 0 ? dy : -dy) + dx;
            }
            float u = Fade(xf), v = Fade(yf);
            float bottom = Lerp(Grad(xi, yi, xf, yf), Grad(xi + 1, yi, xf - 1f, yf), u);
            float top = Lerp(Grad(xi, yi + 1, xf, yf - 1f), Grad(xi + 1, yi + 1, xf - 1f, yf - 1f), u);
            return Clamp01(0.5f + 0.5f * Lerp(bottom, top, v));
        }
    }

    public partial struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 min => new Vector2(xMin, yMin);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless a caller sets them; Unity's Screen.width and height are
        /// read-only and give the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // A perspective camera looking along its transform's forward axis.
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Gives whatever camera FindObjectOfType returns, ignoring tags; Unity's Camera.main is
        /// the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = local.z * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float aspect = Screen.width / (float)Screen.height;
            return new Vector3(0.5f + local.x / (2f * half * aspect), 0.5f + local.y / (2f * half), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            // Scales by the whole screen; Unity scales by the camera's pixel rectangle, which
            // differs for a camera drawing on part of the screen.
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
    }
}
