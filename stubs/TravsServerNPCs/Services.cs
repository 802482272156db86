// Stand-in for Trav's Server NPCs services: quests, trading and admin placement, run on the server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TravsServerNPCs.Shared;
using UnityEngine;

namespace TravsServerNPCs.Server.Services
{
    // What a request hands back to the player's inventory.
    public class Effects
    {
        public List<ItemRecord> Give = new List<ItemRecord>();
        public List<string> Messages = new List<string>();
        internal void Refund(IEnumerable<ItemRecord> items)
        {
            if (items == null) return;
            foreach (ItemRecord i in items) if (i != null && i.Stack > 0 && !string.IsNullOrEmpty(i.Prefab)) Give.Add(i.Copy());
        }
    }

    public static class QuestService
    {
        private static ConfigBundle Content => ServerHost.Config.Current;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AcceptInternal(PlayerContext ctx, QuestDef q, Effects eff, out string why)
        {
            if (ctx?.Data == null || q == null) { why = "Unknown player or quest."; return false; }
            why = QuestRules.Availability(q, BuildView(ctx.Data), ServerHost.HasKey, DateTime.UtcNow);
            if (why != null) return false;
            ctx.Data.ActiveQuests[q.Id] = new ActiveQuest { Id = q.Id, Progress = q.Steps.Select(_ => 0).ToList(), AcceptedUtc = DateTime.UtcNow };
            eff?.Messages.Add("Accepted: " + q.Name);
            ServerHost.Store.MarkChanged();
            return true;
        }

        // The given items were already taken from the player: a refusal hands them all back, a
        // success hands back whatever the deliveries did not need, plus the rewards.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TurnInInternal(PlayerContext ctx, QuestDef q, List<ItemRecord> given, Effects eff, out string why)
        {
            eff ??= new Effects();
            why = null;
            if (ctx?.Data == null || q == null) why = "Unknown player or quest.";
            else if (!ctx.Data.ActiveQuests.TryGetValue(q.Id, out ActiveQuest active)) why = "This quest is not in your journal.";
            else
            {
                var pool = new Dictionary<string, long>();
                foreach (ItemRecord i in given ?? new List<ItemRecord>())
                    if (i != null && i.Stack > 0 && !string.IsNullOrEmpty(i.Prefab)) pool[i.Prefab] = (pool.TryGetValue(i.Prefab, out long n) ? n : 0) + i.Stack;
                for (int s = 0; s < q.Steps.Count && why == null; s++)
                {
                    QuestStep step = q.Steps[s];
                    if (step.IsDelivery)
                    {
                        long have = pool.TryGetValue(step.Target ?? "", out long n) ? n : 0;
                        if (have < step.Amount) why = "Bring " + step.Amount + " " + step.Target + ".";
                        else pool[step.Target] = have - step.Amount;
                    }
                    else if ((s < active.Progress.Count ? active.Progress[s] : 0) < step.Amount) why = "Not finished: " + step.Describe() + ".";
                }
                if (why == null)
                {
                    foreach (var left in pool.Where(p => p.Value > 0)) eff.Give.Add(ItemRecord.Plain(left.Key, (int)Math.Min(int.MaxValue, left.Value)));
                    Pay(ctx.Data, q, eff);
                    ServerHost.Store.MarkChanged();
                    return true;
                }
            }
            eff.Refund(given);
            return false;
        }

        private static void Pay(PlayerData data, QuestDef q, Effects eff)
        {
            QuestRewards rw = q.Rewards ?? new QuestRewards();
            if (rw.Coins > 0) eff.Give.Add(ItemRecord.Plain("Coins", rw.Coins));
            foreach (RewardItem item in rw.Items ?? new List<RewardItem>())
                if (item != null && item.Amount > 0 && !string.IsNullOrEmpty(item.Item)) eff.Give.Add(new ItemRecord { Prefab = item.Item, Stack = item.Amount, Quality = Math.Max(1, item.Quality) });
            QuestOutcome done = q.OnComplete ?? new QuestOutcome();
            foreach (string f in done.RemoveFactions ?? new List<string>()) data.Factions.Remove(f);
            foreach (string f in done.AddFactions ?? new List<string>()) if (!data.Factions.Contains(f)) data.Factions.Add(f);
            data.ActiveQuests.Remove(q.Id);
            data.CompletedQuests[q.Id] = DateTime.UtcNow;
            data.QuestCompletions[q.Id] = (data.QuestCompletions.TryGetValue(q.Id, out int n) ? n : 0) + 1;
            eff.Messages.Add("Completed: " + q.Name);
        }

        // Advances every matching non-delivery step of the player's active quests.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Event(PlayerContext ctx, QuestEventRequest req)
        {
            if (ctx?.Data == null || req == null || string.IsNullOrEmpty(req.Kind)) return;
            bool changed = false;
            foreach (ActiveQuest active in ctx.Data.ActiveQuests.Values)
            {
                QuestDef def = Content.GetQuest(active.Id);
                if (def == null) continue;
                for (int s = 0; s < def.Steps.Count; s++)
                {
                    QuestStep step = def.Steps[s];
                    if (step.IsDelivery || !Same(step.Kind, req.Kind) || !(Same(step.Target, req.Target) || Same(step.Npc, req.Target))) continue;
                    while (active.Progress.Count <= s) active.Progress.Add(0);
                    int next = Math.Min(step.Amount, active.Progress[s] + Math.Max(1, req.Amount));
                    if (next != active.Progress[s]) { active.Progress[s] = next; changed = true; }
                }
            }
            if (changed) ServerHost.Store.MarkChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PlayerStateView View(PlayerData p) => BuildView(p);

        internal static PlayerStateView BuildView(PlayerData p)
        {
            var view = new PlayerStateView { MaxActive = Math.Max(1, Content.MaxActiveQuests) };
            if (p == null) return view;
            view.Factions = new List<string>(p.Factions);
            view.Completed = new Dictionary<string, DateTime>(p.CompletedQuests);
            foreach (ActiveQuest active in p.ActiveQuests.Values)
            {
                QuestDef def = Content.GetQuest(active.Id);
                var a = new ActiveQuestView { Id = active.Id, Name = def?.Name ?? active.Id, Description = def?.Description ?? "", TurnInProfile = def?.TurnInProfile ?? "" };
                var steps = def?.Steps ?? new List<QuestStep>();
                for (int s = 0; s < steps.Count; s++)
                    a.Steps.Add(new StepView { Text = steps[s].Describe(), Kind = steps[s].Kind, Target = steps[s].Target, Amount = steps[s].Amount, Progress = s < active.Progress.Count ? active.Progress[s] : 0 });
                a.LiveStepsDone = a.Steps.Where(s => !string.Equals(s.Kind, "deliver", StringComparison.OrdinalIgnoreCase)).All(s => s.Progress >= s.Amount);
                view.Active.Add(a);
            }
            return view;
        }

        // Request entry points used by the client: they resolve the quest and push the new state.
        public static Response Accept(PlayerContext ctx, QuestRequest req)
        {
            var eff = new Effects();
            bool ok = AcceptInternal(ctx, Content.GetQuest(req?.QuestId), eff, out string why);
            return Finish(ctx, ok, why ?? "Quest accepted.", eff);
        }

        public static Response TurnIn(PlayerContext ctx, QuestRequest req)
        {
            var eff = new Effects();
            bool ok = TurnInInternal(ctx, Content.GetQuest(req?.QuestId), req?.Given ?? new List<ItemRecord>(), eff, out string why);
            return Finish(ctx, ok, why ?? "Quest completed.", eff);
        }

        public static void Report(PlayerContext ctx, QuestEventRequest req)
        {
            Event(ctx, req);
            ServerHost.PushState(ctx);
        }

        internal static Response Finish(PlayerContext ctx, bool ok, string message, Effects eff)
        {
            ServerHost.PushState(ctx);
            return new Response { Ok = ok, Message = message, Give = eff.Give };
        }

        internal static bool Same(string a, string b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static class TraderService
    {
        private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static TradeEntry Entry(string profile, int index)
        {
            List<TradeEntry> trades = ServerHost.Config.Current.GetProfile(profile)?.Trades;
            return trades != null && index >= 0 && index < trades.Count ? trades[index] : null;
        }

        // Lots restock to the entry's stock at the start of each day.
        private static StockState Stock(string key, TradeEntry entry)
        {
            var all = ServerHost.Store.Data.TraderStock;
            if (!all.TryGetValue(key, out StockState s)) all[key] = s = new StockState { Remaining = entry.Stock, Day = Today };
            else if (s.Day != Today) { s.Remaining = entry.Stock; s.Day = Today; }
            return s;
        }

        private static Response Refuse(string message, params ItemRecord[] back)
        {
            var r = Response.Fail(message);
            foreach (ItemRecord i in back) if (i != null && i.Stack > 0) r.Give.Add(i.Copy());
            return r;
        }

        public static Response Buy(PlayerContext ctx, TradeBuyRequest req)
        {
            int paid = Math.Max(0, req?.PaidCoins ?? 0);
            ItemRecord payment = ItemRecord.Plain("Coins", paid);
            TradeEntry entry = req == null ? null : Entry(req.ProfileId, req.Entry);
            if (ctx?.Data == null || entry == null || entry.Price <= 0) return Refuse("That is not for sale.", payment);
            string key = req.ProfileId + ":" + req.Entry;
            StockState stock = Stock(key, entry);
            if (paid < entry.Price) return Refuse("The price is " + entry.Price + " Coins.", payment);
            if (entry.Stock > 0 && stock.Remaining <= 0) return Refuse("Sold out for today.", payment);
            string daily = key + "@" + Today;
            ctx.Data.DailyPurchases.TryGetValue(daily, out int bought);
            if (entry.DailyLimit > 0 && bought >= entry.DailyLimit) return Refuse("You have reached today's limit for this offer.", payment);
            if (entry.Stock > 0) stock.Remaining--;
            foreach (string old in ctx.Data.DailyPurchases.Keys.Where(k => !k.EndsWith("@" + Today, StringComparison.Ordinal)).ToList()) ctx.Data.DailyPurchases.Remove(old);
            ctx.Data.DailyPurchases[daily] = bought + 1;
            var r = Response.Done("Bought " + entry.Amount + " " + entry.Item + ".");
            r.Give.Add(ItemRecord.Plain(entry.Item, entry.Amount));
            if (paid > entry.Price) r.Give.Add(ItemRecord.Plain("Coins", paid - entry.Price));
            ServerHost.Store.MarkChanged();
            return r;
        }

        // Whole lots are bought back; anything short of a lot is handed back.
        public static Response Sell(PlayerContext ctx, TradeSellRequest req)
        {
            ItemRecord given = req?.Given;
            TradeEntry entry = req == null ? null : Entry(req.ProfileId, req.Entry);
            if (ctx?.Data == null || entry == null || entry.SellPrice <= 0) return Refuse("This trader does not buy that.", given);
            if (given == null || given.Prefab != entry.Item || given.Stack < entry.Amount) return Refuse("Bring at least " + entry.Amount + " " + entry.Item + ".", given);
            int lots = given.Stack / entry.Amount;
            var r = Response.Done("Sold " + lots * entry.Amount + " " + entry.Item + ".");
            r.Give.Add(ItemRecord.Plain("Coins", lots * entry.SellPrice));
            int left = given.Stack - lots * entry.Amount;
            if (left > 0) r.Give.Add(new ItemRecord { Prefab = given.Prefab, Stack = left, Quality = given.Quality });
            if (entry.Stock > 0) { StockState stock = Stock(req.ProfileId + ":" + req.Entry, entry); stock.Remaining = Math.Min(entry.Stock, stock.Remaining + lots); }
            ServerHost.Store.MarkChanged();
            return r;
        }
    }

    public static class AdminService
    {
        // Only the host's own player may place NPCs.
        public static Response Place(PlayerContext ctx, AdminPlaceRequest req)
        {
            if (!ServerHost.Running || ZDOMan.instance == null) return Response.Fail("The NPC server is not running.");
            if (!ServerHost.IsLocal(ctx)) return Response.Fail("Only the host may place NPCs.");
            if (req == null || ServerHost.Config.Current.GetProfile(req.ProfileId) == null) return Response.Fail("Unknown NPC profile " + req?.ProfileId + ".");
            int prefab = NpcRegistry.Prefab.GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(req.X, req.Y, req.Z), prefab);
            zdo.SetPrefab(prefab);
            zdo.Persistent = true;
            zdo.SetRotation(Quaternion.Euler(0f, req.RotY, 0f));
            zdo.Set("tsn_profile", req.ProfileId);
            zdo.Set("tsn_name", req.Name ?? "");
            zdo.Set("tsn_rev", 1);
            ServerHost.Registry.Refresh(zdo);
            ServerHost.BroadcastNpcs();
            return Response.Done("Placed " + req.ProfileId + ".");
        }
    }
}
