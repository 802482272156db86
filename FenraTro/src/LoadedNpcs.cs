/*
 * Tracks every live NpcComponent in one shared set: a Harmony postfix on Awake adds each instance,
 * and a prefix on OnDestroy removes it before teardown runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using TravsServerNPCs.Npc;

namespace FenraTro
{
    // The complete set of loaded NPC components.
    [HarmonyPatch(typeof(NpcComponent))]
    internal static class LoadedNpcs
    {
        internal static readonly HashSet<NpcComponent> All = new HashSet<NpcComponent>();
        [HarmonyPatch("Awake")][HarmonyPostfix] static void Add(NpcComponent __instance) { All.Add(__instance); }
        [HarmonyPatch("OnDestroy")][HarmonyPrefix] static void Remove(NpcComponent __instance) { All.Remove(__instance); }
    }
}
