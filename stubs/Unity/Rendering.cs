// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): rendering data that is kept and can be
// read back; nothing is drawn. AssetBundle reads no bundles.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        public static Shader Find(string shaderName)
        {
            // Any name yields a shader, created on first request and cached after that, unlike
            // Unity, which returns null for a shader it cannot find.
            if (!Shaders.TryGetValue(shaderName, out Shader s) || s == null) Shaders[shaderName] = s = new Shader { name = shaderName };
            return s;
        }
    }

    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        private T Get<T>(string key) => _values.TryGetValue(key, out object v) && v is T t ? t : default;

        public void SetColor(string key, Color value) => _values[key] = value;
        public Color GetColor(string key) => Get<Color>(key);
        public void SetFloat(string key, float value) => _values[key] = value;
        public float GetFloat(string key) => Get<float>(key);
        public void SetInt(string key, int value) => _values[key] = value;
        public int GetInt(string key) => Get<int>(key);
        public void SetTexture(string key, Texture value) => _values[key] = value;
        public Texture GetTexture(string key) => Get<Texture>(key);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string key, Color value) => values[key] = value;
        public Color GetColor(string key) => values.TryGetValue(key, out object v) ? (Color)v : default;
        public void SetFloat(string key, float value) => values[key] = value;
        public float GetFloat(string key) => values.TryGetValue(key, out object v) ? (float)v : 0f;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.values.Clear();
            foreach (var kv in properties.values) _block.values[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            foreach (var kv in _block.values) dest.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public int[] triangles { get; private set; } = new int[0];

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is stored, and UVs for other channels are dropped. Unity keeps each
        /// channel as its own UV set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored, and each call replaces the single triangle list. Unity
        /// keeps a separate list per submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void RecalculateBounds() { }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        /// <summary>Pixels row by row, row 0 at the bottom.</summary>
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        /// <summary>
        /// An index outside the texture throws here. Unity clamps or repeats out-of-range
        /// coordinates according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient _startColor;

        public bool isPlaying { get; private set; }
        public void Play(bool withChildren = true) => isPlaying = true;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }

    /// <summary>This engine stand-in reads no bundles: LoadFromMemory gives null.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public T LoadAsset<T>(string assetName) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
