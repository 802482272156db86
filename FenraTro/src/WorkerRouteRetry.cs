/*
 * Gives a hired woodcutting or mining worker one fresh path search per target when Approach fails.
 * The postfix acts only when Approach returned false for the current loot target or task and the
 * worker looks stalled. It then records that key, so the same worker never retries the same target
 * twice. Resetting the AI's last path time and the approach progress fields lets the next attempt
 * start again from the worker's current spot.
 */
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimNpc;

namespace FenraTro
{
    [HarmonyPatch(typeof(VikingNpc), "Approach")]
    internal static class WorkerRouteRetry
    {
        private static readonly object Retried = new object();
        /// <summary>
        /// Weak tables keyed first by worker and then by target, so entries go away with the
        /// objects; the stored value is only a marker.
        /// </summary>
        private static readonly ConditionalWeakTable<VikingNpc, ConditionalWeakTable<object, object>> Workers = new ConditionalWeakTable<VikingNpc, ConditionalWeakTable<object, object>>();
        private static readonly Func<VikingNpc, bool> IsStuck = AccessTools.MethodDelegate<Func<VikingNpc, bool>>(AccessTools.Method(typeof(VikingNpc), "IsStuck"));
        private static readonly AccessTools.FieldRef<BaseAI, float> LastPathAttempt = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");

        private static void Postfix(VikingNpc __instance, bool __result, Vector3 surface, object key, object ___m_task,
            ItemDrop ___m_lootTarget, MonsterAI ___m_ai, ref float ___m_lootSince, ref float ___m_approachStuck, ref float ___m_approachBest, ref Vector3 ___m_approachBestPos)
        {
            if (__result || key == null)
                return;
            bool loot = key == ___m_lootTarget;
            if (!(loot || key == ___m_task))
                return;
            // Stalled means a loot target pursued for over 15 seconds, or an approach stuck value
            // above 5 with IsStuck confirming it.
            if (!((loot && Time.time - ___m_lootSince > 15f) || (___m_approachStuck > 5f && IsStuck(__instance))))
                return;
            if (!Plugin.VersionsValid || !Plugin.TestWorld || !__instance.NetView || !__instance.NetView.IsOwner() || !__instance.IsHired() || !__instance.IsWorker() || !___m_ai)
                return;
            VikingJob job = __instance.GetJob();
            if (job != VikingJob.Woodcutting && job != VikingJob.Mining)
                return;

            Vector3 from = __instance.transform.position;
            float remaining = Utils.DistanceXZ(from, surface);
            // Targets closer than 8 units on the XZ plane are left to the normal approach logic.
            if (remaining < 8f)
                return;
            ConditionalWeakTable<object, object> retries = Workers.GetOrCreateValue(__instance);
            if (retries.TryGetValue(key, out _))
                return;

            retries.Add(key, Retried);
            // The last path attempt is moved 6 seconds into the past, and best distance and
            // position are reset to where the worker stands now.
            LastPathAttempt(___m_ai) = Time.time - 6f;
            ___m_approachBestPos = from;
            ___m_approachBest = remaining;
            ___m_approachStuck = 0f;
            if (loot)
                ___m_lootSince = Time.time;
        }
    }
}
