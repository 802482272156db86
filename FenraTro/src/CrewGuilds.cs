/*
 * Polls a crew roster in the ValheimNpc assembly through reflection and keeps the latest snapshot
 * of the local player's hired crew, plus a payroll line per member. Tick is called repeatedly and
 * resets whenever the world or player changes. It keeps at most one request in flight, starts one
 * at most every 5 seconds, and abandons a request after 15 seconds with a 10-second backoff.
 * Replies are applied only if generation, world and player still match the request, so late
 * replies after Reset or a newer request are dropped. Read copies each reflected row into a
 * CrewMember with localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FenraTro
{
    sealed class CrewMember
    {
        internal string Id, Name, Role, Place, State;
        internal int Level, Severity, Loyalty;
        internal float Health, MaxHealth;
        internal bool Worker;
    }
    sealed class CrewSource
    {
        readonly Type roster = AccessTools.TypeByName("ValheimNpc.Roster");
        internal CrewMember[] Members = Array.Empty<CrewMember>();
        internal string Status = "Loading crew…";
        internal float UpdatedAt;
        long world, playerId;
        /// <summary>
        /// generation rises on each request and Reset, and each callback compares it against its
        /// captured value; pendingId is the key CancelPending removes from the roster's s_pending.
        /// </summary>
        int generation, pendingId;
        bool pending;
        float requestedAt, next;
        internal void Reset()
        {
            CancelPending();
            generation++;
            world = playerId = 0;
            Members = Array.Empty<CrewMember>();
            Status = "Loading crew…";
            UpdatedAt = next = 0f;
        }
        void CancelPending()
        {
            if (pendingId != 0)
                ((System.Collections.IDictionary)AccessTools.Field(roster, "s_pending")
                    .GetValue(null)).Remove(pendingId);
            pendingId = 0;
            pending = false;
        }
        internal void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || ZRoutedRpc.instance == null) return;
            long currentWorld = ZNet.instance.GetWorldUID();
            long currentPlayer = player.GetPlayerID();
            if (world != currentWorld || playerId != currentPlayer)
            {
                Reset();
                world = currentWorld; playerId = currentPlayer;
            }
            // Timeout: the last Members are kept, and the next poll waits 10 seconds.
            if (pending && Time.unscaledTime - requestedAt > 15f)
            {
                CancelPending();
                Status = "Crew update unavailable — showing last report";
                next = Time.unscaledTime + 10f;
            }
            if (pending || Time.unscaledTime < next) return;
            pending = true;
            requestedAt = Time.unscaledTime;
            // Measured from the request, so after a fast reply the next poll still waits the rest
            // of 5 seconds.
            next = requestedAt + 5f;
            int expected = ++generation;
            try
            {
                var method = AccessTools.Method(roster, "Request");
                // The callback is the second parameter of Request, a generic delegate with one
                // type argument; the expression tree builds a delegate of exactly that type,
                // forwarding its argument as object to apply.
                Type callbackType = method.GetParameters()[1].ParameterType;
                var callbackArg = System.Linq.Expressions.Expression.Parameter(
                    callbackType.GetGenericArguments()[0]);
                Action<object> apply = rows =>
                {
                    if (generation != expected || Player.m_localPlayer == null ||
                        ZNet.instance == null || ZNet.instance.GetWorldUID() != currentWorld ||
                        Player.m_localPlayer.GetPlayerID() != currentPlayer) return;
                    // Sorted by name, case-insensitively.
                    Members = ((System.Collections.IEnumerable)rows).Cast<object>()
                        .Select(Read).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                    UpdatedAt = Time.unscaledTime;
                    Status = Members.Length == 0 ? "No hired crew yet" : "Latest crew report";
                    pending = false;
                    pendingId = 0;
                };
                Delegate callback = System.Linq.Expressions.Expression.Lambda(callbackType,
                    System.Linq.Expressions.Expression.Invoke(
                        System.Linq.Expressions.Expression.Constant(apply),
                        System.Linq.Expressions.Expression.Convert(callbackArg, typeof(object))),
                    callbackArg).Compile();
                method.Invoke(null, new object[] { player, callback });
                // If the callback already ran synchronously, pending is false and nothing needs
                // tracking.
                if (pending) pendingId = (int)AccessTools.Field(roster, "s_nextRequest").GetValue(null);
            }
            catch (Exception e)
            {
                CancelPending();
                Status = "Crew update unavailable";
                Plugin.Instance.LogWarning(e.GetBaseException().Message);
            }
        }
        static CrewMember Read(object row)
        {
            // V reads a field by name from the row; S localizes a string field, treating null as
            // empty.
            object V(string name) => AccessTools.Field(row.GetType(), name).GetValue(row);
            string S(string name) => Localization.instance.Localize((string)V(name) ?? "");
            return new CrewMember
            {
                Id = V("Id").ToString(), Name = S("Name"), Role = S("Role"),
                Place = S("Place"), State = S("State"), Level = (int)V("Level"),
                Severity = (int)V("Severity"), Loyalty = (int)V("Loyalty"),
                Worker = (bool)V("Worker"), Health = (float)V("Health"),
                MaxHealth = (float)V("MaxHealth")
            };
        }
        internal static string PayrollDetails(CrewMember member)
        {
            // Returns an empty string outside the test world, with invalid versions, or with no
            // local player.
            if (!Plugin.TestWorld || !Plugin.VersionsValid || !Player.m_localPlayer) return "";
            long owner = Player.m_localPlayer.GetPlayerID();
            // Matches the NPC owned by the local player whose ZDO id string equals the member's
            // Id.
            ValheimNpc.VikingNpc npc = ValheimNpc.VikingNpc.All.FirstOrDefault(v =>
                v && v.NetView && v.NetView.IsValid() && v.GetOwnerId() == owner &&
                v.NetView.GetZDO().m_uid.ToString() == member.Id);
            if (!npc || !(bool)ChapterRuntime.Call(npc, "PaysWage")) return "";
            int arrears = (int)ChapterRuntime.Call(npc, "WageArrears");
            int rate = WorkerWorkplace.DailyWage;
            // Multiplied as long; e.g. 3 days at a rate of 10 gives "30 Coins owed (3 days)".
            string status = arrears == 0 ? "Paid up" :
                $"{(long)arrears * rate} Coins owed ({arrears} {(arrears == 1 ? "day" : "days")})";
            // The leading newline lets callers append this line to other member text.
            return $"\nPayroll: {rate} Coins per game day · {status}";
        }
    }
}
