// Stand-in for Trav's Server NPCs client side: the state the server pushed and the player's requests.
using System;
using System.Collections.Generic;
using System.Linq;
using TravsServerNPCs.Server;
using TravsServerNPCs.Server.Services;
using TravsServerNPCs.Shared;
using UnityEngine;

namespace TravsServerNPCs.Client
{
    public static class ClientState
    {
        public static ConfigBundle Config { get; set; }
        public static List<NpcInfo> Npcs { get; set; } = new List<NpcInfo>();
    }

    // Requests of the local player. On the host they reach the services directly; items move
    // between the player's inventory and the service as ItemRecords.
    public static class QuestClient
    {
        public static PlayerStateView State { get; set; }
        public static string LastMessage { get; private set; } = "";

        public static ConditionContext Conditions() => new ConditionContext { Keys = new HashSet<string>(ServerHost.GlobalKeys(), StringComparer.OrdinalIgnoreCase) };

        private static PlayerContext Self() => ZNet.instance == null ? null : ServerHost.Resolve(ZNet.GetUID());

        public static Response Accept(string questId) => Show(Send(ctx => QuestService.Accept(ctx, new QuestRequest { QuestId = questId })));

        public static Response TurnIn(string questId)
        {
            QuestDef q = ClientState.Config?.GetQuest(questId);
            Player player = Player.m_localPlayer;
            if (q == null || player == null) return Show(Response.Fail("Unknown quest."));
            var given = new List<ItemRecord>();
            foreach (QuestStep step in q.Steps.Where(s => s.IsDelivery))
            {
                if (Items.Count(player, step.Target) < step.Amount) return Show(Response.Fail("Bring " + step.Amount + " " + step.Target + "."));
                Items.Take(player, step.Target, step.Amount);
                given.Add(ItemRecord.Plain(step.Target, step.Amount));
            }
            return Show(Send(ctx => QuestService.TurnIn(ctx, new QuestRequest { QuestId = questId, Given = given }), given.ToArray()));
        }

        public static void Report(string kind, string target, int amount = 1)
        {
            PlayerContext ctx = Self();
            if (ctx != null) QuestService.Report(ctx, new QuestEventRequest { Kind = kind, Target = target, Amount = amount });
        }

        public static Response Buy(string profile, int entry)
        {
            TradeEntry e = Entry(profile, entry);
            Player player = Player.m_localPlayer;
            if (e == null || player == null) return Show(Response.Fail("That is not for sale."));
            if (Items.Count(player, "Coins") < e.Price) return Show(Response.Fail("The price is " + e.Price + " Coins."));
            Items.Take(player, "Coins", e.Price);
            return Show(Send(ctx => TraderService.Buy(ctx, new TradeBuyRequest { ProfileId = profile, Entry = entry, PaidCoins = e.Price }), ItemRecord.Plain("Coins", e.Price)));
        }

        public static Response Sell(string profile, int entry)
        {
            TradeEntry e = Entry(profile, entry);
            Player player = Player.m_localPlayer;
            if (e == null || player == null) return Show(Response.Fail("This trader does not buy that."));
            if (Items.Count(player, e.Item) < e.Amount) return Show(Response.Fail("Bring at least " + e.Amount + " " + e.Item + "."));
            Items.Take(player, e.Item, e.Amount);
            ItemRecord given = ItemRecord.Plain(e.Item, e.Amount);
            return Show(Send(ctx => TraderService.Sell(ctx, new TradeSellRequest { ProfileId = profile, Entry = entry, Given = given }), given));
        }

        private static TradeEntry Entry(string profile, int index)
        {
            List<TradeEntry> trades = ClientState.Config?.GetProfile(profile)?.Trades;
            return trades != null && index >= 0 && index < trades.Count ? trades[index] : null;
        }

        // Without a reachable server the taken items go straight back.
        private static Response Send(Func<PlayerContext, Response> call, params ItemRecord[] taken)
        {
            PlayerContext ctx = Self();
            Response r = ctx == null ? Response.Fail("Not connected to the NPC server.") : call(ctx);
            if (ctx == null) r.Give.AddRange(taken.Where(i => i != null));
            if (Player.m_localPlayer != null) foreach (ItemRecord item in r.Give) Items.Give(Player.m_localPlayer, item);
            return r;
        }

        private static Response Show(Response r)
        {
            LastMessage = r.Message ?? "";
            if (!string.IsNullOrEmpty(LastMessage)) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, LastMessage);
            if (r.Ok) UI.NpcPanel.Refresh();
            return r;
        }
    }

    // Inventory moves by item prefab name.
    internal static class Items
    {
        private static ItemDrop Drop(string prefab) => ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        private static string Token(string prefab) => Drop(prefab)?.m_itemData.m_shared.m_name;

        public static int Count(Player player, string prefab)
        {
            string token = Token(prefab);
            return token == null ? 0 : player.GetInventory().CountItems(token, -1, true);
        }

        public static void Take(Player player, string prefab, int amount)
        {
            string token = Token(prefab);
            if (token != null && amount > 0) player.GetInventory().RemoveItem(token, amount, -1, true);
        }

        public static void Give(Player player, ItemRecord record)
        {
            ItemDrop drop = Drop(record?.Prefab);
            if (drop == null) return;
            int amount = record.Stack;
            while (amount > 0)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = drop.gameObject;
                item.m_quality = Math.Max(1, record.Quality);
                item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
                amount -= item.m_stack;
                if (!player.GetInventory().AddItem(item)) break;
            }
        }
    }
}
