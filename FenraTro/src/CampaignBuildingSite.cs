using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FenraTro;

/// <summary>Keeps settlement constructions out of the three stones' sanctuary during campaigns.</summary>
internal static class CampaignBuildingSite
{
    private static ZoneSystem mappedWorld;
    private static Vector3 stones;
    internal const string Reserved = "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent.";

    internal static bool Allowed(Vector3 at, float halfWidth, float halfDepth)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (!zs) return false;
        // Cached per ZoneSystem instance, so loading another world looks the stones up again; a
        // failed lookup is not cached and denies placement.
        if (mappedWorld != zs)
        {
            if (!zs.GetLocationIcon("StartTemple", out Vector3 found)) return false;
            stones = found;
            mappedWorld = zs;
        }
        // Gap from the stones to the nearest edge of the axis-aligned footprint. For example, a
        // centre 110 m away with half-width 12 leaves 98 m, which is refused.
        float dx = Mathf.Max(Mathf.Abs(at.x - stones.x) - halfWidth, 0f);
        float dz = Mathf.Max(Mathf.Abs(at.z - stones.z) - halfDepth, 0f);
        return dx * dx + dz * dz >= 100f * 100f;
    }

    /// <summary>
    /// Deposits do not reveal pieces, so an otherwise empty pending project
    /// may be surveyed again. A materialised plot remains the source of truth.
    /// </summary>
    internal static bool CanResurvey(ChapterState town, string project, ConstructionState plot) =>
        (plot is null or { Completed: false, Placed.Count: 0, Pending.Count: 0 })
        && !town.Contributions.Any(p => p.Key.StartsWith(project + ":", System.StringComparison.Ordinal) && p.Value > 0)
        && town.Pending?.Target != "project:" + project && town.Pending?.Target != project
        && !town.Deposits.Transfers.Values.Any(t => t.Target == project && ContributionRules.Pending(t));
}
