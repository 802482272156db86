/*
 * Keeps a WorldStory's eight missions in a fixed chain, where a mission unlocks only once the one
 * before it has a completion time. Mission records are created lazily on first touch. A player
 * must be in Joined before Credit adds them to Contributors. Complete stamps the time and copies
 * joined contributors into Eligible, which RewardEligible then uses. Two Harmony patches on the
 * NPC assembly's downed-player type keep the local downed state reporting true and give the dying
 * local player a last hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraTro
{
    public sealed class StoryMission
    {
        public DateTime? CompletedUtc;
        public HashSet<string> Joined = new HashSet<string>(), Contributors = new HashSet<string>(), Eligible = new HashSet<string>(), Claims = new HashSet<string>();
    }
    public sealed class WatchDeath
    {
        public long ReportedOwner, RemovedOwner;
        public bool Confirmed { get { return ReportedOwner != 0 && ReportedOwner == RemovedOwner; } }
        public float MissingSince = -1f;
    }
    // Pure ownership rules so these contracts can be proved without game objects.
    public static class StoryRules
    {
        /// <summary>
        /// Order matters: each id's unlock depends on the id before it, and CompletedCount counts
        /// the unbroken prefix of finished ids.
        /// </summary>
        public static readonly string[] Ids = { "rb_01_arrivals", "rb_02_roof", "rb_03_charter", "rb_04_honest_work", "rb_05_share_burden", "rb_06_marks", "rb_07_grove", "rb_08_hearth" };
        public static bool IsStory(string id) { return Array.IndexOf(Ids, id) >= 0; }
        public static StoryMission Mission(WorldStory story, string id)
        {
            if (!IsStory(id)) throw new ArgumentException("Unknown world mission.");
            // Creates and stores an empty record on first access, so read paths such as
            // RewardEligible also add entries to story.Missions.
            StoryMission m; if (!story.Missions.TryGetValue(id, out m)) story.Missions[id] = m = new StoryMission();
            return m;
        }
        public static bool Done(WorldStory story, string id) { StoryMission m; return story != null && story.Missions.TryGetValue(id, out m) && m.CompletedUtc.HasValue; }
        /// <summary>
        /// The first id is always unlocked, and an unknown id gives false; for example
        /// rb_03_charter unlocks only when rb_02_roof is done.
        /// </summary>
        public static bool Unlocked(WorldStory story, string id) { var i = Array.IndexOf(Ids, id); return i >= 0 && (i == 0 || Done(story, Ids[i - 1])); }
        public static bool Credit(WorldStory story, string id, string player)
        {
            if (string.IsNullOrEmpty(player) || !Unlocked(story, id) || Done(story, id)) return false;
            // Only joined players count, and HashSet.Add returns false for a repeat, so crediting
            // the same player twice reports false the second time.
            var m = Mission(story, id); return m.Joined.Contains(player) && m.Contributors.Add(player);
        }
        public static bool Complete(WorldStory story, string id, DateTime now)
        {
            if (!Unlocked(story, id) || Done(story, id)) return false;
            // Eligible is taken at completion and stays fixed, because Credit refuses finished
            // missions.
            var m = Mission(story, id); m.CompletedUtc = now; m.Eligible.UnionWith(m.Contributors.Where(m.Joined.Contains)); return true;
        }
        public static bool RewardEligible(WorldStory story, string id, string player)
        {
            // Before completion contributors count; after it, only the Eligible snapshot does. A
            // player in Claims is never eligible.
            var m = Mission(story, id); return !m.Claims.Contains(player) && (m.CompletedUtc.HasValue ? m.Eligible.Contains(player) : m.Contributors.Contains(player));
        }
        public static bool RecordSapling(WorldStory story, string order, long creator, long plantTicks, int seed)
        {
            // Allows at most three saplings, and only on the replant branch with a nonempty order
            // matching the current one.
            if (story.GroveBranch != "replant" || string.IsNullOrEmpty(order) || order != story.GroveOrder || creator == 0 || plantTicks <= 0 || story.GrovePlants.Count >= 3) return false;
            // The entry is formatted culture-invariantly from creator, ticks and seed, so an
            // identical planting is rejected by the set.
            return story.GrovePlants.Add(FormattableString.Invariant($"beech:{creator}:{plantTicks}:{seed}"));
        }
        /// <summary>
        /// Stops at the first unfinished mission: if missions 1, 2 and 4 are done, the count is 2.
        /// </summary>
        public static int CompletedCount(WorldStory story) { return Ids.TakeWhile(id => Done(story, id)).Count(); }
        public static bool PersonalWork(IEnumerable<WorkerEvidence> workers, long owner) { return workers.Any(w => w.Owner == owner && w.Qualified && w.DepositedWood >= 10 && w.PaidDays > 0); }
    }
    // Keep the same wound alive during reconnect.
    [HarmonyLib.HarmonyPatch]
    static class WoundedReconnectClock
    {
        /// <summary>
        /// GetType with throwOnError true throws if the type is absent rather than returning null.
        /// </summary>
        internal readonly static Type Downed = typeof(ValheimNpc.VikingNpc).Assembly.GetType("ValheimNpc.PlayerDowned", true);
        static System.Reflection.MethodBase TargetMethod() { return HarmonyLib.AccessTools.PropertyGetter(Downed, "LocalDowned"); }
        /// <summary>
        /// Harmony fills ___s_downedPlayer from the patched type's field of that name. Unity's bool
        /// conversion is false for destroyed objects, so only a live player forces the getter to
        /// true.
        /// </summary>
        static void Postfix(Player ___s_downedPlayer, ref bool __result) { if ((bool)___s_downedPlayer) __result = true; }
    }
    [HarmonyLib.HarmonyPatch]
    static class WoundedReconnectDeath
    {
        static readonly HarmonyLib.AccessTools.FieldRef<Character, HitData> LastHit = HarmonyLib.AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        static System.Reflection.MethodBase TargetMethod() { return HarmonyLib.AccessTools.Method(WoundedReconnectClock.Downed, "Die", new[] { typeof(Player) }); }
        /// <summary>
        /// For the local player with no recorded last hit, an Undefined-type HitData is placed in
        /// m_lastHit before Die runs.
        /// </summary>
        static void Prefix(Player player) { if ((bool)player && player == Player.m_localPlayer && LastHit(player) == null) LastHit(player) = new HitData { m_hitType = HitData.HitType.Undefined }; }
    }
}
