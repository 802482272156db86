/*
 * Loads a JSON recipe from the assembly's embedded resources in Awake and applies the Harmony
 * patches. Update then polls once a second for network objects whose synced profile string matches
 * and which carry no NativeAppearance yet, and dresses each one. Dressing builds box-shaped
 * skinned parts from the recipe and hands them, with the body and an embedded-image texture
 * loader, to NativeAppearance.Fit. Foot placement is bound only after a successful fit. Afterwards
 * the postfix patch calls RefreshGroom after each equipment visual update.
 */
namespace FenraTro.Wardrobes
{
    using System;
    using System.IO;
    using System.Linq;
    using BepInEx;
    using HarmonyLib;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    /// <summary>
    /// Starts Torvald's native appearance. Once a second it looks for the loaded rb_torvald NPC whose
    /// visual is not fitted yet, builds his groom (in the recipe's pose space) and boots (in body space)
    /// as boxes on the body's bones, fits his face and binds his feet. A failed fit is logged once per
    /// visual and not retried. The groom is refreshed after every equipment update.
    /// </summary>
    [BepInPlugin("zalmevex.fenratro.wardrobes", "FenraTro Wardrobes", "0.1.0")]
    public sealed class WardrobesPlugin : BaseUnityPlugin
    {
        private const string Art = "RB_W02", Profile = "rb_torvald";
        private static readonly int[] Faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        /// <summary>
        /// failed holds just one visual, the last one whose fit threw; a later failure on another
        /// visual replaces it.
        /// </summary>
        private JObject recipe; private float next; private VisEquipment failed;
        /// <summary>
        /// A missing Torvald.json throws out of Resource, so Awake stops before Harmony patches
        /// anything.
        /// </summary>
        private void Awake() { using var reader = new StreamReader(Resource("Torvald.json")); recipe = JObject.Parse(reader.ReadToEnd()); new Harmony(Info.Metadata.GUID).PatchAll(); }
        /// <summary>
        /// Manifest names carry the namespace prefix, so Resource("Torvald.json") opens
        /// "FenraTro.Wardrobes.Torvald.json".
        /// </summary>
        private static Stream Resource(string name) => typeof(WardrobesPlugin).Assembly.GetManifestResourceStream("FenraTro.Wardrobes." + name) ?? throw new FileNotFoundException("Missing resource " + name);
        /// <summary>
        /// next moves one second past each pass that runs. The NativeAppearance check is what keeps
        /// an already dressed visual from being dressed again.
        /// </summary>
        private void Update() { if (Time.time < next) return; next = Time.time + 1; foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) if (view.IsValid() && view.GetZDO().GetString("tsn_profile", "") == Profile && view.GetComponentInChildren<VisEquipment>() is VisEquipment equipment && equipment && equipment.m_bodyModel && equipment != failed && !equipment.GetComponent<NativeAppearance>()) Dress(equipment); }
        private void Dress(VisEquipment equipment)
        {
            SkinnedMeshRenderer body = equipment.m_bodyModel;
            // Reads six numbers, centre then full size, and halves the size. Corner k takes -half
            // or +half on x, y and z from bits 0, 1 and 2 of k. For example, box
            // 0,1.7,0,0.2,0.1,0.3 gives corner 5 at (0.1,1.65,0.15). Each corner is fully weighted
            // to one bone and reuses the body's bones and bindposes, so the box moves with that
            // bone just as body vertices would.
            SkinnedMeshRenderer Part(string name, string bone, JToken box) { float[] v = box.Values<float>().ToArray(); Vector3 centre = new(v[0], v[1], v[2]), half = new Vector3(v[3], v[4], v[5]) / 2; var mesh = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(k => centre + Vector3.Scale(half, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1))).ToArray(), triangles = Faces, boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = Array.FindIndex(body.bones, b => b.name == bone), weight0 = 1 }, 8).ToArray(), bindposes = body.sharedMesh.bindposes }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); var go = new GameObject(name) { layer = body.gameObject.layer }; go.transform.SetParent(body.transform.parent, false); var part = go.AddComponent<SkinnedMeshRenderer>(); part.sharedMesh = mesh; part.bones = body.bones; part.rootBone = body.rootBone; part.sharedMaterial = new Material(body.sharedMaterial) { name = name }; return part; }
            // One Head-bone part for each property of the recipe's groom object, in property
            // order.
            SkinnedMeshRenderer[] groom = ((JObject)recipe["groom"]).Properties().Select(p => Part(p.Name, "Head", p.Value)).ToArray();
            // The order is fixed, so boots[0] is always the left boot and boots[1] the right.
            SkinnedMeshRenderer[] boots = new[] { "Left", "Right" }.Select(side => Part(Art + "_" + side + "Boot", side + "Foot", recipe["boots"][side])).ToArray();
            var appearance = equipment.gameObject.AddComponent<NativeAppearance>();
            // The component exists before Fit, so a throwing fit can be undone by destroying it
            // and every built part.
            try { appearance.Fit(Art, recipe, body, equipment, groom, Albedo); }
            catch (Exception e) { failed = equipment; Destroy(appearance); foreach (SkinnedMeshRenderer part in groom.Concat(boots)) Destroy(part.gameObject); Logger.LogError("Torvald's appearance not fitted: " + e.Message); return; }
            // Both boots must pass Supports for their own side. Otherwise no foot placement is
            // added, but the fit is still logged.
            if (TorvaldFootPlacement.Supports(boots[0], "Left") && TorvaldFootPlacement.Supports(boots[1], "Right")) equipment.gameObject.AddComponent<TorvaldFootPlacement>().Bind(body, boots[0], boots[1]);
            Logger.LogInfo("Torvald's appearance fitted (" + Art + ")");
        }
        /// <summary>
        /// Fit's texture loader. LoadImage replaces the 2x2 placeholder with the decoded image and
        /// its real size.
        /// </summary>
        private static Texture2D Albedo(string name) { using var stream = Resource(name); using var bytes = new MemoryStream(); stream.CopyTo(bytes); var texture = new Texture2D(2, 2) { name = name }; texture.LoadImage(bytes.ToArray()); return texture; }

        /// <summary>
        /// Runs after every UpdateEquipmentVisuals; visuals without a NativeAppearance are left
        /// alone.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class GroomRefresh { private static void Postfix(VisEquipment __instance) { var appearance = __instance.GetComponent<NativeAppearance>(); if (appearance) appearance.RefreshGroom(); } }
    }
}
