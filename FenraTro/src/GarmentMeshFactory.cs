/*
 * Builds a skinned garment mesh that rides on an existing body renderer's bones, from a flat-array
 * GarmentData description. Build first runs Validate, which throws InvalidDataException at the
 * first broken rule. It then resolves each garment bone name to exactly one body bone and creates
 * a child GameObject carrying a BoundGarment. Mesh, bindposes, per-paint materials and a
 * SkinnedMeshRenderer are filled in afterwards. Albedo textures are decoded from embedded
 * resources and cached statically until Dispose. Each BoundGarment frees only its own mesh and
 * materials.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenraTro
{
    internal static class GarmentMeshFactory
    {
        /// <summary>
        /// Keyed by bare file name and shared by every garment; only Dispose destroys these, never
        /// a BoundGarment.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// Vertex count n comes from positions/3 and must be 3..20000. Every other per-vertex array
        /// must match it exactly. For example, 10 position floats give n=3 but fail because 10 !=
        /// 9. A null d gives n=0 and throws with an empty name.
        /// </summary>
        internal static void Validate(GarmentData d)
        {
            int n = (d?.positions?.Length / 3) ?? 0;
            // Bone names must be unique because Build maps them by name and demands a single match
            // each.
            if (d?.schema != 1 || d.kind != "original_skinned_garment_runtime" ||
                n < 3 || n > 20000 || d.positions.Length != n * 3 ||
                d.normals?.Length != n * 3 || d.uv?.Length != n * 2 ||
                d.boneIndices?.Length != n * 4 || d.weights?.Length != n * 4 ||
                d.boneNames == null || d.boneNames.Length < 1 || d.boneNames.Length > 64 ||
                d.boneNames.Distinct().Count() != d.boneNames.Length ||
                d.materials == null || d.materials.Length < 1 || d.materials.Length > 16)
            {
                throw new System.IO.InvalidDataException("Invalid multi-material garment: " + d?.name);
            }
            if (d.positions.Concat(d.normals).Concat(d.uv).Concat(d.weights)
                .Any(v => float.IsNaN(v) || float.IsInfinity(v)))
            {
                throw new System.IO.InvalidDataException("Nonfinite garment attributes.");
            }
            // Each vertex has four bone slots. Every weight must be in [0,1], every index must be
            // below the bone name count, and the four weights must sum to 1 within 1e-5. For
            // example, 0.5,0.5,0,0 passes and 0.5,0.4,0,0 fails.
            for (int i = 0; i < n; i++)
            {
                float sum = 0;
                for (int j = 0; j < 4; j++)
                {
                    int k = i * 4 + j;
                    if (d.weights[k] < 0 || d.weights[k] > 1 ||
                        d.boneIndices[k] < 0 || d.boneIndices[k] >= d.boneNames.Length)
                    {
                        throw new System.IO.InvalidDataException("Invalid bone slot.");
                    }
                    sum += d.weights[k];
                }
                if (Mathf.Abs(sum - 1) > 0.00001f)
                {
                    throw new System.IO.InvalidDataException("Unnormalized garment skin.");
                }
            }
            // The total index count across submeshes must equal triangles*3, so triangles=2 needs
            // 6 indices overall. Each submesh needs a valid material slot, a multiple of 3 indices
            // and indices below n.
            if (d.submeshes == null ||
                d.submeshes.Sum(s => s.triangles?.Length ?? 0) != d.triangles * 3 ||
                d.submeshes.Any(s => s.material < 0 || s.material >= d.materials.Length ||
                    s.triangles == null || s.triangles.Length % 3 != 0 ||
                    s.triangles.Any(t => t < 0 || t >= n)))
            {
                throw new System.IO.InvalidDataException("Invalid garment submeshes.");
            }
            // Colors are RGBA in [0,1]. A texture must be a bare file name with no directory part,
            // since it is appended to an embedded resource prefix.
            if (d.materials.Any(p => p.color?.Length != 4 ||
                    p.color.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > 1) ||
                    (!string.IsNullOrEmpty(p.texture) && System.IO.Path.GetFileName(p.texture) != p.texture)))
            {
                throw new System.IO.InvalidDataException("Invalid original garment paints.");
            }
            // The adapter block is optional. When present, it must be version 1 with
            // prefabMatchesAdaptedRaw false and a 64-character hex hash.
            if (d.coordinateAdapter != null &&
                (d.coordinateAdapter.version != 1 || d.coordinateAdapter.prefabMatchesAdaptedRaw ||
                 d.coordinateAdapter.sourceSha256?.Length != 64 ||
                 !d.coordinateAdapter.sourceSha256.All(Uri.IsHexDigit)))
            {
                throw new System.IO.InvalidDataException("Invalid derived-raw provenance.");
            }
        }

        internal static BoundGarment Build(GarmentData data, Transform parent, Transform visual,
            SkinnedMeshRenderer body, Func<string, Texture2D> textureResolver = null)
        {
            Validate(data);
            // Resolved before any GameObject exists, so a missing or duplicated body bone throws
            // without leaving anything behind.
            int[] boneMap = data.boneNames.Select(name =>
            {
                int[] mapped = Enumerable.Range(0, body.bones.Length)
                    .Where(i => body.bones[i]?.name == name).ToArray();
                if (mapped.Length != 1)
                {
                    throw new System.IO.InvalidDataException("Expected one actual target bone: " + name);
                }
                return mapped[0];
            }).ToArray();
            GameObject go = new GameObject(data.name) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            BoundGarment b = go.AddComponent<BoundGarment>();
            b.Data = data;
            b.Body = body;
            b.Visual = visual;
            b.BodyIndices = boneMap;
            // Mesh and Materials are stored on b before being filled. Any later exception destroys
            // go, and OnDestroy then releases whatever was already created.
            try
            {
                Mesh mesh = new Mesh { name = data.name };
                b.Mesh = mesh;
                int count = data.positions.Length / 3;
                // Positions and normals are read with a stride of 3, uvs with 2, and bone data
                // with 4 per vertex.
                mesh.vertices = Enumerable.Range(0, count)
                    .Select(i => new Vector3(data.positions[i * 3], data.positions[i * 3 + 1], data.positions[i * 3 + 2])).ToArray();
                mesh.normals = Enumerable.Range(0, count)
                    .Select(i => new Vector3(data.normals[i * 3], data.normals[i * 3 + 1], data.normals[i * 3 + 2])).ToArray();
                mesh.uv = Enumerable.Range(0, count)
                    .Select(i => new Vector2(data.uv[i * 2], data.uv[i * 2 + 1])).ToArray();
                mesh.colors = Enumerable.Repeat(Color.white, count).ToArray();
                mesh.boneWeights = Enumerable.Range(0, count).Select(i => new BoneWeight
                {
                    boneIndex0 = data.boneIndices[i * 4], boneIndex1 = data.boneIndices[i * 4 + 1],
                    boneIndex2 = data.boneIndices[i * 4 + 2], boneIndex3 = data.boneIndices[i * 4 + 3],
                    weight0 = data.weights[i * 4], weight1 = data.weights[i * 4 + 1],
                    weight2 = data.weights[i * 4 + 2], weight3 = data.weights[i * 4 + 3]
                }).ToArray();
                // Stored on the component for later use; nothing in Build reads it.
                b.BodyToVisual = visual.worldToLocalMatrix * body.transform.localToWorldMatrix;
                // Maps a vertex from the garment's local space to world, then into body mesh
                // space, then through the body bone's own bindpose. This is why go is parented at
                // 89 before this runs: its localToWorld must already include the parent.
                mesh.bindposes = boneMap.Select(i => body.sharedMesh.bindposes[i] *
                    body.transform.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray();
                // Submesh i gets its own triangles; its material is picked per submesh at 155.
                mesh.subMeshCount = data.submeshes.Length;
                for (int i = 0; i < data.submeshes.Length; i++)
                {
                    mesh.SetTriangles(data.submeshes[i].triangles, i);
                }
                mesh.RecalculateBounds();
                // Takes the first material on the item prefab's renderers that uses the
                // Custom/Creature shader and has _MainTex and _Color. First throws if none exists,
                // which the catch turns into destroying go.
                Material template = ObjectDB.instance.GetItemPrefab("CapeLinen")
                    .GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                    .First(m => m.shader.name == "Custom/Creature" && m.HasProperty("_MainTex") && m.HasProperty("_Color"));
                List<Material> materials = new List<Material>();
                b.Materials = materials;
                foreach (GarmentPaint p in data.materials)
                {
                    // Each paint gets its own copy of the template. Textured paints use a white
                    // tint; untextured ones use the white texture and their color converted to
                    // gamma space.
                    Material m = new Material(template) { name = p.name };
                    materials.Add(m);
                    m.SetTexture("_MainTex", string.IsNullOrEmpty(p.texture)
                        ? Texture2D.whiteTexture
                        : (textureResolver ?? Texture).Invoke(p.texture));
                    m.SetColor("_Color", string.IsNullOrEmpty(p.texture)
                        ? new Color(p.color[0], p.color[1], p.color[2], p.color[3]).gamma
                        : Color.white);
                    m.SetTextureScale("_MainTex", Vector2.one);
                    m.SetTextureOffset("_MainTex", Vector2.zero);
                    // Clears extra maps and lighting flags that may be present so only albedo and
                    // tint show.
                    foreach (string t in new[] { "_MetallicGlossMap", "_EmissionMap", "_StyleTex", "_BumpMap" })
                    {
                        if (m.HasProperty(t)) m.SetTexture(t, null);
                    }
                    foreach (string f in new[] { "_Metallic", "_UseGlossmap", "_UseStyles", "_NoiseGlowEnabled" })
                    {
                        if (m.HasProperty(f)) m.SetFloat(f, 0);
                    }
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .08f);
                    m.DisableKeyword("_NORMALMAP");
                }
                SkinnedMeshRenderer target = go.AddComponent<SkinnedMeshRenderer>();
                b.Skin = target;
                target.sharedMesh = mesh;
                // Materials are looked up through each submesh's index, so several submeshes may
                // share one material.
                target.sharedMaterials = data.submeshes.Select(s => materials[s.material]).ToArray();
                target.rootBone = body.rootBone;
                // Same order as boneMap, so garment bone slot k pairs with bindposes[k].
                target.bones = boneMap.Select(i => body.bones[i]).ToArray();
                target.quality = SkinQuality.Bone4;
                target.updateWhenOffscreen = true;
                Bounds bounds = mesh.bounds;
                // Bounds.Expand grows the size, so a mesh 1 unit wide becomes 1.6 wide (extents
                // grow by 0.3, 0.2, 0.3).
                bounds.Expand(new Vector3(.6f, .4f, .6f));
                target.localBounds = bounds;
                return b;
            }
            catch
            {
                UnityEngine.Object.Destroy(go);
                throw;
            }
        }

        /// <summary>
        /// Destroys every cached texture; materials made by Build may still reference them.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Texture2D t in textures.Values) UnityEngine.Object.Destroy(t);
            textures.Clear();
        }

        /// <summary>
        /// A 2x2 RGBA placeholder with no mipmaps is created, then LoadImage replaces its size and
        /// pixels with the decoded resource.
        /// </summary>
        private static Texture2D Texture(string file)
        {
            if (textures.TryGetValue(file, out Texture2D texture)) return texture;
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false)
            {
                name = file,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat
            };
            try
            {
                // For example, file "cape.png" is read from resource "FenraTro.Wardrobe.cape.png".
                using (System.IO.Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.Wardrobe." + file))
                using (System.IO.MemoryStream m = new System.IO.MemoryStream())
                {
                    if (s == null) throw new System.IO.InvalidDataException("Missing original garment albedo: " + file);
                    s.CopyTo(m);
                    // ImageConversion.LoadImage is found by reflection with signature (Texture2D,
                    // byte[], bool). Passing false keeps the texture readable.
                    if (!(bool)AccessTools.Method(typeof(ImageConversion), "LoadImage",
                        new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                        .Invoke(null, new object[] { texture, m.ToArray(), false }))
                    {
                        throw new System.IO.InvalidDataException("Albedo decode failed.");
                    }
                }
                // The texture is cached only after a successful decode. On failure it is destroyed
                // and left uncached, so a later call tries again.
                textures.Add(file, texture);
                return texture;
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
    }

    /// <summary>
    /// Holds everything Build made for one garment. It owns Mesh and Materials, while Body, Visual
    /// and Skin are only references.
    /// </summary>
    internal sealed class BoundGarment : MonoBehaviour
    {
        internal GarmentData Data;
        internal SkinnedMeshRenderer Body;
        internal SkinnedMeshRenderer Skin;
        internal Transform Visual;
        internal int[] BodyIndices;
        internal Matrix4x4 BodyToVisual;
        internal Mesh Mesh;
        internal List<Material> Materials;

        /// <summary>
        /// Textures stay alive here because they belong to the shared cache.
        /// </summary>
        private void OnDestroy()
        {
            if (Mesh != null) Destroy(Mesh);
            if (Materials != null) foreach (Material m in Materials) if (m != null) Destroy(m);
        }
    }
}
