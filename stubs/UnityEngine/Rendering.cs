// Stands in for UnityEngine's rendering types as plain data holders (nothing is drawn): Mesh, Material,
// Shader, Texture/Texture2D/Texture2DArray, Sprite, Renderer kinds, MeshFilter, LODGroup, Graphics,
// and the enums of UnityEngine.Rendering / UnityEngine.Experimental.Rendering.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Experimental.Rendering
{
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 29, R8G8B8A8_UNorm = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>Geometry arrays; bounds follow RecalculateBounds (and are set when vertices are first assigned).</summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Unlike Unity, whose triangles, normals and uv getters return fresh copies, these getters
        /// hand back the stored array itself. Assigning triangles here checks no index against the
        /// vertex count.
        /// </summary>
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other channels are dropped, while Unity keeps them in the
        /// mesh's further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced, whereas Unity
        /// writes the given submesh and by default recalculates the bounds.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh) => triangles = tris.ToArray();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>
        /// This is empty in the stub, while Unity computes tangents from the normals and the first
        /// UV set.
        /// </summary>
        public void RecalculateTangents() { }

        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m._vertices = (Vector3[])_vertices.Clone();
            m.triangles = (int[])triangles.Clone(); m.normals = (Vector3[])normals.Clone(); m.uv = (Vector2[])uv.Clone();
            return m;
        }

        /// <summary>Unit cube centred on the origin (CreatePrimitive).</summary>
        internal static Mesh Cube()
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(n, u);
                int s = v.Count;
                v.Add((n - u - w) * 0.5f); v.Add((n - u + w) * 0.5f); v.Add((n + u + w) * 0.5f); v.Add((n + u - w) * 0.5f);
                t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    /// <summary>Named shader; Find hands out one shared instance per name.</summary>
    public sealed class Shader : Object
    {
        /// <summary>Driver hook: property names the shader declares (Material.HasProperty answers true for them).</summary>
        public readonly HashSet<string> Properties = new HashSet<string>();
        static readonly Dictionary<string, Shader> _known = new Dictionary<string, Shader>();
        /// <summary>Names Find refuses (driver hook, to test the mod's fallbacks).</summary>
        public static readonly HashSet<string> Missing = new HashSet<string>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name) || Missing.Contains(name)) return null;
            // Any non-empty name outside Missing yields a shader here, made on first request,
            // while Unity's Shader.Find gives null for a shader it does not know.
            if (!_known.TryGetValue(name, out Shader s) || s == null) _known[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Property bag keyed by name; HasProperty is true for what its shader declares or what was set on it (or its source).</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
            renderQueue = source.renderQueue;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale
        {
            get => _props.TryGetValue("_MainTex_ST", out object v) ? (Vector2)v : Vector2.one;
            set => _props["_MainTex_ST"] = value;
        }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => _props.ContainsKey(name) || (shader != null && shader.Properties.Contains(name));
        public void SetFloat(string name, float v) => _props[name] = v;
        public void SetInt(string name, int v) => _props[name] = (float)v;
        public void SetColor(string name, Color c) => _props[name] = c;
        public void SetTexture(string name, Texture t) => _props[name] = t;
        public float GetFloat(string name) => _props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public Color GetColor(string name) => _props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);

        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
    }

    /// <summary>Texture description (sizes, formats, sampling); no pixels are kept except Texture2D's.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int mipmapCount { get; protected set; } = 1;
        public GraphicsFormat graphicsFormat { get; protected set; } = GraphicsFormat.R8G8B8A8_SRGB;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>2D texture holding its pixels.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The TextureFormat argument is ignored, so graphicsFormat keeps its R8G8B8A8_SRGB
        /// default, whereas Unity derives the texture's format from it.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            mipmapCount = mipChain ? MipCount(width, height) : 1;
            _pixels = new Color[width * height];
        }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            this.width = width; this.height = height; graphicsFormat = format;
            mipmapCount = (flags & TextureCreationFlags.MipChain) != 0 ? Math.Max(1, mipCount < 0 ? MipCount(width, height) : mipCount) : 1;
            _pixels = new Color[width * height];
        }
        static int MipCount(int w, int h) => 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(w, h))));
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture.");
            _pixels = (Color[])colors.Clone();
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>
        /// This does nothing in the stub, while Unity uploads the pixels to the GPU and, with
        /// updateMipmaps, rebuilds the lower mip levels. GetPixels also keeps working after
        /// makeNoLongerReadable, where Unity would throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>Texture array (the terrain's diffuse layers). Constructor and depth are driver/game-side data.</summary>
    public sealed class Texture2DArray : Texture
    {
        public int depth { get; }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount = 1)
        {
            this.width = width; this.height = height; this.depth = depth; graphicsFormat = format; mipmapCount = mipCount;
        }
    }

    /// <summary>Region of a texture used as an icon.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    /// <summary>GPU copies: the arguments are checked as the GPU would need them; no texels move (nothing reads them).</summary>
    public static class Graphics
    {
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            if (srcMip >= src.mipmapCount || dstMip >= dst.mipmapCount) throw new ArgumentException("CopyTexture: mip level out of range.");
            if (srcElement >= ((src as Texture2DArray)?.depth ?? 1) || dstElement >= ((dst as Texture2DArray)?.depth ?? 1))
                throw new ArgumentException("CopyTexture: element out of range.");
            if (src.graphicsFormat != dst.graphicsFormat) throw new ArgumentException("CopyTexture: formats differ.");
            if ((src.width >> srcMip) != (dst.width >> dstMip) || (src.height >> srcMip) != (dst.height >> dstMip))
                throw new ArgumentException("CopyTexture: source and destination sizes differ.");
        }
    }

    /// <summary>Drawing component: materials and flags only.</summary>
    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>A copy, as in Unity: edit the array and assign it back.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    /// <summary>Line strip; the positions are kept.</summary>
    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i]; }
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component { }
}
