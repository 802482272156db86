/*
 * Hides the parts of a character's native body mesh that clothing covers, and can undo it. It
 * builds a copy of the mesh without the triangles whose three vertices all count as covered. It
 * also clones the body materials with empty chest and leg textures, and records the attachment
 * renderers so they can be hidden. Apply swaps these objects in and Restore swaps the native ones
 * back. Construction registers the instance in Active, and Dispose unregisters it and destroys
 * what it owns. A Harmony patch on UpdateVisuals restores an applied underlayer before the game's
 * update and reapplies it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FenraTro;

internal sealed class EddaUnderlayer : IDisposable
{
    /// <summary>
    /// Holds one underlayer per equipment. Dictionary.Add throws on a second registration for the
    /// same key, and the constructor's catch then destroys the new mesh and materials.
    /// </summary>
    internal static readonly Dictionary<VisEquipment, EddaUnderlayer> Active = new();

    private readonly VisEquipment equipment;
    private readonly SkinnedMeshRenderer body;
    private readonly Mesh original;
    private readonly Mesh masked;
    private readonly Material[] originalMaterials, ownedMaterials;
    /// <summary>
    /// These are triangle counts summed over all submeshes. Protected triangles are counted before
    /// and after masking.
    /// </summary>
    private readonly int removed, total, protectedBefore, protectedAfter;
    /// <summary>
    /// Maps each attachment renderer to the enabled state it had when first seen, which Restore
    /// puts back.
    /// </summary>
    private readonly Dictionary<Renderer, bool> renderers = new();
    /// <summary>
    /// Holds a copy of each submesh's index array, so Status can confirm that the shared native
    /// mesh was never edited.
    /// </summary>
    private readonly int[][] originalIndices;
    private readonly bool feetProtected;
    private readonly string policy;
    private bool applied;

    internal EddaUnderlayer(
        SkinnedMeshRenderer target,
        Transform visual,
        VisEquipment equipment,
        Func<Vector3, KeyValuePair<string, float>[], bool> coverage = null,
        bool allowCoveredFeet = false,
        string policyName = "Edda torso/legs"
    )
    {
        feetProtected = !allowCoveredFeet;
        policy = policyName;
        this.equipment = equipment;
        body = target;
        original = body.sharedMesh;
        originalMaterials = body.sharedMaterials;
        // Vertices and bone weights can only be read from a readable mesh, and the clone must be
        // built from them.
        if (!original.isReadable || equipment == null)
        {
            throw new InvalidOperationException("Actual native body/underlayer is not available for a reversible mask.");
        }
        Vector3[] vertices = original.vertices;
        BoneWeight[] weights = original.boneWeights;
        // Moves body-local vertices into the visual root's local space, so coverage rules test
        // coordinates relative to the character root.
        var map = visual.worldToLocalMatrix * body.transform.localToWorldMatrix;
        if (weights.Length != vertices.Length)
        {
            throw new System.IO.InvalidDataException("Native body weights are missing.");
        }
        var covered = new bool[vertices.Length];
        var protectedVertex = new bool[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            BoneWeight weight = weights[i];
            // All four influence slots are passed on, including zero-weight slots with whatever
            // bone they index.
            int[] boneIndices = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
            float[] values = { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
            var influences = Enumerable.Range(0, 4).Select(
                j => new KeyValuePair<string, float>(body.bones[boneIndices[j]].name, values[j])
            ).ToArray();
            Vector3 vertex = map.MultiplyPoint3x4(vertices[i]);
            covered[i] = coverage == null
                ? BodyCoverageRules.EddaCovered(vertex.x, vertex.y, vertex.z, influences)
                : coverage(vertex, influences);
            // A vertex is protected when any bone with positive weight is Head or Neck, or has a
            // name containing Hand, Arm or Shoulder. Foot and Toe also count unless covered feet
            // are allowed. The name checks are case-sensitive.
            protectedVertex[i] = influences.Any(
                b => b.Value > 0f
                    && (
                        b.Key == "Head" || b.Key == "Neck"
                        || b.Key.Contains("Hand") || b.Key.Contains("Arm")
                        || b.Key.Contains("Shoulder")
                        || (feetProtected && (b.Key.Contains("Foot") || b.Key.Contains("Toe")))
                    )
            );
        }
        // Triangle edits go into this clone, so the original shared mesh stays untouched.
        masked = UnityEngine.Object.Instantiate(original);
        masked.name = coverage == null ? "RB_EddaCoveredBody" : "RB_YrsaCoveredBody";
        originalIndices = Enumerable.Range(0, original.subMeshCount).Select(s => original.GetTriangles(s)).ToArray();
        var materials = new List<Material>();
        try
        {
            for (int subMesh = 0; subMesh < original.subMeshCount; subMesh++)
            {
                var triangles = originalIndices[subMesh];
                var updated = new List<int>();
                total += triangles.Length / 3;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // A single protected vertex is enough to make the whole triangle protected.
                    bool triangleProtected = protectedVertex[triangles[i]]
                        || protectedVertex[triangles[i + 1]]
                        || protectedVertex[triangles[i + 2]];
                    if (triangleProtected)
                    {
                        protectedBefore++;
                    }
                    // A triangle is dropped only when all three vertices are covered. If two are
                    // covered and one is not, the triangle is kept.
                    if (covered[triangles[i]] && covered[triangles[i + 1]] && covered[triangles[i + 2]])
                    {
                        removed++;
                        continue;
                    }
                    updated.Add(triangles[i]);
                    updated.Add(triangles[i + 1]);
                    updated.Add(triangles[i + 2]);
                    if (triangleProtected)
                    {
                        protectedAfter++;
                    }
                }
                masked.SetTriangles(updated, subMesh);
            }
            // The mask is rejected if it removes nothing, or more than 65% of triangles (with 1000
            // triangles, 651 removed fails). It is also rejected if any protected triangle was
            // dropped, which shows as protectedAfter falling below protectedBefore.
            if (removed == 0 || removed > total * 0.65f || protectedBefore != protectedAfter)
            {
                throw new InvalidOperationException("Conservative body-mask coverage needs review; the native mesh was not changed.");
            }
            foreach (Material source in originalMaterials)
            {
                materials.Add(new Material(source) { name = (coverage == null ? "RB_EddaUnderlayer_" : "RB_YrsaUnderlayer_") + source.name });
            }
            ownedMaterials = materials.ToArray();
            // Only the first cloned material gets the empty body and leg textures.
            var material = ownedMaterials[0];
            foreach (var (property, field) in new[] {
                ("_ChestTex", "m_emptyBodyTexture"), ("_ChestBumpMap", "m_emptyBodyBumpTexture"),
                ("_LegsTex", "m_emptyLegsTexture"), ("_LegsBumpMap", "m_emptyLegsBumpTexture")
            })
            {
                if (material.HasProperty(property))
                {
                    // Reads VisEquipment's non-public empty textures by reflection and puts them
                    // in place of any chest or leg armour texture.
                    material.SetTexture(property, (Texture)AccessTools.Field(typeof(VisEquipment), field).GetValue(equipment));
                }
            }
            foreach (string metalProperty in new[] { "_ChestMetal", "_LegsMetal" })
            {
                if (material.HasProperty(metalProperty))
                {
                    // Clears the metal maps so that no armour metal shading remains on the bare
                    // body.
                    material.SetTexture(metalProperty, null);
                }
            }
            // Attachments are captured before registration, so a failure here leaves Active
            // unchanged.
            CaptureAttachments();
            Active.Add(equipment, this);
        }
        catch
        {
            // The list may hold only the materials cloned so far. The exception is rethrown after
            // cleanup.
            UnityEngine.Object.Destroy(masked);
            foreach (var owned in materials)
            {
                UnityEngine.Object.Destroy(owned);
            }
            throw;
        }
    }

    internal bool Applied => applied;

    /// <summary>
    /// Attachment renderers that have since been destroyed count as restored.
    /// </summary>
    internal bool Restored =>
        !applied
        && body.sharedMesh == original
        && body.sharedMaterials.SequenceEqual(originalMaterials)
        && renderers.All(r => r.Key == null || r.Key.enabled == r.Value);

    /// <summary>
    /// Gathers renderers under the chest and leg item instances by reflection. A field that is not
    /// a List of GameObject is skipped.
    /// </summary>
    private void CaptureAttachments()
    {
        foreach (string field in new[] { "m_chestItemInstances", "m_legItemInstances" })
        {
            var attachmentsField = AccessTools.Field(typeof(VisEquipment), field);
            if (attachmentsField.GetValue(equipment) is not List<GameObject> attachments)
            {
                continue;
            }
            foreach (var gameObject in attachments.Where(g => g != null))
            {
                foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already recorded keep their first state. A capture made while they
                    // are hidden therefore does not record them as disabled.
                    if (!renderers.ContainsKey(renderer))
                    {
                        renderers.Add(renderer, renderer.enabled);
                    }
                }
            }
        }
    }

    internal void Apply()
    {
        if (applied)
        {
            return;
        }
        // If something else replaced the body mesh, the stored original no longer matches and
        // applying would overwrite it.
        if (body.sharedMesh != original)
        {
            throw new InvalidOperationException("Native body changed; wardrobe must be rebuilt.");
        }
        for (int i = 0; i < ownedMaterials.Length; i++)
        {
            // Copies the current skin colour into each clone, so tone changes made since
            // construction carry over.
            if (ownedMaterials[i].HasProperty("_SkinColor"))
            {
                // Keep the skin colour of the original material rather than
                // owning an independent tone.
                ownedMaterials[i].SetColor("_SkinColor", originalMaterials[i].GetColor("_SkinColor"));
            }
        }
        // Picks up attachments that were rebuilt since the last capture.
        CaptureAttachments();
        body.sharedMesh = masked;
        body.sharedMaterials = ownedMaterials;
        foreach (Renderer renderer in renderers.Keys)
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
        applied = true;
    }

    /// <summary>
    /// The mesh and materials are put back only if they are still the ones this instance installed.
    /// Replacements made by other code are left alone.
    /// </summary>
    internal void Restore()
    {
        if (!applied)
        {
            return;
        }
        if (body != null)
        {
            if (body.sharedMesh == masked)
            {
                body.sharedMesh = original;
            }
            if (body.sharedMaterials.SequenceEqual(ownedMaterials))
            {
                body.sharedMaterials = originalMaterials;
            }
        }
        foreach (var row in renderers)
        {
            if (row.Key != null)
            {
                row.Key.enabled = row.Value;
            }
        }
        applied = false;
    }

    /// <summary>
    /// Reports diagnostics. When applied, attachment visibility is expected to be off; otherwise
    /// each renderer is expected at its recorded state.
    /// </summary>
    internal object Status() => new
    {
        applied, policy, feetProtected,
        actualMesh = body.sharedMesh.name,
        actualMaskInstalled = body.sharedMesh == masked,
        actualMaterialsInstalled = body.sharedMaterials.SequenceEqual(ownedMaterials),
        nativeAttachmentVisibilityMatches = renderers.All(r => r.Key == null || r.Key.enabled == (!applied && r.Value)),
        originalTriangles = total, maskedTriangles = total - removed,
        removedTriangles = removed,
        hiddenNativeRenderers = renderers.Count,
        sharedNativeMeshUnmodified = Enumerable.Range(0, original.subMeshCount)
            .All(s => original.GetTriangles(s).SequenceEqual(originalIndices[s])),
        protectedSkinTrianglesBefore = protectedBefore, protectedSkinTrianglesAfter = protectedAfter
    };

    /// <summary>
    /// Restore runs first, so the native state is back before the owned mesh and materials are
    /// destroyed.
    /// </summary>
    public void Dispose()
    {
        Restore();
        Active.Remove(equipment);
        if (masked != null)
        {
            UnityEngine.Object.Destroy(masked);
        }
        if (ownedMaterials != null)
        {
            foreach (var material in ownedMaterials)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
internal static class EddaNativeVisualUpdate
{
    /// <summary>
    /// Only an applied underlayer is restored, so the game's visual update runs on the native mesh
    /// and materials. The instance then passes to Postfix through __state.
    /// </summary>
    private static void Prefix(VisEquipment __instance, out EddaUnderlayer __state)
    {
        __state = EddaUnderlayer.Active.TryGetValue(__instance, out var underlayer) && underlayer.Applied
            ? underlayer : null;
        __state?.Restore();
    }

    /// <summary>
    /// Reapplies after the update. Apply throws if the update replaced the body mesh.
    /// </summary>
    private static void Postfix(EddaUnderlayer __state) => __state?.Apply();
}
