// Stand-in for Unity's rendering data (UnityEngine.CoreModule): meshes with real bounds and
// tangents, materials holding their shader's properties and keywords, shaders, textures, sprites,
// renderers, lights, colliders, cameras and canvases. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Registered = new Dictionary<string, Shader>();
        internal readonly List<(string name, ShaderPropertyType type)> m_properties = new List<(string, ShaderPropertyType)>();

        static Shader()
        {
            Register("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_RendererColor", ShaderPropertyType.Color), ("_AlphaTex", ShaderPropertyType.Texture),
                ("PixelSnap", ShaderPropertyType.Float));
        }

        /// <summary>Host: makes a shader with these properties known to Shader.Find.</summary>
        public static Shader Register(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            var shader = new Shader { name = name };
            shader.m_properties.AddRange(properties);
            Registered[name] = shader;
            return shader;
        }

        public static Shader Find(string name) => Registered.TryGetValue(name, out Shader s) ? s : null;
        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int index) => m_properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].type;
        public int FindPropertyIndex(string name) => m_properties.FindIndex(p => p.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> v in source._values) _values[v.Key] = v.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords => _keywords.ToArray();

        public bool HasProperty(string property) => shader && shader.FindPropertyIndex(property) >= 0;
        private ShaderPropertyType? TypeOf(string property)
        {
            int i = shader ? shader.FindPropertyIndex(property) : -1;
            return i >= 0 ? shader.GetPropertyType(i) : (ShaderPropertyType?)null;
        }
        private void Set(string property, object value)
        {
            if (HasProperty(property)) _values[property] = value;
        }
        private T Get<T>(string property, T fallback) =>
            _values.TryGetValue(property, out object v) && v is T t ? t : fallback;

        public void SetColor(string property, Color value) => Set(property, value);
        public Color GetColor(string property) =>
            Get(property, TypeOf(property) == ShaderPropertyType.Color && !property.Contains("Emission") ? Color.white : Color.black);
        public void SetFloat(string property, float value) => Set(property, value);
        public float GetFloat(string property) => Get(property, 0f);
        public void SetTexture(string property, Texture value) => Set(property, value);
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            this.mipChain = mipChain;
            Reinitialize(width, height);
        }

        public TextureFormat format { get; }
        private bool mipChain { get; }
        /// <summary>
        /// Stays 1 until Apply runs, unlike Unity, where a texture made with a mip chain reports
        /// its full level count as soon as it is constructed.
        /// </summary>
        public int mipmapCount { get; private set; } = 1;

        public static Texture2D whiteTexture
        {
            get
            {
                if (!_white)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                    _white.Apply();
                }
                return _white;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
            return true;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: tamaño incorrecto");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>Counts the mip levels the chain would hold; pixels stay as set.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            int levels = 1;
            if (mipChain && updateMipmaps)
                for (int s = Math.Max(width, height); s > 1; s /= 2) levels++;
            mipmapCount = levels;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                name = texture ? texture.name : ""
            };
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private Vector4[] _tangents = new Vector4[0];
        private List<int[]> _triangles = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public int[] triangles
        {
            get => _triangles.SelectMany(t => t).ToArray();
            // Takes the indices without the range check and bounds recalculation that SetTriangles
            // does here, and that Unity also does when triangles are assigned.
            set { _triangles = new List<int[]> { (int[])value.Clone() }; }
        }

        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(new int[0]);
                if (_triangles.Count > value) _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is kept, so UVs for any other channel are dropped silently, unlike
            // Unity, which stores every channel.
            if (channel == 0) _uv = uvs.ToArray();
        }
        public void SetColors(List<Color> c) => _colors = c.ToArray();
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void SetTriangles(int[] tris, int submesh)
        {
            if (tris.Any(i => i < 0 || i >= _vertices.Length))
                throw new ArgumentException("Mesh.SetTriangles: índice de vértice fuera de rango");
            _triangles[submesh] = (int[])tris.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        /// <summary>Per-vertex tangents from the triangles' UV gradients, orthogonalised against the normals.</summary>
        public void RecalculateTangents()
        {
            int n = _vertices.Length;
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            if (_uv.Length == n && _normals.Length == n)
            {
                foreach (int[] tris in _triangles)
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                        Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 s = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 t = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += s; tan[b] += s; tan[c] += s;
                        bit[a] += t; bit[b] += t; bit[c] += t;
                    }
            }
            _tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nrm = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = (tan[i] - nrm * Vector3.Dot(nrm, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), bit[i]) < 0f ? -1f : 1f;
                _tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }
        /// <summary>The first material, made this renderer's own copy on first use.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || !_materials[0]) return null;
                if (!_owned.Contains(_materials[0]))
                {
                    _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
                    _owned.Add(_materials[0]);
                }
                return _materials[0];
            }
            set => sharedMaterial = value;
        }
        private readonly HashSet<Material> _owned = new HashSet<Material>();
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// <summary>
        /// Returns the same object as sharedMesh, unlike Unity, where the first read of mesh makes
        /// this filter its own copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType _type = LightType.Point;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private float _range = 10f;
        [SerializeField] private float _intensity = 1f;
        [SerializeField] private LightShadows _shadows = LightShadows.None;
        public LightType type { get => _type; set => _type = value; }
        public Color color { get => _color; set => _color = value; }
        public float range { get => _range; set => _range = value; }
        public float intensity { get => _intensity; set => _intensity = value; }
        public LightShadows shadows { get => _shadows; set => _shadows = value; }
    }

    public class Collider : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private bool _isTrigger;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get => _isTrigger; set => _isTrigger = value; }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private Vector3 _size = Vector3.one;
        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 size { get => _size; set => _size = value; }
    }

    public sealed class MeshCollider : Collider
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public sealed class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera _camera;
        public RenderMode renderMode { get => _renderMode; set => _renderMode = value; }
        public Camera worldCamera { get => _camera; set => _camera = value; }
    }
}
