/*
 * Replaces a character's native head and face with a fitted, recipe-driven version. Fit checks a
 * JSON recipe against the body or an equipment model mesh, copies and reshapes that mesh, clones
 * its materials, re-binds the groom meshes to the new face frame, and builds hidden-until-ready
 * child renderers that share the body's skeleton. Fit must run before RefreshGroom, because it
 * stores the equipment that RefreshGroom reads. Every mesh, material and child object it creates,
 * and every renderer it forces off, is recorded so that OnDestroy can undo it all.
 */
namespace FenraTro.Wardrobes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    internal sealed class NativeAppearance : MonoBehaviour
    {
        /// <summary>
        /// The resources, copies and hidden lists are what OnDestroy undoes. previousHair and
        /// previousBeard remember the last attachment instance that was hidden, so each new
        /// instance is hidden only once.
        /// </summary>
        private readonly List<UnityEngine.Object> resources = new(); private readonly List<GameObject> copies = new(); private readonly HashSet<Renderer> hidden = new(); private static readonly FieldInfo Hair = AccessTools.Field(typeof(VisEquipment), "m_hairItemInstance"); private static readonly FieldInfo Beard = AccessTools.Field(typeof(VisEquipment), "m_beardItemInstance"); private static readonly FieldInfo Helmet = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance"); private Renderer workCap; private VisEquipment equipment; private GameObject previousHair; private GameObject previousBeard;
        /// <summary>
        /// The source mesh is the body's own mesh when its name matches the recipe; otherwise it is
        /// an equipment model with that name. Groom bindposes are rebuilt from the body's bindposes
        /// times the inverse face frame, so the groom follows the reshaped face. Markings use
        /// copies of the skin materials with a darker tint: a skin of (1,1,1) becomes
        /// (0.84,0.8,0.79). The copies are only switched on after every renderer has been built.
        /// </summary>
        internal void Fit(string art, JObject recipe, SkinnedMeshRenderer body, VisEquipment nativeEquipment, SkinnedMeshRenderer[] groom, Func<string, Texture2D> albedo) { if ((int)recipe["schema"] != 1 || (string)recipe["id"] != art || groom.Length == 0) throw new InvalidDataException("Incomplete head fitting for " + art); string name = (string)recipe["mesh"]; equipment = nativeEquipment; var native = equipment?.m_models?.FirstOrDefault(option => (bool)option.m_mesh && option.m_mesh.name == name); var source = body.sharedMesh.name == name ? body.sharedMesh : native?.m_mesh; if (!source || source.vertexCount != (int)recipe["vertices"] || source.triangles.Length / 3 != (int)recipe["triangles"] || body.bones.Length != 53 || source.bindposes.Length != body.bones.Length) throw new InvalidDataException("Native body does not match " + name); FaceShape shape = new(recipe); Mesh mesh = Own(UnityEngine.Object.Instantiate(source)); mesh.name = art + " fitted " + name; shape.Fit(mesh, (int)recipe["eyeFaces"]); Material[] materials = body.sharedMaterials.Select(material => Own(new Material(material))).ToArray(); if (materials.Length != source.subMeshCount) throw new InvalidDataException("Native material layout changed"); foreach (Material material in materials) if (material.HasProperty("_SkinColor")) material.SetColor("_SkinColor", shape.Skin); if (source != body.sharedMesh && native?.m_baseMaterial) foreach (string property in new[] { "_MainTex", "_SkinBumpMap" }) if (materials[0].HasProperty(property) && native.m_baseMaterial.HasProperty(property)) materials[0].SetTexture(property, native.m_baseMaterial.GetTexture(property)); Material iris = Own(new Material(groom[0].sharedMaterial)); iris.name = art + " iris"; iris.mainTexture = albedo((string)recipe["eyeTexture"]); Matrix4x4 inverse = shape.Frame.inverse; Transform[] bones = body.bones; Matrix4x4[] bindposes = source.bindposes; foreach (SkinnedMeshRenderer part in groom) part.sharedMesh.bindposes = part.bones.Select(bone => bindposes[Array.IndexOf(bones, bone)] * inverse).ToArray(); Attach(body, mesh, materials.Concat(new[] { iris }).ToArray(), art + " face"); if (shape.Marks?.Any() == true) { Mesh layer = Own(new Mesh { name = art + " complexion" }); FaceMarkings.Paint(layer, mesh, shape, materials.Length); Material[] marks = materials.Select(material => { Material stain = Own(new Material(material)); if (stain.HasProperty("_SkinColor")) stain.SetColor("_SkinColor", new Color(shape.Skin.r * 0.84f, shape.Skin.g * 0.8f, shape.Skin.b * 0.79f)); return stain; }).ToArray(); Attach(body, layer, marks, art + " markings"); } foreach (GameObject copy in copies) copy.SetActive(true); workCap = groom.FirstOrDefault(part => part.name == "RB_W02_WorkCap"); Hide(body); RefreshGroom(); }
        private T Own<T>(T resource) where T : UnityEngine.Object { resources.Add(resource); return resource; }
        /// <summary>
        /// The child renderer reuses the body's bones, root bone and bounds, so it deforms with the
        /// same skeleton. It stays inactive until Fit finishes.
        /// </summary>
        private void Attach(SkinnedMeshRenderer body, Mesh mesh, Material[] materials, string label) { var copy = new GameObject("FenraTro " + label) { layer = body.gameObject.layer }; copies.Add(copy); copy.SetActive(false); copy.transform.SetParent(body.transform, false); var renderer = copy.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = mesh; renderer.sharedMaterials = materials; renderer.bones = body.bones; renderer.rootBone = body.rootBone; renderer.quality = body.quality; renderer.localBounds = body.localBounds; renderer.updateWhenOffscreen = body.updateWhenOffscreen; }
        /// <summary>
        /// When the helmet object is missing or inactive, the work cap is shown; when a helmet is
        /// worn, it is hidden.
        /// </summary>
        internal void RefreshGroom() { if (!equipment) return; HideAttachment(Hair, ref previousHair); HideAttachment(Beard, ref previousBeard); if (workCap) { GameObject gear = Helmet?.GetValue(equipment) as GameObject; workCap.enabled = !gear || !gear.activeInHierarchy; } }
        private void HideAttachment(FieldInfo field, ref GameObject previous) { var gear = field?.GetValue(equipment) as GameObject; if (gear == previous) return; previous = gear; if (gear) foreach (Renderer renderer in gear.GetComponentsInChildren<Renderer>(true)) Hide(renderer); }
        /// <summary>
        /// Only renderers that were not already forced off are recorded. This way OnDestroy turns
        /// back on just the ones this component switched off.
        /// </summary>
        private void Hide(Renderer renderer) { if (!renderer.forceRenderingOff) hidden.Add(renderer); renderer.forceRenderingOff = true; }
        private void OnDestroy() { foreach (Renderer renderer in hidden) if (renderer) renderer.forceRenderingOff = false; foreach (GameObject copy in copies) if (copy) UnityEngine.Object.Destroy(copy); foreach (UnityEngine.Object resource in resources) if (resource) UnityEngine.Object.Destroy(resource); }
    }
}
