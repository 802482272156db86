// Stand-in for the hireable-workers mod's crew roster, roster panel and player reputation (ValheimNpc).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public sealed class RosterEntry
    {
        public ZDOID Id;
        public string Name, Role, Place, State;
        public int Level, Severity, Loyalty;
        public bool Worker;
        public float Health, MaxHealth;
    }

    // A crew report for one employer: every saved Viking the player has hired.
    public static class Roster
    {
        private static readonly Dictionary<int, Action<List<RosterEntry>>> s_pending = new Dictionary<int, Action<List<RosterEntry>>>();
        private static int s_nextRequest;

        public static void Request(Player player, Action<List<RosterEntry>> callback)
        {
            if (!player || callback == null) return;
            int id = ++s_nextRequest;
            s_pending[id] = callback;
            // The records live in this peer's world, so the answer comes at once.
            Answer(id, Build(player.GetPlayerID()));
        }

        private static void Answer(int id, List<RosterEntry> rows)
        {
            if (!s_pending.TryGetValue(id, out var callback)) return;
            s_pending.Remove(id);
            callback(rows);
        }

        private static List<RosterEntry> Build(long owner)
        {
            var rows = new List<RosterEntry>();
            if (owner == 0L || ZDOMan.instance == null) return rows;
            foreach (var zdo in VikingNpc.SavedVikings())
            {
                if (zdo.GetLong(VikingNpc.OwnerIdKey, 0L) != owner) continue;
                var live = VikingNpc.All.FirstOrDefault(n => n && n.NetView && n.NetView.IsValid() && n.NetView.GetZDO() == zdo);
                bool worker = zdo.GetBool(VikingNpc.WorkerKey, false);
                bool downed = zdo.GetBool(VikingNpc.DownedKey, false);
                var jobs = VikingNpc.JobsOf(zdo);
                int arrears = live ? live.Arrears : 0;
                rows.Add(new RosterEntry
                {
                    Id = zdo.m_uid,
                    Name = VikingNpc.NameOf(zdo),
                    Role = worker ? (jobs.Count == 0 ? "Worker" : string.Join(", ", jobs)) : "Companion",
                    Place = zdo.GetBool(VikingNpc.HasBaseKey, false) ? zdo.GetString(VikingNpc.BaseNameKey, "Settlement") : "No settlement",
                    State = downed ? "Downed" : !live ? "Away" : live.IsSleeping() ? "Sleeping" : live.IsWorking() ? "Working" : arrears > 0 ? "Unpaid" : "Idle",
                    Severity = downed ? 2 : arrears > 0 ? 1 : 0,
                    Level = Math.Max(1, zdo.GetInt(VikingNpc.LevelKey, 1)),
                    Loyalty = zdo.GetInt(VikingNpc.LoyaltyKey, 50),
                    Worker = worker,
                    Health = Health(live, false),
                    MaxHealth = Health(live, true)
                });
            }
            return rows;
        }

        private static float Health(VikingNpc npc, bool max)
        {
            var body = npc ? npc.Character : null;
            if (!body) return 0f;
            float health = body.GetHealth(), share = body.GetHealthPercentage();
            return !max ? health : share > 0f ? health / share : 0f;
        }
    }

    // The F6 roster window; this stand-in draws no window, so it is never open.
    public static class RosterPanel
    {
        public static bool IsOpen { get; internal set; }
    }

    // How the Vikings regard a player: below zero, none will work for them.
    public static class Reputation
    {
        internal const string Key = "vnpc_reputation";

        public static int Get(Player player)
        {
            if (!player || player.m_customData == null || !player.m_customData.TryGetValue(Key, out var text)) return 0;
            return int.TryParse(text, out int value) ? value : 0;
        }
    }
}
