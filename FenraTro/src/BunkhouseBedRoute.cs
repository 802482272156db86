/*
 * Reads a worker's claimed bed and accepts it as a bunk only if it is a "bed" prefab whose
 * construction string starts with "bed_". The travel postfix redirects a worker's trip home to the
 * bunkroom floor beside that bunk. The rest-order prefix lets a resting worker in inn mode,
 * holding a matching join marker and a claimed bunk, clear its tavern timer and skip the original
 * schedule update.
 */
namespace FenraTro;

using HarmonyLib;
using UnityEngine;

/// <summary>Route a worker heading home to the bunkroom floor beside its claimed bunk.</summary>
[HarmonyPatch(typeof(ValheimNpc.VikingNpc), nameof(ValheimNpc.VikingNpc.NeedsTravel))]
internal static class BunkhouseBedRoute
{
    /// <summary>
    /// Bound delegate to the worker's non-public bed-id getter.
    /// </summary>
    private static readonly System.Func<ValheimNpc.VikingNpc, ZDOID> BedId =
        AccessTools.MethodDelegate<System.Func<ValheimNpc.VikingNpc, ZDOID>>(
            AccessTools.Method(typeof(ValheimNpc.VikingNpc), "GetBedId"));

    /// <summary>A worker's own claimed bed when it is a constructed bunk.</summary>
    internal static ZDO ClaimedBunk(ValheimNpc.VikingNpc worker)
    {
        var id = BedId(worker);
        var bed = ZDOMan.instance.GetZDO(id);
        // Returns null for a missing record, another prefab, or a construction string not starting
        // with "bed_".
        return bed == null ||
            bed.GetPrefab() != StringExtensionMethods.GetStableHashCode("bed") ||
            !bed.GetString("rb_b04_construction", "")
                .StartsWith("bed_", System.StringComparison.Ordinal)
            ? null
            : bed;
    }

    private static void Postfix(ValheimNpc.VikingNpc __instance,
        bool __result, ref Vector3 anchor, ref float arrive)
    {
        // Applies only when travel is needed, the arrival radius is at most 1.1, and the checks
        // pass.
        if (!__result || arrive > 1.1f || !Plugin.VersionsValid ||
            !Plugin.TestWorld || !__instance.NetView.IsValid()) return;
        // Only the trip to the worker's home anchor is adjusted.
        if ((__instance.NetView.GetZDO().GetVec3("vnpc_home", Vector3.zero) - anchor).sqrMagnitude > 0.04f)
            return;
        var bed = ClaimedBunk(__instance);
        if (bed == null) return;
        var model = bed.GetString("rb_b04_construction", "");
        int side;
        // bed_1 and bed_3 aim to the bed's right (+1), bed_2 and bed_4 to its left (-1); other
        // models keep the original target.
        if (model == "bed_1" || model == "bed_3") side = 1;
        else if (model == "bed_2" || model == "bed_4") side = -1;
        else return;
        // Aim at the bunkroom floor beside this bunk.
        if (!Physics.Raycast(bed.GetPosition() + bed.GetRotation() * Vector3.right * side * 1.1f
            + Vector3.up * 0.3f, Vector3.down, out var hit, 1f,
            LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)) return;
        // The hit piece's record must count as bunkroom floor; otherwise the original anchor
        // stays.
        if (!BunkhouseConstruction.IsBunkroomFloor(hit.collider.GetComponentInParent<ZNetView>()?.GetZDO()))
            return;
        anchor = hit.point;
        // A tighter arrival radius than the 1.1 limit, so the worker stops close to the bunk.
        arrive = 0.35f;
    }
}

/// <summary>Imported bunks are also valid rest, not merely movement, venues.</summary>
[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "UpdateTavernSchedule")]
internal static class BunkhouseRestOrder
{
    private static bool Prefix(ValheimNpc.VikingNpc __instance, ref float ___m_tavernUntil)
    {
        // Every other case runs the original schedule update.
        if (!Plugin.VersionsValid || !Plugin.TestWorld || !__instance.NetView ||
            !__instance.NetView.IsOwner() || !__instance.IsResting() ||
            __instance.GetMode() != ValheimNpc.VikingMode.Inn) return true;
        var joinMarker = __instance.NetView.GetZDO().GetLong("vnpc_join_after_rest", 0L);
        // The marker must equal this worker's owner id, and a bunk must be claimed.
        if (joinMarker == 0L || joinMarker != __instance.GetOwnerId() ||
            BunkhouseBedRoute.ClaimedBunk(__instance) == null) return true;
        // Zeroing the tavern timer and returning false skips the original update for this call.
        ___m_tavernUntil = 0f;
        return false;
    }
}
