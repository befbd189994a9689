// Stand-in for Unity's rendering objects used by the navigation guide and the icon pack:
// ParticleSystem (its modules are classes here, so a copied module still writes to its system),
// curves and gradients, Light, Material, Shader, Texture2D (a PNG gives its size) and Sprite.
// Each holds the values set on it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemEmitterVelocityMode { Transform, Rigidbody, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; }
        public float value { get; }
    }

    public partial class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys { get; }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        /// <summary>
        /// Both arrays stay null until SetKeys, whereas a new Unity Gradient starts with white,
        /// fully opaque keys at times 0 and 1; the arrays given are kept as they are, without
        /// Unity's limit of eight keys.
        /// </summary>
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }

    public partial class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }

            public float constantMin { get; }
            public float constantMax { get; }
            public AnimationCurve curve { get; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; colorMin = colorMax = Color.white; }
            public MinMaxGradient(Color min, Color max) { gradient = null; colorMin = min; colorMax = max; }

            public Gradient gradient { get; }
            public Color colorMin { get; }
            public Color colorMax { get; }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public float duration { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get; set; }
            public Vector3 emitterVelocity { get; set; }
            public MinMaxGradient startColor { get; set; }
        }

        public sealed class EmissionModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve rateOverTime { get; set; }
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
            public float randomDirectionAmount { get; set; }
        }

        public sealed class InheritVelocityModule
        {
            public bool enabled { get; set; }
            public ParticleSystemInheritVelocityMode mode { get; set; }
            public float curveMultiplier { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strengthX { get; set; }
            public MinMaxCurve strengthY { get; set; }
            public MinMaxCurve strengthZ { get; set; }
            public float frequency { get; set; }
            public MinMaxCurve scrollSpeed { get; set; }
            public int octaveCount { get; set; }
            public bool damping { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; }
            public MinMaxCurve sizeAmount { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public InheritVelocityModule inheritVelocity { get; } = new InheritVelocityModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        public bool isPlaying { get; private set; }

        // A particle system always comes with its renderer.
        private void Awake()
        {
            if (!GetComponent<ParticleSystemRenderer>())
                gameObject.AddComponent<ParticleSystemRenderer>();
        }

        /// <summary>
        /// Only the flag changes: no particles are simulated, withChildren is ignored so child
        /// systems do not start as in Unity, and main.playOnAwake never starts the system by
        /// itself.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;

        /// <summary>
        /// Both arguments are ignored; there are no particles to clear or let fade out.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public partial class Shader : Object
    {
        // The shaders the game has loaded, with the properties each declares.
        public static readonly List<Shader> Loaded = new List<Shader>();

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<string>(properties);
        }

        internal HashSet<string> Properties { get; }

        /// <summary>
        /// Settable here and true unless set, while Unity computes it from the graphics hardware
        /// and offers no setter.
        /// </summary>
        public bool isSupported { get; set; } = true;

        /// <summary>
        /// Only shaders added to Loaded can be found; constructing a shader does not add it to the
        /// list.
        /// </summary>
        public static Shader Find(string name) => Loaded.Find(x => x && x.name == name);
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Starts at 0 and returns only what was set, whereas Unity's getter gives the shader's
        /// queue until one is set.
        /// </summary>
        public int renderQueue { get; set; }

        public Texture mainTexture
        {
            get => _values.TryGetValue("_MainTex", out var value) ? (Texture)value : null;
            set => _values["_MainTex"] = value;
        }

        public bool HasProperty(string name) => shader && shader.Properties.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
        public int GetInt(string name) => _values.TryGetValue(name, out var value) ? System.Convert.ToInt32(value) : 0;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public partial class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; }
        public Color32[] pixels { get; private set; }

        /// <summary>
        /// The array is kept as given with no size check, while Unity rejects an array shorter than
        /// width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = colors;

        // Uploads the pixels to the graphics card, which the stand-in has not.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Takes the size of a PNG image from its header; the stand-in keeps no pixels of it.
        internal bool Load(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is recognized: a JPEG, which Unity's LoadImage also decodes, returns
            // false here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is stored as given and the rect is not checked against the texture; Unity
        /// reports Sprite.pivot in pixels and fails when the rect lies outside the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendOp { Add }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
