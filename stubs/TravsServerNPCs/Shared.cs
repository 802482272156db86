// Stand-in for Trav's Server NPCs shared model: content pack records, player views, requests and quest rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace TravsServerNPCs.Shared
{
    public class ItemRecord
    {
        public string Prefab = "";
        public int Stack;
        public int Quality = 1;
        public static ItemRecord Plain(string prefab, int stack) => new ItemRecord { Prefab = prefab, Stack = stack };
        public ItemRecord Copy() => new ItemRecord { Prefab = Prefab, Stack = Stack, Quality = Quality };
    }

    // Kind "deliver" is met by the items handed in at turn-in (Target = item prefab); every other
    // kind counts progress reported through quest events (Target or Npc matches the event target).
    public class QuestStep
    {
        public string Kind = "";
        public string Target = "";
        public string Npc = "";
        public int Amount = 1;
        public string Text = "";
        [JsonIgnore] public bool IsDelivery => string.Equals(Kind, "deliver", StringComparison.OrdinalIgnoreCase);
        public string Describe() => !string.IsNullOrEmpty(Text) ? Text : (IsDelivery ? "Bring " + Amount + " " + Target : Kind + " " + (string.IsNullOrEmpty(Npc) ? Target : Npc) + (Amount > 1 ? " x" + Amount : ""));
    }

    public class RewardItem
    {
        public string Item = "";
        public int Amount = 1;
        public int Quality = 1;
    }

    public class QuestRewards
    {
        public int Coins;
        public List<RewardItem> Items = new List<RewardItem>();
    }

    public class QuestOutcome
    {
        public List<string> AddFactions = new List<string>();
        public List<string> RemoveFactions = new List<string>();
    }

    public class QuestDef
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public string GiverProfile = "";
        public string TurnInProfile = "";
        public List<string> RequiresQuests = new List<string>();
        public List<string> RequiresFactions = new List<string>();
        public List<string> RequiresKeys = new List<string>();
        public bool Repeatable;
        public double CooldownMinutes;
        public List<QuestStep> Steps = new List<QuestStep>();
        public QuestRewards Rewards = new QuestRewards();
        public QuestOutcome OnComplete = new QuestOutcome();
    }

    // One trade lot: the trader sells Amount of Item for Price coins and buys a lot back for SellPrice.
    // Stock is lots in stock (0 = unlimited, restocked daily), DailyLimit is purchases per player per day (0 = none).
    public class TradeEntry
    {
        public string Item = "";
        public int Amount = 1;
        public int Price;
        public int SellPrice;
        public int Stock;
        public int DailyLimit;
    }

    public class NpcProfile
    {
        public string Id = "";
        public string Name = "";
        public string Greeting = "";
        public int Model;
        public string Hair = "", Beard = "";
        public List<TradeEntry> Trades = new List<TradeEntry>();
    }

    // The content pack: {"MaxActiveQuests":10,"Profiles":[NpcProfile...],"Quests":[QuestDef...]}.
    public class ConfigBundle
    {
        public int MaxActiveQuests = 10;
        public List<NpcProfile> Profiles = new List<NpcProfile>();
        public List<QuestDef> Quests = new List<QuestDef>();
        public QuestDef GetQuest(string id) => id == null ? null : Quests.LastOrDefault(q => q != null && q.Id == id);
        public NpcProfile GetProfile(string id) => id == null ? null : Profiles.LastOrDefault(p => p != null && p.Id == id);
        public IEnumerable<QuestDef> GivenBy(string profile) => Quests.Where(q => q != null && q.GiverProfile == profile);
        public static ConfigBundle Parse(string json) => JsonConvert.DeserializeObject<ConfigBundle>(json) ?? new ConfigBundle();
        // Later packs replace earlier records with the same id.
        public void Merge(ConfigBundle other)
        {
            if (other == null) return;
            if (other.MaxActiveQuests > 0) MaxActiveQuests = other.MaxActiveQuests;
            foreach (var p in other.Profiles.Where(p => p != null)) { Profiles.RemoveAll(x => x.Id == p.Id); Profiles.Add(p); }
            foreach (var q in other.Quests.Where(q => q != null)) { Quests.RemoveAll(x => x.Id == q.Id); Quests.Add(q); }
        }
    }

    public class ActiveQuest
    {
        public string Id = "";
        public List<int> Progress = new List<int>();
        public DateTime AcceptedUtc;
    }

    public class StepView
    {
        public string Text = "";
        public string Kind = "";
        public string Target = "";
        public int Amount;
        public int Progress;
    }

    public class ActiveQuestView
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public string TurnInProfile = "";
        public List<StepView> Steps = new List<StepView>();
        public bool LiveStepsDone;
    }

    public class PlayerStateView
    {
        public List<ActiveQuestView> Active = new List<ActiveQuestView>();
        public Dictionary<string, DateTime> Completed = new Dictionary<string, DateTime>();
        public List<string> Factions = new List<string>();
        public int MaxActive = 10;
        public bool IsActive(string id) => Active.Any(a => a.Id == id);
        public bool IsDone(string id) => id != null && Completed.ContainsKey(id);
    }

    public class ConditionContext
    {
        public HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool HasKey(string key) => key != null && Keys.Contains(key);
    }

    public static class QuestRules
    {
        // Null means the quest may be accepted; otherwise the reason it may not.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Availability(QuestDef q, PlayerStateView st, Func<string, bool> hasKey, DateTime now)
        {
            if (q == null) return "Unknown quest.";
            if (st == null) return "Your journal has not loaded yet.";
            if (st.IsActive(q.Id)) return "Already in your journal.";
            if (st.Active.Count >= st.MaxActive) return "Your journal is full.";
            if (st.Completed.TryGetValue(q.Id, out DateTime done))
            {
                if (!q.Repeatable) return "Already completed.";
                DateTime ready = done.AddMinutes(q.CooldownMinutes);
                if (now < ready) return "Available again in " + Math.Ceiling((ready - now).TotalMinutes) + " minutes.";
            }
            foreach (string r in q.RequiresQuests ?? new List<string>())
                if (!st.Completed.ContainsKey(r)) return "Requires the quest '" + r + "'.";
            foreach (string f in q.RequiresFactions ?? new List<string>())
                if (!st.Factions.Contains(f)) return "Requires standing with '" + f + "'.";
            foreach (string k in q.RequiresKeys ?? new List<string>())
                if (hasKey == null || !hasKey(k)) return "The world has not reached '" + k + "'.";
            return null;
        }
    }

    public class NpcInfo
    {
        public string ProfileId = "";
        public string Name = "";
        public float X, Y, Z;
        public long ZdoUser;
        public uint ZdoId;
        public int Rev;
    }

    public class QuestEventRequest
    {
        public string Kind = "";
        public string Target = "";
        public int Amount = 1;
    }

    public class QuestRequest
    {
        public string QuestId = "";
        public List<ItemRecord> Given = new List<ItemRecord>();
    }

    public class Response
    {
        public bool Ok;
        public string Message = "";
        public List<ItemRecord> Give = new List<ItemRecord>();
        public static Response Done(string message = "") => new Response { Ok = true, Message = message };
        public static Response Fail(string message) => new Response { Ok = false, Message = message };
    }

    public class TradeBuyRequest
    {
        public string ProfileId = "";
        public int Entry;
        public int PaidCoins;
    }

    public class TradeSellRequest
    {
        public string ProfileId = "";
        public int Entry;
        public ItemRecord Given;
    }

    public class AdminPlaceRequest
    {
        public string ProfileId = "";
        public string Name = "";
        public float X, Y, Z, RotY;
    }
}
