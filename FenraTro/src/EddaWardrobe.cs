/*
 * Dresses loaded NPCs that have the quartermaster profile in a three-garment skinned outfit, but
 * only when the config option is on and the world is a test world. Tick loads and validates the
 * embedded JSON once, then either refreshes the layer setting on an NPC's existing marker or
 * builds garments and an underlayer under a new child object. Any exception sets failed, strips
 * every outfit and logs a warning, and Tick stays idle until Retry.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FenraTro;

internal sealed class OutfitData
{
    public int schema { get; set; }
    public string kind { get; set; }
    public string artID { get; set; }
    public GarmentData[] garments { get; set; }
}

internal static class EddaWardrobe
{
    internal static ConfigEntry<bool> Enabled;
    private static OutfitData data;
    private static bool failed;
    /// <summary>
    /// Passed to SetLayers on every dressed NPC on each Tick, so changing it takes effect on the
    /// next Tick.
    /// </summary>
    internal static int Layers = 7;

    /// <summary>
    /// Setting data directly means the next Tick skips loading and validation and dresses NPCs with
    /// the candidate.
    /// </summary>
    internal static void SelectForFixture(OutfitData candidate) { EddaWardrobeFixtures.Lab(); data = candidate; failed = false; }
    internal static void Configure(ConfigFile config)
    {
        Enabled = config.Bind("Cosmetics", "EnableEddaWardrobe", false,
            "Opt-in original three-layer Edda clothing and reversible native underlayer/body-mask prototype. Full face/hair/build/boot and fitting approval remain pending.");
    }

    internal static void Tick()
    {
        // Turning the option off or leaving the test world removes every outfit on each Tick.
        if (Enabled?.Value != true || !Plugin.TestWorld) { Clear(); return; }
        if (failed || ZNetScene.instance == null) return;
        try
        {
            if (data == null)
            {
                using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.EddaWardrobe.json");
                using var reader = new StreamReader(stream);
                data = JsonConvert.DeserializeObject<OutfitData>(reader.ReadToEnd());
                // The delivery must match fixed values: schema 1, the expected kind and art id,
                // exactly 3 garments and a total of 6568 triangles. Any mismatch throws and
                // disables the wardrobe.
                if (data?.schema != 1 || data.artID != "N01" || data.kind != "original_skinned_outfit_runtime" ||
                    data.garments?.Length != 3 || data.garments.Sum(g => g.triangles) != 6568)
                    throw new InvalidDataException("Invalid Edda wardrobe delivery.");
                foreach (var item in data.garments) GarmentMeshFactory.Validate(item);
            }
            // ToArray takes a snapshot so creating child objects during the loop cannot disturb
            // the enumeration.
            foreach (var npc in LoadedNpcs.All.Where(n => n && n.isActiveAndEnabled && n.GetComponent<ZNetView>()?.GetZDO()?.GetString("tsn_profile") == "rpg_quartermaster").ToArray())
            {
                var visual = NpcVisuals.Visual(npc);
                if (visual == null) continue;
                var old = visual.GetComponentInChildren<EddaWardrobeMarker>(true);
                // An existing marker means the NPC is already dressed, so only its layers are
                // refreshed.
                if (old != null) { old.SetLayers(Layers); continue; }
                // The body must be skinned with as many bones as bind poses. SingleOrDefault
                // throws if more than one renderer matches, which reaches the outer handler and
                // disables the wardrobe.
                var body = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SingleOrDefault(r => r.name == "body" && r.bones.Length > 0 && r.bones.Length == r.sharedMesh.bindposes.Length);
                if (body == null) continue;
                var root = new GameObject("RB_EddaWardrobe");
                root.transform.SetParent(visual.transform, false);
                var mark = root.AddComponent<EddaWardrobeMarker>();
                try
                {
                    mark.Visual = visual.transform; mark.Body = body;
                    mark.Garments = data.garments.Select(g => GarmentMeshFactory.Build(g, root.transform, visual.transform, body, null)).ToArray();
                    mark.Underlayer = new EddaUnderlayer(body, visual.transform, visual.GetComponentInChildren<VisEquipment>(true), null, false, "Edda torso/legs");
                    mark.SetLayers(Layers);
                }
                catch { UnityEngine.Object.Destroy(root); throw; }
            }
        }
        catch (Exception exception)
        {
            // data is cleared so a later Retry reloads and revalidates the resource.
            failed = true; data = null; Clear();
            Plugin.Instance.LogWarning("Edda wardrobe disabled: " + exception.GetBaseException().Message);
        }
    }

    internal static object Status() => new
    {
        enabled = Enabled?.Value, failed, layers = Layers,
        instances = VisualInstances<EddaWardrobeMarker>.Active.Select(m => new
        {
            garments = m.Garments?.Select(g => new {
                g.Data.name, g.Data.sourceSha256, g.Data.coordinateAdapter, active = g.gameObject.activeSelf,
                vertices = g.Mesh.vertexCount, triangles = g.Data.triangles,
                bones = g.Skin.bones.Length, materials = g.Skin.sharedMaterials.Length
            }).ToArray(), mask = m.Underlayer?.Status(),
            colliders = m.GetComponentsInChildren<Collider>(true).Length,
            networkViews = m.GetComponentsInChildren<ZNetView>(true).Length,
            items = m.GetComponentsInChildren<ItemDrop>(true).Length,
            animators = m.GetComponentsInChildren<Animator>(true).Length
        }).ToArray()
    };

    /// <summary>
    /// Clears failed so the next Tick tries again, reloading the data if a failure had cleared it.
    /// </summary>
    internal static void Retry() { failed = false; Clear(); }
    internal static void Clear()
    {
        // Each underlayer is restored before its marker is destroyed so the body's native state is
        // reverted.
        foreach (var marker in VisualInstances<EddaWardrobeMarker>.Active.ToArray()) { marker.Underlayer?.Restore(); UnityEngine.Object.Destroy(marker.gameObject); }
    }
    /// <summary>
    /// Unlike Clear, this also drops the loaded data and disposes the mesh factory.
    /// </summary>
    internal static void Dispose() { Clear(); data = null; failed = false; GarmentMeshFactory.Dispose(); }
}
