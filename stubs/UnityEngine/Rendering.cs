// Stand-in for Unity's rendering objects: shaders, materials, meshes, renderers, textures, sprites,
// Graphics/GL/GUI. Data is kept (and mesh bounds computed); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontRecalculateBounds = 8,
    }

    public enum VertexAttribute
    {
        Position, Color, TexCoord0,
    }

    public enum VertexAttributeFormat
    {
        Float32, UNorm8, SNorm8, UInt8, SInt8, UInt32, SInt32,
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        // Size of one attribute in bytes.
        internal int Size
        {
            get
            {
                switch (format)
                {
                    case VertexAttributeFormat.Float32:
                    case VertexAttributeFormat.UInt32:
                    case VertexAttributeFormat.SInt32: return 4 * dimension;
                    case VertexAttributeFormat.UNorm8:
                    case VertexAttributeFormat.SNorm8:
                    case VertexAttributeFormat.UInt8:
                    case VertexAttributeFormat.SInt8: return dimension;
                    default: return 2 * dimension;
                }
            }
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            bounds = default;
        }
    }

    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Points = 5 }
    public enum PrimitiveType { Sphere = 0, Cube = 3 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LineAlignment { View }
    public enum TextureFormat { RGBA32 = 4, RFloat = 18, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, RFloat = 14 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly PropertyStore s_globals = new PropertyStore();

        Shader(string name) { this.name = name; }

        /// <summary>
        /// This is always true here. Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;

        // Every name is found: there are no shader assets, so any requested one exists.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_shaders)
            {
                // Unity instead returns null for a name that matches no loaded shader.
                if (!s_shaders.TryGetValue(name, out var s) || !s)
                    s_shaders[name] = s = new Shader(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalColor(string name, Color value) => s_globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(string name, Vector4 value) => s_globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalTexture(string name, Texture value) => s_globals.SetTexture(PropertyToID(name), value);
    }

    // Property values by id, shared by Material, MaterialPropertyBlock and the shader globals.
    // Colours are kept as vectors and ints as floats, as Unity does.
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        internal void SetFloat(int id, float v) => Floats[id] = v;
        internal void SetVector(int id, Vector4 v) => Vectors[id] = v;
        internal void SetTexture(int id, Texture t) => Textures[id] = t;

        internal void Clear()
        {
            Floats.Clear();
            Vectors.Clear();
            Textures.Clear();
        }

        internal void CopyTo(PropertyStore other)
        {
            other.Clear();
            foreach (var kv in Floats) other.Floats[kv.Key] = kv.Value;
            foreach (var kv in Vectors) other.Vectors[kv.Key] = kv.Value;
            foreach (var kv in Textures) other.Textures[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        internal readonly PropertyStore Props = new PropertyStore();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void SetFloat(string name, float value) => Props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => Props.SetFloat(id, value);
        public void SetColor(string name, Color value) => Props.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Props.SetVector(id, value);
        public void SetVector(int id, Vector4 value) => Props.SetVector(id, value);
        public void SetTexture(int id, Texture value) => Props.SetTexture(id, value);

        /// <summary>
        /// Nothing is made current and true is always returned. Unity activates the pass for GL
        /// drawing and can return false when the pass should not be rendered.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Props = new PropertyStore();
        public void SetFloat(int id, float value) => Props.SetFloat(id, value);
        public void SetColor(int id, Color value) => Props.SetVector(id, value);
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Color32[] _colors = new Color32[0];
        Vector2[] _uv = new Vector2[0];
        int[] _indices = new int[0];
        readonly List<SubMeshDescriptor> _subMeshes = new List<SubMeshDescriptor>();
        VertexAttributeDescriptor[] _layout;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new SubMeshDescriptor(0, 0));
            }
        }

        public Vector3[] vertices { set => SetVertices(value); }
        public Vector2[] uv { set => SetUVs(0, value); }

        public int[] triangles
        {
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _colors = new Color32[0];
            _uv = new Vector2[0];
            _indices = new int[0];
            _subMeshes.Clear();
            if (!keepVertexLayout) _layout = null;
            bounds = default;
        }

        public void SetVertices(Vector3[] inVertices) => SetVerticesCore(inVertices, 0, inVertices.Length, MeshUpdateFlags.Default);
        public void SetVertices(List<Vector3> inVertices) => SetVerticesCore(inVertices, 0, inVertices.Count, MeshUpdateFlags.Default);

        void SetVerticesCore(IList<Vector3> inVertices, int start, int length, MeshUpdateFlags flags)
        {
            _vertices = Slice(inVertices, start, length);
            // Other channels follow the vertex count.
            if (_colors.Length != 0 && _colors.Length != length) Array.Resize(ref _colors, length);
            if (_uv.Length != 0 && _uv.Length != length) Array.Resize(ref _uv, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => SetVerticesCore(inVertices, start, length, flags);

        /// <summary>
        /// Colours of any length are accepted here. Unity rejects a colour array whose size differs
        /// from the vertex count.
        /// </summary>
        public void SetColors(Color32[] inColors) => _colors = Slice(inColors, 0, inColors.Length);
        public void SetColors(List<Color32> inColors) => _colors = Slice(inColors, 0, inColors.Count);
        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => _colors = Slice(inColors, start, length);

        // Only channel 0 is kept; the other UV channels are not used by the game.
        public void SetUVs(int channel, Vector2[] uvs)
        {
            // There is no length check here either. Unity rejects UVs whose count differs from the
            // vertex count.
            if (channel == 0) _uv = Slice(uvs, 0, uvs.Length);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) _uv = Slice(uvs, 0, uvs.Count);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles, 0, triangles.Length, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices, 0, indices.Length, topology, submesh, calculateBounds, baseVertex);

        // Replaces one sub-mesh's indices; the others keep theirs and the index buffer is re-laid.
        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh,
            bool calculateBounds = true, int baseVertex = 0)
        {
            // A sub-mesh index past the end grows the list, and no index is checked against the
            // vertex count or the 16-bit range. Unity reports an error in these cases instead.
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            var parts = new int[_subMeshes.Count][];
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == submesh) parts[i] = Slice(indices, indicesStart, indicesLength);
                else
                {
                    var d = _subMeshes[i];
                    parts[i] = new int[d.indexCount];
                    Array.Copy(_indices, d.indexStart, parts[i], 0, d.indexCount);
                }
            }
            int total = 0;
            foreach (var p in parts) total += p.Length;
            _indices = new int[total];
            int at = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                var d = _subMeshes[i];
                // Each sub-mesh's bounds stay at default. Unity fills them in when it calculates
                // bounds.
                var nd = new SubMeshDescriptor(at, parts[i].Length, i == submesh ? topology : d.topology)
                {
                    baseVertex = i == submesh ? baseVertex : d.baseVertex,
                };
                _subMeshes[i] = nd;
                Array.Copy(parts[i], 0, _indices, at, parts[i].Length);
                at += parts[i].Length;
            }
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            Array.Resize(ref _indices, indexCount);
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (data is int[] ints)
            {
                Array.Copy(ints, dataStart, _indices, meshBufferStart, count);
                return;
            }
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int size = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            for (int i = 0, n = bytes.Length / size; i < n; i++)
                _indices[meshBufferStart * Unsafe.SizeOf<T>() / size + i] = size == 4
                    ? MemoryMarshal.Read<int>(bytes.Slice(i * 4))
                    : MemoryMarshal.Read<ushort>(bytes.Slice(i * 2));
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // The list grows here, whereas Unity throws for an index outside subMeshCount.
            if (index >= _subMeshes.Count) subMeshCount = index + 1;
            _subMeshes[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _layout = (VertexAttributeDescriptor[])attributes.Clone();
            Array.Resize(ref _vertices, vertexCount);
            bool hasColor = false, hasUv = false;
            foreach (var a in _layout)
            {
                hasColor |= a.attribute == VertexAttribute.Color;
                hasUv |= a.attribute == VertexAttribute.TexCoord0;
            }
            _colors = hasColor ? new Color32[vertexCount] : new Color32[0];
            _uv = hasUv ? new Vector2[vertexCount] : new Vector2[0];
        }

        // Raw vertex structs are decoded by the layout into positions, colours and UVs.
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (_layout == null) throw new InvalidOperationException("SetVertexBufferParams must be called first");
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int stride = 0;
            foreach (var a in _layout) if (a.stream == stream) stride += a.Size;
            if (stride == 0) return;
            int first = meshBufferStart * Unsafe.SizeOf<T>() / stride;
            int n = bytes.Length / stride;
            int offset = 0;
            foreach (var a in _layout)
            {
                if (a.stream != stream) continue;
                for (int v = 0; v < n; v++)
                {
                    var src = bytes.Slice(v * stride + offset);
                    int dst = first + v;
                    // Only the four attribute and format pairs below are decoded. Any other
                    // declared attribute leaves its channel unchanged, whereas Unity stores every
                    // declared format.
                    if (a.attribute == VertexAttribute.Position && a.format == VertexAttributeFormat.Float32)
                        _vertices[dst] = new Vector3(F(src, 0), a.dimension > 1 ? F(src, 1) : 0f, a.dimension > 2 ? F(src, 2) : 0f);
                    else if (a.attribute == VertexAttribute.Color && a.format == VertexAttributeFormat.UNorm8)
                        _colors[dst] = new Color32(src[0], src[1], src[2], a.dimension > 3 ? src[3] : (byte)255);
                    else if (a.attribute == VertexAttribute.Color && a.format == VertexAttributeFormat.Float32)
                        _colors[dst] = new Color(F(src, 0), F(src, 1), F(src, 2), a.dimension > 3 ? F(src, 3) : 1f);
                    else if (a.attribute == VertexAttribute.TexCoord0 && a.format == VertexAttributeFormat.Float32)
                        _uv[dst] = new Vector2(F(src, 0), a.dimension > 1 ? F(src, 1) : 0f);
                }
                offset += a.Size;
            }
        }

        static float F(ReadOnlySpan<byte> s, int i) => MemoryMarshal.Read<float>(s.Slice(i * 4));

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        static T[] Slice<T>(IList<T> src, int start, int length)
        {
            var r = new T[length];
            if (src is T[] arr) Array.Copy(arr, start, r, 0, length);
            else if (src is List<T> list) list.CopyTo(start, r, 0, length);
            else for (int i = 0; i < length; i++) r[i] = src[start + i];
            return r;
        }

        // Unity's built-in cube (1 m, centred) and sphere (0.5 m radius), shared by primitives.
        static Mesh s_cube, s_sphere;

        internal static Mesh BuiltinCube()
        {
            if (s_cube) return s_cube;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var n in normals)
            {
                // Two axes spanning the face, chosen so the winding is clockwise seen from outside.
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                Vector3 w = Vector3.Cross(n, u);
                int b = verts.Count;
                verts.Add((n - u - w) * 0.5f); uvs.Add(new Vector2(0, 0));
                verts.Add((n + u - w) * 0.5f); uvs.Add(new Vector2(1, 0));
                verts.Add((n + u + w) * 0.5f); uvs.Add(new Vector2(1, 1));
                verts.Add((n - u + w) * 0.5f); uvs.Add(new Vector2(0, 1));
                tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            // Neither built-in mesh stores normals or tangents, unlike Unity's own cube and
            // sphere.
            s_cube = new Mesh { name = "Cube" };
            s_cube.SetVertices(verts);
            s_cube.SetUVs(0, uvs);
            s_cube.SetTriangles(tris, 0);
            return s_cube;
        }

        internal static Mesh BuiltinSphere()
        {
            if (s_sphere) return s_sphere;
            // The grid gives 17 × 25 = 425 vertices, a different vertex layout from Unity's sphere
            // asset; only the size and shape match.
            const int lat = 16, lon = 24;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i <= lat; i++)
            {
                float theta = Mathf.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    float phi = 2f * Mathf.PI * j / lon;
                    verts.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * 0.5f);
                    uvs.Add(new Vector2((float)j / lon, 1f - (float)i / lat));
                }
            }
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    int a = i * (lon + 1) + j, b = a + lon + 1;
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            s_sphere = new Mesh { name = "Sphere" };
            s_sphere.SetVertices(verts);
            s_sphere.SetUVs(0, uvs);
            s_sphere.SetTriangles(tris, 0);
            return s_sphere;
        }
    }

    public class MeshFilter : Component
    {
        Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        readonly PropertyStore _block = new PropertyStore();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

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
            if (properties == null) _block.Clear();
            else properties.Props.CopyTo(_block);
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = { Vector3.zero, Vector3.forward };

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    // The trail's points would be laid down while drawing; only its settings are kept.
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public bool generateLightingData { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;

        public void Clear() { }
    }

    /// <summary>
    /// Colliders here have no shape, size or physics. They only record which collider a primitive
    /// was given.
    /// </summary>
    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
    }

    public class SphereCollider : Collider
    {
    }

    public sealed partial class GameObject
    {
        static Material s_defaultMaterial;

        // A primitive: mesh filter with Unity's built-in mesh, renderer with the default material,
        // and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? Mesh.BuiltinCube() : Mesh.BuiltinSphere();
            if (!s_defaultMaterial) s_defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<SphereCollider>();
            return go;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels are kept in the texture's own format until Apply makes the texture unreadable.
    public sealed class Texture2D : Texture
    {
        byte[] _data;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored. A single level of raw bytes is allocated and no
        /// colour-space setting is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _data = new byte[width * height * BytesPerPixel(textureFormat)];
        }

        public TextureFormat format { get; }

        static int BytesPerPixel(TextureFormat f) => f == TextureFormat.R8 ? 1 : 4;

        /// <summary>
        /// Unity throws UnityException for an unreadable texture, not InvalidOperationException.
        /// </summary>
        byte[] Data => _data ?? throw new InvalidOperationException("Texture '" + name + "' is not readable");

        public void SetPixel(int x, int y, Color color)
        {
            int i = Index(x, y);
            var d = Data;
            switch (format)
            {
                case TextureFormat.R8:
                    d[i] = ((Color32)color).r;
                    break;
                case TextureFormat.RFloat:
                    float r = color.r;
                    MemoryMarshal.Write(d.AsSpan(i * 4), in r);
                    break;
                default:
                    Color32 c = color;
                    d[i * 4] = c.r; d[i * 4 + 1] = c.g; d[i * 4 + 2] = c.b; d[i * 4 + 3] = c.a;
                    break;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            // A short array leaves the later pixels as they were, and a long one is cut off. Unity
            // rejects an array smaller than width × height.
            for (int i = 0; i < colors.Length && i < width * height; i++) SetPixel(i % width, i / width, colors[i]);
        }

        // Raw pixel data in the texture's format; only mip level 0 is kept.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0) return;
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            var d = Data;
            bytes.Slice(0, Math.Min(bytes.Length, d.Length)).CopyTo(d);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _data = null;
        }

        // Clamped addressing: the game only samples in range.
        int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_free = new List<RenderTexture>();
        bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Only a flag is set; there is no GPU storage, and true is always returned.
        /// </summary>
        public bool Create() => _created = true;
        public void Release() => _created = false;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default)
        {
            for (int i = 0; i < s_free.Count; i++)
            {
                var t = s_free[i];
                if (t && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format)
                {
                    s_free.RemoveAt(i);
                    return t;
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Pooled textures are kept until they are reused. Unity frees temporaries that are
            // left unused for a few frames.
            if (temp && !s_free.Contains(temp)) s_free.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        // In pixels from the rect's bottom-left corner, as Unity reports it.
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite
            {
                name = texture != null ? texture.name : "",
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    // Blits draw nothing; like Unity they leave the destination as the active render target.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => RenderTexture.active = dest;
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => RenderTexture.active = dest;
    }

    // Immediate-mode drawing: accepted and dropped.
    public static class GL
    {
        public const int QUADS = 7;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    // IMGUI: state is kept, nothing is drawn.
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawTexture(Rect position, Texture image) { }
        public static void Box(Rect position, string text) { }
    }
}
