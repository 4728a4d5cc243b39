// Stand-in for the engine (UnityEngine, UnityEngine.Rendering, UnityEngine.UI, TMPro), written for this project:
// rendering, audio and UI types as plain data holders. Nothing is drawn or played.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LineTextureMode { Stretch, Tile }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new();
        public bool isSupported { get; private set; }
        // Only the built-in "Standard" shader exists here.
        public static Shader Find(string name) => name == "Standard" ? new Shader { name = name, isSupported = true } : null;
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new();
        private readonly HashSet<string> keywords = new();
        private readonly Dictionary<string, string> tags = new();
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; color = Color.white; }
        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(int id) => properties.ContainsKey(id);
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public Color GetColor(int id) => properties.TryGetValue(id, out object v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    [Serializable]
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : Color.clear;
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles
        {
            get => indices;
            set
            {
                // Out-of-range indices throw ArgumentException in this stub, where Unity logs an
                // error and leaves the triangles unset.
                foreach (int i in value)
                    if (i < 0 || i >= vertices.Length) throw new ArgumentException("Mesh index out of range.");
                if (vertices.Length > 65535 && indexFormat != Rendering.IndexFormat.UInt32)
                    throw new ArgumentException("Mesh needs 32-bit indices.");
                indices = value;
            }
        }
        private int[] indices = Array.Empty<int>();
        /// <summary>Bounds matter only to a renderer, which this stand-in has none of.</summary>
        public void RecalculateBounds() { }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// All arguments are dropped, so this stub keeps no width, height or format; a Unity
        /// Texture2D keeps them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { }

        // Accepts bytes that start as a PNG (signature, then the IHDR chunk); pixels are not decoded.
        public bool LoadImage(byte[] data, bool markNonReadable) =>
            data != null && data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(PngSignature)
            && System.Text.Encoding.ASCII.GetString(data, 12, 4) == "IHDR";
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new(block.colors);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.colors = new(properties.colors);
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = Array.Empty<Vector3>();
        private Gradient gradient = new();
        public bool useWorldSpace { get; set; } = true;
        public LineTextureMode textureMode { get; set; }
        public AnimationCurve widthCurve { get; set; } = new(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient
        {
            get { Gradient copy = new(); copy.SetKeys(gradient.colorKeys, gradient.alphaKeys); return copy; }
            set => gradient.SetKeys(value.colorKeys, value.alphaKeys);
        }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new(Color.white);
        public bool isPlaying { get; private set; }
        public MainModule main => new(this);
        public void Play() => isPlaying = true;

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public Color color => colorMax;
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples.Length / channels / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true however short the clip is; in Unity it turns false once a
        /// non-looping clip has finished.
        /// </summary>
        public void Play() => isPlaying = clip;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class RawImage : Graphic { }
    public class LayoutGroup : MonoBehaviour { }
    public class HorizontalLayoutGroup : LayoutGroup { public bool childScaleWidth { get; set; } = true; }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Right }
    public sealed class TMP_FontAsset : Object { }

    [System.Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public VertexGradient colorGradient { get; set; }
        public bool enableVertexGradient { get; set; }
    }
}
