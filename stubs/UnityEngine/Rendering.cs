// Stand-in for Unity's rendering data (UnityEngine): meshes, renderers, skinning, materials, shaders, textures, sprites.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        private Vector2[] m_uv = Array.Empty<Vector2>();
        private Color[] m_colors = Array.Empty<Color>();
        private BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        private List<int[]> m_submeshes = new() { Array.Empty<int>() };
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here, unlike Unity, where a mesh imported without read access reports false.
        /// </summary>
        public bool isReadable => true;

        public Mesh() { m_name = ""; }
        private static T[] C<T>(T[] a) => a is null ? Array.Empty<T>() : (T[])a.Clone();
        public Vector3[] vertices { get => C(m_vertices); set => m_vertices = C(value); }
        public Vector3[] normals { get => C(m_normals); set => m_normals = C(value); }
        public Vector2[] uv { get => C(m_uv); set => m_uv = C(value); }
        public Color[] colors { get => C(m_colors); set => m_colors = C(value); }
        public BoneWeight[] boneWeights { get => C(m_boneWeights); set => m_boneWeights = C(value); }
        public Matrix4x4[] bindposes { get => C(m_bindposes); set => m_bindposes = C(value); }
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set { while (m_submeshes.Count < value) m_submeshes.Add(Array.Empty<int>()); if (value >= 0 && m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); }
        }
        public int[] triangles
        {
            get => m_submeshes.SelectMany(s => s).ToArray();
            set { m_submeshes = new List<int[]> { C(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => C(m_submeshes[submesh]);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= m_submeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            m_submeshes[submesh] = C(triangles); if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => m_vertices = C(v);
        public void SetNormals(List<Vector3> v) => m_normals = v.ToArray();
        public void SetNormals(Vector3[] v) => m_normals = C(v);
        public void SetColors(List<Color> v) => m_colors = v.ToArray();
        public void SetColors(Color[] v) => m_colors = C(v);
        public void SetColors(List<Color32> v) => m_colors = v.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Both overloads drop every channel other than 0, unlike Unity, which keeps further UV
        /// sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) m_uv = C(uvs); }
        public void MarkDynamic() { }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>(); m_normals = Array.Empty<Vector3>(); m_uv = Array.Empty<Vector2>();
            m_colors = Array.Empty<Color>(); m_boneWeights = Array.Empty<BoneWeight>(); m_submeshes = new List<int[]> { Array.Empty<int>() }; bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] t in m_submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        internal Mesh Copy()
        {
            var m = new Mesh
            {
                m_name = m_name + "(Clone)", m_vertices = C(m_vertices), m_normals = C(m_normals), m_uv = C(m_uv), m_colors = C(m_colors),
                m_boneWeights = C(m_boneWeights), m_bindposes = C(m_bindposes), m_submeshes = m_submeshes.Select(C).ToList(), bounds = bounds
            };
            return m;
        }
        internal void CopyTopology(Mesh from)
        {
            m_uv = C(from.m_uv); m_colors = C(from.m_colors);
            m_submeshes = from.m_submeshes.Select(C).ToList(); m_boneWeights = Array.Empty<BoneWeight>(); m_bindposes = Array.Empty<Matrix4x4>();
        }
        /// <summary>
        /// Every type but Plane and Quad becomes a 24-vertex box, so Sphere, Capsule and Cylinder
        /// come out square-sided, unlike Unity's rounded meshes. The Plane is a single 10 by 10
        /// quad rather than Unity's subdivided grid.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { m_name = type.ToString() };
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float s = type == PrimitiveType.Plane ? 5f : 0.5f;
                m.m_vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-s, 0, -s), new Vector3(s, 0, -s), new Vector3(-s, 0, s), new Vector3(s, 0, s) }
                    : new[] { new Vector3(-s, -s, 0), new Vector3(s, -s, 0), new Vector3(-s, s, 0), new Vector3(s, s, 0) };
                m.m_uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                m.m_submeshes[0] = type == PrimitiveType.Plane ? new[] { 0, 2, 1, 2, 3, 1 } : new[] { 0, 2, 1, 2, 3, 1 };
            }
            else
            {
                Vector3 h = type == PrimitiveType.Cube || type == PrimitiveType.Sphere ? Vector3.one * 0.5f : new Vector3(0.5f, 1f, 0.5f);
                var v = new List<Vector3>(); var t = new List<int>(); var uv = new List<Vector2>();
                for (int axis = 0; axis < 3; axis++)
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        Vector3 n = Vector3.zero; n[axis] = sign; Vector3 a = Vector3.zero; a[(axis + 1) % 3] = 1; Vector3 b = Vector3.Cross(n, a);
                        int o = v.Count;
                        for (int k = 0; k < 4; k++) { Vector3 p = n + a * ((k & 1) == 0 ? -1 : 1) + b * ((k & 2) == 0 ? -1 : 1); v.Add(Vector3.Scale(p, h)); uv.Add(new Vector2(k & 1, (k >> 1) & 1)); }
                        t.AddRange(new[] { o, o + 1, o + 2, o + 2, o + 1, o + 3 });
                    }
                m.m_vertices = v.ToArray(); m.m_uv = uv.ToArray(); m.m_submeshes[0] = t.ToArray();
            }
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public class Renderer : Component
    {
        internal Material[] m_materials = Array.Empty<Material>();
        private bool m_instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new[] { value }; else m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => m_materials; set { m_materials = value ?? Array.Empty<Material>(); m_instanced = false; } }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; } }
        public Material[] materials { get { Instance(); return (Material[])m_materials.Clone(); } set { m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); m_instanced = true; } }
        private void Instance()
        {
            if (m_instanced) return;
            m_materials = m_materials.Select(m => m is null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); m_instanced = true;
        }
        private MaterialPropertyBlock m_block;
        /// <summary>
        /// The block is only stored and is never read back or applied, unlike Unity, whose renderer
        /// draws with its values.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties;
        internal virtual Bounds LocalSpaceBounds => default;
        internal virtual Transform BoundsSpace => transform;
        public Bounds bounds
        {
            get
            {
                Bounds l = LocalSpaceBounds; Matrix4x4 m = BoundsSpace.localToWorldMatrix; Vector3 e = l.extents;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(l.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get { if (sharedMesh is not null && !m_own) { sharedMesh = sharedMesh.Copy(); m_own = true; } return sharedMesh; } set { sharedMesh = value; m_own = true; } }
        private bool m_own;
    }
    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalSpaceBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }
    /// <summary>
    /// Nothing overrides the bounds source, so its bounds are a zero-size box at the transform,
    /// unlike Unity, where they follow the sprite.
    /// </summary>
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite; public Color color = Color.white; public bool flipX;
    }
    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? m_localBounds;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public Mesh sharedMesh;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds { get => m_localBounds ?? sharedMesh?.bounds ?? default; set => m_localBounds = value; }
        internal override Bounds LocalSpaceBounds => localBounds;
        internal override Transform BoundsSpace => rootBone is not null && !rootBone.m_dead ? rootBone : transform;
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src is null) return;
            Vector3[] v = src.vertices, n = src.normals; BoneWeight[] w = src.boneWeights; Matrix4x4[] bind = src.bindposes;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) skin[i] = bones[i] is not null && i < bind.Length ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero;
            bool skinned = w.Length == v.Length && bones.Length > 0;
            Matrix4x4 still = useScale ? Matrix4x4.identity : Matrix4x4.Scale(transform.lossyScale);
            var ov = new Vector3[v.Length]; var on = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (!skinned) { ov[i] = still.MultiplyPoint3x4(v[i]); if (i < n.Length) on[i] = still.MultiplyVector(n[i]).normalized; continue; }
                BoneWeight bw = w[i]; Vector3 p = Vector3.zero, q = Vector3.zero; float total = 0;
                void Add(int bi, float wt)
                {
                    if (wt <= 0 || bi < 0 || bi >= skin.Length || bones[bi] is null) return;
                    p += skin[bi].MultiplyPoint3x4(v[i]) * wt; if (i < n.Length) q += skin[bi].MultiplyVector(n[i]) * wt; total += wt;
                }
                Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                if (total > 0 && Mathf.Abs(total - 1f) > 1E-6f) p /= total;
                ov[i] = total > 0 ? p : v[i]; if (i < n.Length) on[i] = total > 0 ? q.normalized : n[i];
            }
            mesh.vertices = ov; mesh.normals = on; mesh.CopyTopology(src); mesh.RecalculateBounds();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_values = new();
        public void Clear() => m_values.Clear();
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetTexture(string name, Texture value) => m_values[name] = value;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new();
        public static readonly string[] Common = { "_Color", "_MainTex", "_BumpMap", "_Cutoff", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap" };
        private static readonly ShaderPropertyType[] s_types = { ShaderPropertyType.Color, ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Range, ShaderPropertyType.Range, ShaderPropertyType.Range, ShaderPropertyType.Color, ShaderPropertyType.Texture };
        /// <summary>
        /// Every shader reports the same eight properties from Common, unlike Unity, which lists
        /// the properties the shader declares.
        /// </summary>
        public int GetPropertyCount() => Common.Length;
        public string GetPropertyName(int propertyIndex) => Common[propertyIndex];
        public ShaderPropertyType GetPropertyType(int propertyIndex) => s_types[propertyIndex];
        private Shader(string name) { m_name = name; }
        /// <summary>
        /// Any non-empty name gives a shader, made on first use and cached, unlike Unity, which
        /// returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s) || s.m_dead) s_shaders[name] = s = new Shader(name);
            return s;
        }
        public int renderQueue = 2000;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> m_props = new();
        private readonly HashSet<string> m_keywords = new();
        private Shader m_shader;
        private int m_queue = -1;
        public Material(Shader shader) { m_name = ""; m_shader = shader; }
        public Material(Material source)
        {
            m_name = source.m_name; m_shader = source.m_shader; m_queue = source.m_queue;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_queue >= 0 ? m_queue : m_shader?.renderQueue ?? 2000; set => m_queue = value; }
        /// <summary>
        /// The Common names count as present on every material whatever its shader, unlike Unity,
        /// which checks the shader.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name) || Array.IndexOf(Shader.Common, name) >= 0;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        private T Get<T>(string name, T fallback) => m_props.TryGetValue(name, out object v) && v is T t ? t : fallback;
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : default);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public int GetInt(string name) => (int)Get(name, 0f);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public void SetTextureScale(string name, Vector2 value) => m_props[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_props[name + "_ST.offset"] = value;
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] m_pixels;
        private int m_w, m_h;
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Format, mip chain and linear flags are ignored and pixels are always kept as Color32,
        /// unlike Unity, which stores the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { m_name = ""; Reinitialize(width, height); }
        public override int width { get => m_w; set { } }
        public override int height { get => m_h; set { } }
        public bool Reinitialize(int width, int height) { m_w = width; m_h = height; m_pixels = new Color32[Math.Max(0, width * height)]; return true; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i]; }
        /// <summary>
        /// Nothing is uploaded here, while in Unity Apply sends the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        private static Texture2D s_white;
        public static Texture2D whiteTexture { get { if (s_white is null) { s_white = new Texture2D(4, 4) { name = "UnityWhite" }; s_white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return s_white; } }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Decodes whatever StbImageSharp reads, including formats beyond PNG and JPG that Unity's
        /// LoadImage does not accept, and ignores markNonReadable.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data is null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Reinitialize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.m_pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds { get { Vector2 s = rect.size / pixelsPerUnit, c = (rect.size * 0.5f - pivot) / pixelsPerUnit; return new Bounds(new Vector3(c.x, c.y, 0), new Vector3(s.x, s.y, 0.2f)); } }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, m_name = texture?.name ?? "" };
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera" && c.enabled);
        /// <summary>
        /// Aspect stays fixed at 16:9 unless set, unlike Unity, where by default it follows the
        /// screen size.
        /// </summary>
        public float fieldOfView = 60f, aspect = 16f / 9f;
        public Vector3 WorldToViewportPoint(Vector3 p) { Vector3 s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        /// <summary>
        /// Only perspective projection is modeled, while Unity also handles orthographic cameras.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position); float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(l.z) < 1E-6f) return new Vector3(0, 0, l.z);
            return new Vector3((l.x / (l.z * h * aspect) + 1f) * 0.5f * Screen.width, (l.y / (l.z * h) + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
