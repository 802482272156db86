/*
 * Inspects a box-shaped area before construction, counting the trees that would need clearing and
 * reporting whether anything else blocks it. Overlap gathers non-trigger colliders on every layer
 * except viewblock. Trees resolves each collider to its owning object, counts distinct trees and
 * logs, and optionally counts the two small wild beech prefabs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenraTro;
internal static class ConstructionClearing
{
    static readonly int ObstructionLayers = ~LayerMask.GetMask("viewblock");
    internal static Collider[] Overlap(Vector3 centre, Vector3 half) =>
        Physics.OverlapBox(centre, half, Quaternion.identity, ObstructionLayers, QueryTriggerInteraction.Ignore);
    internal static Destructible WildBeech(Collider collider)
    {
        var destructible = collider.GetComponentInParent<Destructible>(); if (!destructible) return null;
        var prefab = Utils.GetPrefabName(destructible.gameObject);
        return prefab == "Beech_small1" || prefab == "Beech_small2" ? destructible : null;
    }
    internal static int Trees(Vector3 centre, Vector3 half, string projectTag, bool includeWildBeech = false)
    {
        // A set is used because one tree often has several colliders. Two colliders of one
        // TreeBase plus one TreeLog count as 2.
        var found = new HashSet<Component>();
        foreach (var collider in Overlap(centre, half))
        {
            var piece = collider.GetComponentInParent<Piece>();
            if (piece != null)
            {
                var view = piece.GetComponent<ZNetView>();
                // Any building piece blocks the area with -1, unless it carries the given project
                // tag on a valid network object.
                if (projectTag == null || view == null || !view.IsValid() || view.GetZDO().GetString(projectTag, "") == "") return -1;
                continue;
            }
            // Terrain, characters and dropped items never block and are never counted.
            if (collider.GetComponentInParent<Heightmap>() != null || collider.GetComponentInParent<Character>() != null || collider.GetComponentInParent<ItemDrop>() != null) continue;
            Component component = collider.GetComponentInParent<TreeBase>();
            if (component == null) component = collider.GetComponentInParent<TreeLog>();
            if (component == null && includeWildBeech) component = WildBeech(collider);
            if (component != null) found.Add(component);
            else
            {
                var layer = LayerMask.LayerToName(collider.gameObject.layer);
                // Any other destructible, or a collider on a solid or default layer, blocks the
                // area with -1.
                if (collider.GetComponentInParent<Destructible>() != null || layer == "static_solid" || layer == "Default" || layer == "Default_small" || layer == "blocker") return -1;
            }
        }
        return found.Count;
    }
}
