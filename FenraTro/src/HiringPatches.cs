/*
 * Harmony patches send hiring, pricing, job and role changes on tagged VikingNpc instances through
 * the plugin's own checks and HiringNetwork, and each tag-checking prefix returns true for
 * untagged NPCs so their original methods run. Local calls such as Hire, SetJobs and SetRole are
 * diverted into HiringNetwork. The matching RPC handlers let the original run only after sender
 * authorization plus a permit or ownership check. Separate code gates the Greenward trial turn-in
 * to the local test host, and PilotStorage redirects saves into a pilot folder when a launch flag
 * is present.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FenraTro;

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "Hire")]
internal static class HirePatch {
  /// <summary>
  /// VeryHigh priority orders this prefix ahead of lower-priority prefixes on Hire; for tagged NPCs
  /// it hands the whole hire to HiringNetwork.Begin and returns false so the original Hire body
  /// never runs.
  /// </summary>
  [HarmonyPriority(Priority.VeryHigh)]
  static bool Prefix(ValheimNpc.VikingNpc __instance, Player player, bool promise) {
    if (!Plugin.Tagged(__instance)) return true;
    HiringNetwork.Begin(__instance, player, promise);
    return false;
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "RPC_Hire")]
internal static class HireRpcPatch {
  /// <summary>
  /// The original handler runs for tagged NPCs only when the sender is authorized for playerId and
  /// Plugin.Permits holds an entry for this NPC equal to playerId; a missing entry or a different
  /// id drops the RPC.
  /// </summary>
  [HarmonyPriority(Priority.VeryHigh)]
  static bool Prefix(ValheimNpc.VikingNpc __instance, long sender, long playerId) =>
    !Plugin.Tagged(__instance) ||
    (Plugin.AuthorizedRpc(__instance, sender, playerId) &&
     Plugin.Permits.TryGetValue(__instance, out long id) && id == playerId);
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "GetHireCostFor")]
internal static class QuotePatch {
  /// <summary>
  /// Tagged NPCs cost the fixed guild price; GetHireCost and the hover text quote the same price.
  /// </summary>
  static bool Prefix(ValheimNpc.VikingNpc __instance, ref int __result) {
    if (!Plugin.Tagged(__instance)) return true;
    __result = HiringPolicy.Price;
    return false;
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "GetHireCost")]
internal static class BaseQuotePatch {
  static bool Prefix(ValheimNpc.VikingNpc __instance, ref int __result) =>
    Quote(__instance, ref __result);

  /// <summary>
  /// Tagged NPCs get HiringPolicy.Price with the original skipped; untagged ones return true so the
  /// base cost is computed.
  /// </summary>
  internal static bool Quote(ValheimNpc.VikingNpc npc, ref int result) {
    if (!Plugin.Tagged(npc)) return true;
    result = HiringPolicy.Price;
    return false;
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "IsHermit")]
internal static class GuildApplicantRolePatch {
  /// <summary>
  /// Only turns a true result into false, and only in the test world for tagged NPCs; every other
  /// case keeps the original result.
  /// </summary>
  static void Postfix(ValheimNpc.VikingNpc __instance, ref bool __result) {
    if (__result && Plugin.TestWorld && Plugin.Tagged(__instance)) __result = false;
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "Interact")]
internal static class InteractionPatch {
  static bool Prefix(ValheimNpc.VikingNpc __instance, Humanoid user, bool hold, ref bool __result) {
    // Hired NPCs and hold interactions skip the check entirely. A null refusal lets the original
    // Interact proceed; any other string is shown to the player, and setting __result to true
    // reports the interaction as handled without running the original.
    if (!Plugin.Tagged(__instance) || __instance.IsHired() || hold) return true;
    // A user that is not a Player yields null here, and that null is passed on to Check and Say as
    // is.
    var p = user as Player;
    string refusal = Plugin.Check(__instance, p, false);
    if (refusal == null) return true;
    Plugin.Say(p, refusal);
    __result = true;
    return false;
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "GetHoverText")]
internal static class HoverPatch {
  static void Postfix(ValheimNpc.VikingNpc __instance, ref string __result) {
    if (Plugin.Tagged(__instance))
      __result += string.Format("\n<color=#9ad77b>Greenward specialist — Apprentice required; {0} Coins</color>",
        HiringPolicy.Price);
  }
}

// Any existing employer or work-order confirmation already owns the reported
// ZDO and ledger. Do not leave a second protocol mutating beneath that owner.
[HarmonyPatch]
internal static class SpecialistOwnershipShortcutPatch {
  /// <summary>
  /// Each of the three names is resolved on VikingNpc and patched with the same prefix, which
  /// blocks the method for tagged NPCs.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods() =>
    new[] { "JoinPlayer", "HandTo", "RPC_TraderInvite" }
      .Select(n => AccessTools.Method(typeof(ValheimNpc.VikingNpc), n));
  static bool Prefix(ValheimNpc.VikingNpc __instance) => !Plugin.Tagged(__instance);
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "RPC_SetJobs")]
internal static class JobRpcPatch {
  static bool Prefix(ValheimNpc.VikingNpc __instance, long sender, long playerId, string raw) {
    if (!Plugin.Tagged(__instance)) return true;
    bool owns = __instance.GetOwnerId() == playerId;
    // Only an empty raw string or "1" is accepted; any other value is rejected even from the owner
    // with a valid sender.
    bool supported = raw == "" || raw == "1";
    return (Plugin.AuthorizedRpc(__instance, sender, playerId) ||
            HiringNetwork.Employer(__instance, sender, playerId)) &&
      owns && supported;
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "SetJobs")]
internal static class SpecialistJobsPatch {
  static bool Prefix(ValheimNpc.VikingNpc __instance, Player player, List<ValheimNpc.VikingJob> jobs) {
    if (!Plugin.Tagged(__instance)) return true;
    // An empty list counts as apprentice because All is true on no items; null never does, and any
    // job other than Woodcutting fails.
    bool apprentice = jobs != null && jobs.Count <= 1 &&
      jobs.All(j => j == ValheimNpc.VikingJob.Woodcutting);
    // WorkOrder's return value decides whether the original SetJobs runs. For example, a list
    // holding one Woodcutting gives true, while two Woodcutting entries give false because Count
    // is 2.
    return HiringNetwork.WorkOrder(__instance, player, apprentice);
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "SetRole")]
internal static class SpecialistRolePatch {
  static bool Prefix(ValheimNpc.VikingNpc __instance, Player player, bool worker) {
    if (!Plugin.Tagged(__instance)) return true;
    // worker is passed straight through as the apprentice flag.
    return HiringNetwork.WorkOrder(__instance, player, worker);
  }
}

[HarmonyPatch(typeof(ValheimNpc.VikingNpc), "RPC_SetRole")]
internal static class RoleRpcPatch {
  static bool Prefix(ValheimNpc.VikingNpc __instance, long sender, long playerId, bool worker) {
    if (!Plugin.Tagged(__instance)) return true;
    bool owns = __instance.GetOwnerId() == playerId;
    // Unlike the local SetRole path, the RPC passes only when worker is true, so worker false is
    // dropped for tagged NPCs regardless of sender or ownership.
    return worker &&
      (Plugin.AuthorizedRpc(__instance, sender, playerId) ||
       HiringNetwork.Employer(__instance, sender, playerId)) && owns;
  }
}

[HarmonyPatch]
internal static class PilotTurnInPatch {
  static MethodBase TargetMethod() =>
    AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService"),
      "TurnInInternal");
  static bool Prefix(object ctx, TravsServerNPCs.Shared.QuestDef q,
                     ref string why, ref bool __result) {
    if (q.Id != "rb_hiring_greenward_trial") return true;
    var bridge = TravBridge.Context();
    // For the Greenward trial, the original runs only when the local player is host, the world is
    // the test world, versions are valid, a bridge context exists, the Peer field of ctx equals
    // this ZNet UID, and its Data field is the very instance TravBridge.Data returns.
    bool local = Plugin.HostPlayer(Player.m_localPlayer) &&
      Plugin.TestWorld && Plugin.VersionsValid &&
      bridge != null &&
      (long)AccessTools.Field(ctx.GetType(), "Peer").GetValue(ctx) == ZNet.GetUID() &&
      ReferenceEquals(AccessTools.Field(ctx.GetType(), "Data").GetValue(ctx),
                      TravBridge.Data());
    if (local) return true;
    why = "The Greenward hiring pilot is available only to the local RPGTest host.";
    __result = false;
    return false;
  }
  /// <summary>
  /// Also runs when the prefix skipped the original, but __result is then false, so saving happens
  /// only after a successful trial turn-in outside diagnostic testing.
  /// </summary>
  static void Postfix(TravsServerNPCs.Shared.QuestDef q, bool __result) {
    if (__result && q.Id == "rb_hiring_greenward_trial" && !Diagnostics.Testing) TravBridge.Save();
  }
}

// Physically isolates the disposable Chapter I world before game save discovery.
internal static class PilotStorage {
  internal static bool Active { get; private set; }

  /// <summary>
  /// Returns null and leaves Active false without the -rb-pilot-local flag. With the flag, it
  /// either throws or redirects the save path and sets Active, which must happen before Harmony
  /// patching so PilotCloudStoragePatch.Prepare sees it.
  /// </summary>
  internal static string Initialize() {
    // The install marker, root, and Saves-folder guard still protect production.
    string[] arguments = System.Environment.GetCommandLineArgs();
    if (System.Array.IndexOf(arguments, "-rb-pilot-local") < 0) return null;
    // Example: a root path of P/Client/BepInEx gives client P/Client and root P, which must hold
    // pilot-install.json; saves becomes P/Saves.
    var client = System.IO.Directory.GetParent(BepInEx.Paths.BepInExRootPath);
    var root = client?.Parent;
    if (root == null || !string.Equals(client.Name, "Client", System.StringComparison.OrdinalIgnoreCase) ||
        !System.IO.File.Exists(System.IO.Path.Combine(root.FullName, "pilot-install.json")))
      throw new System.InvalidOperationException(
        "Launch the staged Chapter I client from its pilot directory.");
    string saves = System.IO.Path.Combine(root.FullName, "Saves");
    // A missing -savedir flag or value throws, as does a Saves folder that does not exist or a
    // path that differs from it other than by letter case.
    int saveArg = System.Array.IndexOf(arguments, "-savedir");
    if (saveArg < 0 || saveArg + 1 >= arguments.Length ||
        !System.IO.Directory.Exists(saves) ||
        !string.Equals(System.IO.Path.GetFullPath(arguments[saveArg + 1]), saves,
                       System.StringComparison.OrdinalIgnoreCase))
      throw new System.InvalidOperationException(
        "The save directory must match this pilot's Saves folder.");
    Utils.SetSaveDataPath(saves);
    Active = true;
    return saves;
  }
}
