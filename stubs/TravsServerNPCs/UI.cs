// Stand-in for Trav's Server NPCs panels: the row views, the NPC panel, the dialogue panel and their builder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TravsServerNPCs.Client;
using TravsServerNPCs.Shared;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TravsServerNPCs.UI
{
    public class ViewRow
    {
        public string Text = "";
        public string Button;
        public Action OnClick;
    }

    // What each tab of an NPC's panel lists.
    public static class Views
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Tabs(NpcProfile p)
        {
            var tabs = new List<string>();
            if (p?.Trades?.Any(t => t.Price > 0) == true) tabs.Add("Buy");
            if (p?.Trades?.Any(t => t.SellPrice > 0) == true) tabs.Add("Sell");
            tabs.Add("Quests");
            tabs.Add("In progress");
            return tabs.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Rows(NpcProfile p, int tab, List<ViewRow> rows)
        {
            string[] tabs = Tabs(p);
            switch (tab >= 0 && tab < tabs.Length ? tabs[tab] : "")
            {
                case "Buy": BuyRows(p, rows); break;
                case "Sell": SellRows(p, rows); break;
                case "Quests": QuestsAvailable(p, rows); break;
                case "In progress": QuestsActive(p, rows); break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QuestsAvailable(NpcProfile p, List<ViewRow> rows)
        {
            ConfigBundle config = ClientState.Config;
            PlayerStateView st = QuestClient.State;
            if (config == null || p == null) return;
            ConditionContext conditions = QuestClient.Conditions();
            DateTime now = DateTime.UtcNow;
            foreach (QuestDef q in config.GivenBy(p.Id).ToList())
            {
                if (st != null && (st.IsActive(q.Id) || st.IsDone(q.Id) && !q.Repeatable)) continue;
                string why = QuestRules.Availability(q, st, conditions.HasKey, now);
                string id = q.Id;
                rows.Add(new ViewRow
                {
                    Text = q.Name + "\n" + q.Description + "\nReward: " + RewardText(q.Rewards) + (why == null ? "" : "\n" + why),
                    Button = why == null ? "Accept" : null,
                    OnClick = why == null ? () => QuestClient.Accept(id) : null
                });
            }
            if (rows.Count == 0) rows.Add(new ViewRow { Text = "Nothing to offer right now." });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QuestsActive(NpcProfile p, List<ViewRow> rows)
        {
            PlayerStateView st = QuestClient.State;
            if (st == null || p == null) return;
            foreach (ActiveQuestView a in st.Active.Where(a => a.TurnInProfile == p.Id || ClientState.Config?.GetQuest(a.Id)?.GiverProfile == p.Id).ToList())
            {
                string steps = string.Join("\n", a.Steps.Select(s => "• " + s.Text + (string.Equals(s.Kind, "deliver", StringComparison.OrdinalIgnoreCase) ? "" : " (" + Math.Min(s.Progress, s.Amount) + "/" + s.Amount + ")")));
                string id = a.Id;
                bool here = a.TurnInProfile == p.Id || string.IsNullOrEmpty(a.TurnInProfile);
                rows.Add(new ViewRow
                {
                    Text = a.Name + "\n" + a.Description + (steps.Length > 0 ? "\n" + steps : "") + "\nReward: " + RewardText(ClientState.Config?.GetQuest(id)?.Rewards),
                    Button = here ? "Turn in" : null,
                    OnClick = here ? () => QuestClient.TurnIn(id) : null
                });
            }
            if (rows.Count == 0) rows.Add(new ViewRow { Text = "No quests in progress here." });
        }

        public static void BuyRows(NpcProfile p, List<ViewRow> rows)
        {
            for (int i = 0; i < (p?.Trades?.Count ?? 0); i++)
            {
                TradeEntry t = p.Trades[i]; int entry = i;
                if (t.Price <= 0) continue;
                rows.Add(new ViewRow { Text = t.Amount + " " + t.Item + " for " + t.Price + " Coins" + (t.DailyLimit > 0 ? " (" + t.DailyLimit + " a day)" : ""), Button = "Buy", OnClick = () => QuestClient.Buy(p.Id, entry) });
            }
        }

        public static void SellRows(NpcProfile p, List<ViewRow> rows)
        {
            for (int i = 0; i < (p?.Trades?.Count ?? 0); i++)
            {
                TradeEntry t = p.Trades[i]; int entry = i;
                if (t.SellPrice <= 0) continue;
                rows.Add(new ViewRow { Text = t.Amount + " " + t.Item + " for " + t.SellPrice + " Coins", Button = "Sell", OnClick = () => QuestClient.Sell(p.Id, entry) });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RewardText(QuestRewards rw)
        {
            if (rw == null) return "None";
            var parts = new List<string>();
            if (rw.Coins > 0) parts.Add(rw.Coins + " Coins");
            foreach (RewardItem i in rw.Items ?? new List<RewardItem>()) if (i != null && i.Amount > 0) parts.Add(i.Amount + " " + i.Item);
            return parts.Count == 0 ? "None" : string.Join(", ", parts);
        }
    }

    // Builds the panels' objects: rows, texts and buttons under a RectTransform.
    public static class PanelBuilder
    {
        public static GameObject Window(string name)
        {
            var window = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)window.transform;
            rect.sizeDelta = new Vector2(640f, 720f);
            return window;
        }

        public static RectTransform Child(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        public static Text AddText(Transform parent, string name, string text, Vector2 position, Vector2 size)
        {
            RectTransform rect = Child(parent, name, position, size);
            Text label = rect.gameObject.AddComponent<Text>();
            label.text = text ?? "";
            label.resizeTextForBestFit = true;
            label.resizeTextMaxSize = 18;
            label.fontSize = 18;
            return label;
        }

        public static Button AddButton(Transform parent, string label, Vector2 position, Vector2 size, Action onClick)
        {
            RectTransform rect = Child(parent, "Button", position, size);
            Button button = rect.gameObject.AddComponent<Button>();
            AddText(rect, "Label", label, Vector2.zero, size);
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject AddRow(RectTransform content, string text, string button, Action onClick)
        {
            float y = -46f * content.childCount;
            RectTransform row = Child(content, "Row", new Vector2(0f, y), new Vector2(600f, 44f));
            LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = 44f; layout.preferredHeight = 44f;
            AddText(row, "Text", text, new Vector2(-60f, 0f), new Vector2(470f, 36f));
            if (button != null) AddButton(row, button, new Vector2(250f, 0f), new Vector2(100f, 34f), onClick);
            return row.gameObject;
        }

        // Clicks the first button under root whose label reads label (selection marks ignored).
        public static bool Press(GameObject root, string label)
        {
            if (root == null) return false;
            foreach (Button b in root.GetComponentsInChildren<Button>())
            {
                Text t = b.GetComponentInChildren<Text>();
                if (t != null && string.Equals(t.text.Trim(' ', '>', '<'), label, StringComparison.OrdinalIgnoreCase)) { b.onClick.Invoke(); return true; }
            }
            return false;
        }
    }

    // The trade and quest panel of one NPC: mode buttons on a row at y = -111, then the rows.
    public static class NpcPanel
    {
        private static GameObject _window;
        private static GameObject _body;
        private static int _tab;
        public static NpcProfile Profile { get; private set; }
        public static bool IsOpen => _window != null;
        public static int Tab => _tab;

        public static void Open(NpcProfile profile)
        {
            Close();
            DialoguePanel.Close();
            if (profile == null) return;
            Profile = profile;
            _tab = 0;
            _window = PanelBuilder.Window("TSN_NpcPanel");
            Refresh();
        }

        public static void Close()
        {
            if (_window != null) Object.Destroy(_window);
            _window = null; _body = null; Profile = null;
        }

        public static void SetTab(int tab) { _tab = tab; Refresh(); }

        public static bool Press(string label) => PanelBuilder.Press(_body, label);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Refresh()
        {
            if (_window == null || Profile == null) return;
            if (_body != null) { _body.transform.SetParent(null, false); Object.Destroy(_body); }
            RectTransform body = PanelBuilder.Child(_window.transform, "Body", Vector2.zero, new Vector2(640f, 720f));
            _body = body.gameObject;
            PanelBuilder.AddText(body, "Title", Profile.Name, new Vector2(0f, -40f), new Vector2(600f, 40f));
            string[] tabs = Views.Tabs(Profile);
            if (_tab >= tabs.Length) _tab = 0;
            for (int i = 0; i < tabs.Length; i++)
            {
                int tab = i;
                PanelBuilder.AddButton(body, i == _tab ? "> " + tabs[i] + " <" : tabs[i], new Vector2(80f + 150f * i, -111f), new Vector2(140f, 34f), () => SetTab(tab));
            }
            RectTransform content = PanelBuilder.Child(body, "Content", new Vector2(0f, -160f), new Vector2(600f, 520f));
            var rows = new List<ViewRow>();
            Views.Rows(Profile, _tab, rows);
            foreach (ViewRow row in rows) PanelBuilder.AddRow(content, row.Text, row.Button, row.OnClick);
            PanelBuilder.AddButton(body, "Close", new Vector2(0f, -690f), new Vector2(140f, 34f), Close);
        }
    }

    // Closes the conversation once the player walks away from the NPC spoken to.
    public static class Conversation
    {
        public const float Range = 8f;
        public static Vector3? Anchor { get; set; }

        public static void Tick()
        {
            if (!NpcPanel.IsOpen && !DialoguePanel.IsOpen) { Anchor = null; return; }
            Player player = Player.m_localPlayer;
            if (player == null || !Anchor.HasValue || Vector3.Distance(player.transform.position, Anchor.Value) <= Range) return;
            NpcPanel.Close(); DialoguePanel.Close(); Anchor = null;
        }
    }

    // The greeting shown first when the player talks to an NPC.
    public static class DialoguePanel
    {
        private static GameObject _window;
        public static NpcProfile Profile { get; private set; }
        public static bool IsOpen => _window != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(NpcProfile profile)
        {
            Close();
            NpcPanel.Close();
            if (profile == null) return;
            Profile = profile;
            _window = PanelBuilder.Window("TSN_DialoguePanel");
            PanelBuilder.AddText(_window.transform, "Name", profile.Name, new Vector2(0f, -40f), new Vector2(600f, 40f));
            PanelBuilder.AddText(_window.transform, "Greeting", string.IsNullOrEmpty(profile.Greeting) ? "Well met." : profile.Greeting, new Vector2(0f, -120f), new Vector2(600f, 120f));
            PanelBuilder.AddButton(_window.transform, "Continue", new Vector2(-90f, -260f), new Vector2(160f, 34f), () => NpcPanel.Open(profile));
            PanelBuilder.AddButton(_window.transform, "Goodbye", new Vector2(90f, -260f), new Vector2(160f, 34f), Close);
        }

        public static void Close()
        {
            if (_window != null) Object.Destroy(_window);
            _window = null; Profile = null;
        }

        public static bool Press(string label) => PanelBuilder.Press(_window, label);
    }
}
