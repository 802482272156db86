/*
 * Builds and drives a settlement notebook window and a small crew HUD for the local player,
 * creating widgets through Jotunn's GUIManager on screen-space overlay canvases. Tick is the
 * per-frame entry point: it tears everything down when no player or session exists, toggles the
 * notebook on its shortcut, and once a second refreshes the world overlays, the HUD and the open
 * notebook page. Open builds every button up front, and SetTab, Refresh and SetTownActions then
 * show, hide, relabel and restack them by name from the current tab, page and the shared story
 * snapshot. Town buttons route through TownAction to contribution, clearing-watch or two-step
 * grove requests, and Close saves notes and restores any message canvases it raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TravsServerNPCs.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FenraTro
{
    /// <summary>
    /// Owns the notebook canvas, the crew HUD canvas and four world overlay helpers; Dispose and
    /// the no-session branch of Tick are what release them.
    /// </summary>
    internal sealed class SettlementUi : IDisposable
    {
        /// <summary>
        /// Used as both anchors for every label, box and button, so each `at` position is an offset
        /// from the parent's centre.
        /// </summary>
        private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Ink is the dark text colour for the light record page; Muted is the softer tone used for
        /// the notes status line.
        /// </summary>
        private static readonly Color Ink = new Color(0.16f, 0.11f, 0.07f);
        private static readonly Color Muted = new Color(0.37f, 0.29f, 0.20f);
        private readonly ConfigEntry<bool> showSpeakers;
        private readonly ConfigEntry<KeyboardShortcut> shortcut;
        private readonly ConfigEntry<bool> showCrew;
        /// <summary>
        /// Resolved lazily by NotebookShortcut; checkedTackleBag makes the plugin lookup run once,
        /// so a missing plugin or entry leaves this null for the rest of the session.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> tackleBagShortcut;
        private bool checkedTackleBag;
        /// <summary>
        /// Effective notebook key: the configured shortcut, unless it equals the other plugin's
        /// tackle-bag key. On a clash it becomes bare F7, or bare F8 when the clash was on F7,
        /// dropping any modifiers. Example: configured F8 and tackle bag F8 gives F7; configured F7
        /// and tackle bag F7 gives F8.
        /// </summary>
        private KeyboardShortcut NotebookShortcut
        {
            get
            {
                if (!checkedTackleBag)
                {
                    checkedTackleBag = true;
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                        "curti.valheim.betterangling", out BepInEx.PluginInfo tackleBag) &&
                        tackleBag.Instance != null)
                        tackleBag.Instance.Config.TryGetEntry("Tackle bag", "OpenKey", out tackleBagShortcut);
                }
                KeyboardShortcut value = shortcut.Value;
                // An unbound shortcut (MainKey None) is never swapped, even if the tackle-bag key
                // is also unbound.
                if (value.MainKey != KeyCode.None && tackleBagShortcut != null && value.Equals(tackleBagShortcut.Value))
                    return new KeyboardShortcut(value.MainKey == KeyCode.F7 ? KeyCode.F8 : KeyCode.F7);
                return value;
            }
        }
        /// <summary>
        /// root is non-null exactly while the notebook is open; hudCanvas and hud hold the crew
        /// HUD; body is the wood panel whose children SetTab and SetTownActions look up by name.
        /// </summary>
        private GameObject root, hud, hudCanvas, body;
        /// <summary>
        /// captionOrders maps each raised message canvas to its original sorting order and the
        /// order it was raised to, so Close can put back only canvases still at the raised value.
        /// </summary>
        private Text surveyCaption; private readonly Dictionary<Canvas, (int sibling, int order)> captionOrders = new Dictionary<Canvas, (int, int)>();
        /// <summary>
        /// Lifts the canvas holding a message text above the notebook so game messages stay
        /// readable while it is open. It skips when there is no canvas, when that canvas already
        /// sorts above BookOrder, or when it is already recorded, so the first saved original
        /// survives repeated opens. Example: a canvas at order 10 is stored as (10, 32764) and set
        /// to 32764.
        /// </summary>
        private void RaiseCaption(Component caption, int order)
        {
            Canvas canvas = caption ? caption.GetComponentInParent<Canvas>() : null;
            if (!canvas || canvas.sortingOrder > BookOrder || captionOrders.ContainsKey(canvas)) return;
            captionOrders.Add(canvas, (canvas.sortingOrder, order));
            canvas.sortingOrder = order;
        }
        internal bool Opened => root != null;
        /// <summary>
        /// Sorting order of the notebook canvas; Open raises the two message texts to 32763 and
        /// 32764, one and two steps above it.
        /// </summary>
        private const int BookOrder = 32762;
        private Text heading, details, footer, notesStatus, hudText;
        private InputField notes;
        /// <summary>
        /// Eight row buttons on the contents page; the Guilds and Crew lists are paged eight
        /// entries at a time.
        /// </summary>
        private readonly Button[] rows = new Button[8];
        internal readonly CrewSource Crew = new CrewSource();
        private readonly ConstructionOutline outline = new ConstructionOutline();
        private readonly TownSquareMarkers squareMarkers = new TownSquareMarkers();
        private readonly ArrivalGuide arrivalGuide = new ArrivalGuide();
        private readonly BunkhouseSurveyOverlay bunkhouseSurvey = new BunkhouseSurveyOverlay();
        /// <summary>
        /// tab indexes the tab buttons built in Open (0 Guilds, 1 Crew, 2 Town, 3 Notes, 4
        /// Campaign). page is the crew list page or the town project page 0 to 4. selected is an
        /// index into the current list, or -1 on Campaign when nothing is visible.
        /// </summary>
        private int tab, page, selected = 0;
        /// <summary>
        /// Indices into StoryNetwork.View.Pages shown on the Campaign tab, recomputed on each
        /// Refresh of that tab.
        /// </summary>
        private int[] visiblePages = Array.Empty<int>();
        private string selectedCrew;
        /// <summary>
        /// notesKey is the player custom-data key for this world's notes, captured at Open.
        /// pendingGrove is "preserve" or "replant" while a grove choice waits for its confirming
        /// second click, otherwise null.
        /// </summary>
        private string notesKey, pendingGrove;
        /// <summary>
        /// Player whose notes are loaded; Tick closes the notebook if the local player is no longer
        /// this one.
        /// </summary>
        private Player noteOwner;
        /// <summary>
        /// wasInventoryOpen lets Close hide the inventory only when the notebook was the one that
        /// showed it. loadingNotes stops the input field's change listener from writing back text
        /// that the code itself is loading.
        /// </summary>
        private bool wasInventoryOpen, loadingNotes;
        /// <summary>
        /// Unscaled time of the next once-a-second refresh, so the timer keeps running while game
        /// time is scaled or paused.
        /// </summary>
        private float refreshAt;

        internal SettlementUi(ConfigFile config)
        {
            // The notebook binds three entries under the "Notebook" section; the shortcut's
            // default is bare F8.
            shortcut = config.Bind("Notebook", "Shortcut", new KeyboardShortcut(KeyCode.F8),
                "Open the Settlement Notebook. If Better Angling uses the same shortcut for the tackle bag, the notebook uses F7 (or F8 if F7 is occupied).");
            showCrew = config.Bind("Notebook", "ShowCrewHud", true,
                "Show your current crew below the hotbar. Full crew details remain in the notebook.");
            showSpeakers = config.Bind("Notebook", "ShowArrivalSpeakers", true,
                "Label nearby speakers for Those Who Came Through.");
        }

        /// <summary>
        /// Must run every frame: key presses are read with IsDown and GetKeyDown, which only report
        /// the frame in which the key goes down.
        /// </summary>
        internal void Tick()
        {
            Player player = Player.m_localPlayer;
            // With no player, network or HUD there is no session, so the window, HUD canvas,
            // markers, outline and crew data are dropped and rebuilt from scratch next session.
            if (player == null || ZNet.instance == null || Hud.instance == null)
            {
                Close();
                if (hudCanvas != null) UnityEngine.Object.Destroy(hudCanvas);
                // Nulling hud makes DrawHud build a fresh canvas on its next call.
                hudCanvas = hud = null;
                squareMarkers.Clear();
                outline.Reset();
                Crew.Reset();
                return;
            }
            Crew.Tick();

            // Closes when the owner died, the local player changed, or the world changed.
            // SaveNotes, called from Close, re-checks player and world and writes nothing on a
            // mismatch, so notes never land under the wrong character or world.
            if (Opened &&
                (player.IsDead() || player != noteOwner || notesKey != NotebookModel.NotesKey(ZNet.instance.GetWorldUID())))
                Close();

            // The shortcut is ignored while chat, the console or a text prompt has focus. The game
            // menu only prevents opening, so the shortcut can still close an open notebook.
            bool blockNotebook = Chat.instance != null && Chat.instance.HasFocus() ||
                Console.IsVisible() || TextInput.IsVisible();
            if (NotebookShortcut.IsDown() && !blockNotebook && (Opened || !Menu.IsVisible()))
            {
                if (Opened) Close();
                else Open();
            }
            if (Opened && Input.GetKeyDown(KeyCode.Escape)) Close();
            // World overlays, the HUD and the open page are rebuilt at most once per second rather
            // than every frame.
            if (Time.unscaledTime >= refreshAt)
            {
                refreshAt = Time.unscaledTime + 1f;
                arrivalGuide.Refresh(player);
                squareMarkers.Refresh(player);
                outline.Refresh(player);
                bunkhouseSurvey.Measure(player);
                DrawHud();
                // On the Notes tab Refresh would only rewrite fixed heading and footer text, so
                // the timer skips it.
                if (Opened && tab != 3) Refresh();
            }
            // hudRoot stays null until DrawHud first builds the HUD canvas; it is the parent the
            // overlay helpers draw under.
            Transform hudRoot = hudCanvas != null ? hudCanvas.transform : null;
            bool worldLabelsVisible = WorldHudVisible();
            // SetActive is called only when the state differs; the caption shows only when world
            // labels are visible and the outline has caption text.
            if (surveyCaption && surveyCaption.gameObject.activeSelf != (worldLabelsVisible && outline.Caption != null))
                surveyCaption.gameObject.SetActive(worldLabelsVisible && outline.Caption != null);
            // The overlay Draw calls run every frame, while their data is refreshed on the
            // one-second timer above.
            arrivalGuide.Draw(hudRoot, showSpeakers.Value && worldLabelsVisible);
            bunkhouseSurvey.Draw(hudRoot, player, worldLabelsVisible);
        }

        /// <summary>
        /// Creates a Jotunn text anchored at the parent's centre. Rich text is off, so angle
        /// brackets in names and messages are shown literally, and raycasts are off, so clicks pass
        /// through to buttons beneath.
        /// </summary>
        internal static Text Label(Transform parent, string value, int size, Vector2 at,
            float width, float height, Color color, TextAnchor alignment = TextAnchor.UpperLeft)
        {
            Text text = GUIManager.Instance.CreateText(
                value, parent, Centre, Centre, at, GUIManager.Instance.AveriaSerif, size, color,
                false, Color.clear, width, height, false).GetComponent<Text>();
            text.alignment = alignment;
            text.supportRichText = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Plain coloured rectangle centred on the parent. Raycasts are off by default; the
        /// backdrop and the notes paper turn them back on so they can catch clicks.
        /// </summary>
        private static Image Box(Transform parent, string name, Vector2 at,
            float width, float height, Color color)
        {
            GameObject holder = new GameObject(name, typeof(RectTransform), typeof(Image));
            holder.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)holder.transform;
            rect.anchorMin = rect.anchorMax = Centre;
            rect.anchoredPosition = at;
            rect.sizeDelta = new Vector2(width, height);
            Image image = holder.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Jotunn button centred on the parent; action runs on each click.
        /// </summary>
        private static Button Button(Transform parent, string text, Vector2 at,
            float width, float height, Action action)
        {
            Button result = GUIManager.Instance.CreateButton(
                text, parent, Centre, Centre, at, width, height).GetComponent<Button>();
            result.onClick.AddListener(delegate { action(); });
            return result;
        }

        /// <summary>
        /// Opens the notebook on startTab, or only switches tabs when it is already open. Opening
        /// is refused while the roster panel or a conversation panel is open; those panels are
        /// found by type name and their static IsOpen property is read by reflection.
        /// </summary>
        internal void Open(int startTab = 0)
        {
            if (Player.m_localPlayer == null || GUIManager.CustomGUIFront == null ||
                Player.m_localPlayer.IsDead()) return;
            if (Opened) { SetTab(startTab); return; }
            Type rosterPanel = AccessTools.TypeByName("ValheimNpc.RosterPanel");
            Type npcPanel = AccessTools.TypeByName("TravsServerNPCs.UI.NpcPanel");
            Type dialoguePanel = AccessTools.TypeByName("TravsServerNPCs.UI.DialoguePanel");
            if ((bool)AccessTools.Property(rosterPanel, "IsOpen").GetValue(null, null))
            {
                Plugin.Say(Player.m_localPlayer, "Close the F6 roster before opening your notebook.");
                return;
            }
            if ((bool)AccessTools.Property(npcPanel, "IsOpen").GetValue(null, null) ||
                (bool)AccessTools.Property(dialoguePanel, "IsOpen").GetValue(null, null))
            {
                Plugin.Say(Player.m_localPlayer, "Close the conversation before opening your notebook.");
                return;
            }
            // Owner and notes key are captured before any widgets are built, because the notes
            // listener and SaveNotes read both.
            noteOwner = Player.m_localPlayer;
            notesKey = NotebookModel.NotesKey(ZNet.instance.GetWorldUID());
            wasInventoryOpen = InventoryGui.IsVisible();
            // The inventory is shown alongside the notebook; wasInventoryOpen, recorded just
            // before, decides whether Close hides it again.
            InventoryGui.instance.Show(null, 1);
            root = new GameObject("RB Settlement Notebook", typeof(RectTransform),
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = BookOrder;
            MessageHud messages = MessageHud.instance;
            if (messages)
            {
                // The centre message is raised highest so it sits above both the notebook and the
                // side message text.
                RaiseCaption(messages.m_messageCenterText, 32764);
                RaiseCaption(messages.m_messageText, 32763);
            }
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            // Layout is authored for 1920 × 1080 and scales with the screen, weighted evenly
            // between width and height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // The backdrop is stretched over the whole screen with 0-to-1 anchors and zero
            // offsets; raycasts on make it absorb clicks aimed at anything behind the notebook.
            Image shade = Box(root.transform, "Notebook backdrop", Vector2.zero, 0f, 0f,
                new Color(0.025f, 0.020f, 0.015f, 0.82f));
            RectTransform shadeRect = shade.rectTransform;
            shadeRect.anchorMin = Vector2.zero; shadeRect.anchorMax = Vector2.one;
            shadeRect.offsetMin = shadeRect.offsetMax = Vector2.zero; shade.raycastTarget = true;
            Transform book = GUIManager.Instance.CreateWoodpanel(root.transform, Centre, Centre,
                Vector2.zero, 1100, 740, false).transform;

            Label(book, "SETTLEMENT NOTEBOOK", 34, new Vector2(-35, 312), 850, 55, Color.white, TextAnchor.MiddleCenter);
            Button(book, "Close", new Vector2(445, 315), 135, 40, Close);
            string[] tabs = { "Guilds", "Crew", "Town", "Notes", "Campaign" };
            // Tab buttons sit 200 units apart: x = -400, -200, 0, 200, 400. tabIndex copies the
            // loop variable so each delegate keeps its own tab.
            for (int index = 0; index < tabs.Length; index++)
            {
                int tabIndex = index;
                Button(book, tabs[index], new Vector2(-400 + index * 200, 245), 185, 40, delegate { SetTab(tabIndex); });
            }

            Box(book, "Contents page", new Vector2(-330, -25), 335, 460, new Color(0.56f, 0.44f, 0.29f));
            Box(book, "Record page", new Vector2(170, -25), 635, 460, new Color(0.82f, 0.73f, 0.56f));
            Box(book, "Book seam", new Vector2(-150, -25), 7, 460, new Color(0.25f, 0.16f, 0.08f));
            body = book.gameObject;
            // Row buttons step down 48 units from y 165, so row 7 sits at -171.
            for (int row = 0; row < rows.Length; row++)
            {
                int rowIndex = row;
                rows[row] = Button(book, "", new Vector2(-330, 165 - row * 48),
                    305, 43, delegate { Select(rowIndex); });
            }
            // On Town, "<" steps back through TurnTownPage, which skips locked pages; on every
            // other tab the page simply drops by one and stops at 0.
            Button(book, "<", new Vector2(-440, -285), 70, 34,
                delegate { if (tab == 2) TurnTownPage(-1); else page = Math.Max(0, page - 1); Refresh(); });
            // ">" moves pages only on Town and Crew. On Crew it advances while a further page has
            // members: with 10 members page 0 goes to 1 (8 < 10), and page 1 stays because 16 is
            // not below 10.
            Button(book, ">", new Vector2(-220, -285), 70, 34,
                delegate { if (tab == 2) TurnTownPage(1); else if (tab == 1 && (page + 1) * 8 < Crew.Members.Length) page++; Refresh(); });

            heading = Label(book, "", 29, new Vector2(170, 163), 575, 60, Ink);
            details = Label(book, "", 22, new Vector2(170, -65), 575, 375, Ink);
            footer = Label(book, "", 18, new Vector2(0, -327), 980, 34, Color.white, TextAnchor.MiddleCenter);

            // The input field sits on the paper image, so clicking anywhere on the paper focuses
            // it.
            Image paper = Box(book, "Personal notes", new Vector2(170, -35), 575, 285,
                new Color(0.91f, 0.85f, 0.72f));
            paper.raycastTarget = true;
            notes = paper.gameObject.AddComponent<InputField>();
            notes.lineType = InputField.LineType.MultiLineNewline;
            notes.characterLimit = 6000;
            notes.textComponent = Label(paper.transform, "", 21, Vector2.zero, 545, 260, Ink);
            notes.textComponent.raycastTarget = true;
            // Each edit goes straight into the player's custom data, trimmed by LimitNotes, but
            // the profile is written to disk only by SaveNotes.
            notes.onValueChanged.AddListener(delegate(string value)
            {
                if (loadingNotes || noteOwner == null) return;
                noteOwner.m_customData[notesKey] = NotebookModel.LimitNotes(value);
                notesStatus.text = "Notes updated — Save or close the notebook to keep them.";
            });
            notesStatus = Label(book, "", 17, new Vector2(170, -205), 575, 45, Muted);
            // Loading the stored notes under loadingNotes keeps the listener from rewriting them
            // and from showing the "updated" status.
            loadingNotes = true;
            notes.text = noteOwner.m_customData.TryGetValue(notesKey, out string notesText) ?
                NotebookModel.LimitNotes(notesText) : "";
            loadingNotes = false;
            Button(book, "Save notes", new Vector2(170, -270), 175, 36, SaveNotes).gameObject.name = "RB Save notes";
            // Labels are indexed by action constant, not by display order: index 0 is
            // BunkhouseWood and index 10 is PostCoal, matching the constants below.
            string[] townActions =
            {
                "Bunkhouse: give Wood (up to 500)",
                "Yard: give Wood (up to 500)",
                "Yard: give Stone (up to 250)",
                "Fund wages: up to 100 Coins",
                "Begin clearing watch",
                "Protect grove: 30 Wood",
                "Replant: 20 Wood",
                "Bunkhouse: give Stone (up to 250)",
                "Bunkhouse: give Coal (1)",
                "Trading post: give Wood (up to 500)",
                "Trading post: give Coal (1)"
            };
            // Buttons are created in TownActionOrder and named "RB Town action " plus their action
            // index, which is how SetTownActions finds them. These starting positions only matter
            // until SetTownActions restacks the visible buttons.
            for (int n = 0; n < TownActionOrder.Length; n++)
            {
                int actionIndex = TownActionOrder[n];
                int position = n < 9 ? n : n - 9;
                Button(book, townActions[actionIndex], new Vector2(-330, 165 - position * 51),
                    305, 44, delegate { TownAction(actionIndex); }).gameObject.name = "RB Town action " + actionIndex;
            }
            // Lodge buttons take indices from GreenwardActionOffset upward, one per construction
            // resource; index 12, for example, is Resources[1].
            for (int resource = 0; resource < GreenwardConstruction.Resources.Length; resource++)
            {
                int actionIndex = GreenwardActionOffset + resource;
                string item = GreenwardConstruction.Resources[resource];
                Button(book, "Lodge: give " + GreenwardConstruction.Label(item), new Vector2(-330, 165 - resource * 51),
                    305, 44, delegate { TownAction(actionIndex); }).gameObject.name = "RB Town action " + actionIndex;
            }
            // Several buttons below share the top slot at y 165; SetTownActions shows only those
            // that belong to the current page and project state.
            Button(book, "Request a woodcutter", new Vector2(-330, 165), 305, 44, HiringNetwork.RequestApplicant)
                .gameObject.name = "RB Lodge referral";
            // The two shortcuts set page 3 or page 4 directly, without TurnTownPage's chapter
            // checks, and each is hidden while its own page is showing.
            Button(book, "Town square", new Vector2(65, -283), 220, 40, delegate { page = 3; Refresh(); })
                .gameObject.name = "RB Square shortcut";
            Button(book, "Operating stores", new Vector2(315, -283), 220, 40, delegate { page = 4; Refresh(); })
                .gameObject.name = "RB Stores shortcut";
            Button(book, "Record bunkhouse repairs", new Vector2(-330, 165), 305, 44,
                delegate { TownSquareNetwork.Request(BunkhouseConstruction.RegisterFurnishingsAction); Refresh(); }).gameObject.name = "RB B04 furnishings";
            // Toggling redraws the outline and the page at once instead of waiting for the next
            // timer tick.
            Button(book, "Show square boundary", new Vector2(-330, 111), 305, 44, delegate
            {
                outline.ToggleSquare();
                outline.Refresh(Player.m_localPlayer);
                Refresh();
            }).gameObject.name = "RB Square boundary";
            // Each square button sends its index 0 to 3 as the request id; SetTownActions shows
            // only the one that matches the square's current stage.
            string[] squareActions = { "Ask Edda for the survey", "Survey here", "Inspect and open",
                "Record my replacement benches" };
            for (int n = 0; n < squareActions.Length; n++)
            {
                int action = n;
                Button(book, squareActions[n], new Vector2(-330, 165), 305, 44,
                    delegate { TownSquareNetwork.Request(action); Refresh(); }).gameObject.name = "RB Square " + action;
            }

            // World input is blocked and auto-run is cleared so the character does not keep moving
            // while the notebook is open.
            GUIManager.BlockInput(true);
            noteOwner.m_autoRun = false;
            SetTab(startTab);
        }

        /// <summary>
        /// Switching tabs resets the page, the selection, the chosen crew member and any half-made
        /// grove choice. Notes widgets show only on tab 3, where the text is reloaded from custom
        /// data.
        /// </summary>
        internal void SetTab(int value)
        {
            if (!Opened) return;
            pendingGrove = null;
            tab = value; page = selected = 0; selectedCrew = null;
            bool notesTab = tab == 3;
            notes.gameObject.SetActive(notesTab);
            notesStatus.gameObject.SetActive(notesTab);
            body.transform.Find("RB Save notes").gameObject.SetActive(notesTab);
            details.gameObject.SetActive(!notesTab);
            SetTownActions();
            if (notesTab)
            {
                loadingNotes = true;
                notes.text = noteOwner.m_customData.TryGetValue(notesKey, out string text) ?
                    NotebookModel.LimitNotes(text) : "";
                loadingNotes = false;
                notesStatus.text = "Private notes for this character in this world.";
            }
            Refresh();
        }

        /// <summary>
        /// On Campaign a row maps through visiblePages; on the other tabs it is offset by the page,
        /// e.g. page 1 row 2 selects entry 10. Crew selection is kept by Id, so it follows the
        /// member if the list order changes.
        /// </summary>
        private void Select(int row)
        {
            selected = tab == 4 ? visiblePages[row] : page * 8 + row;
            if (tab == 1 && selected < Crew.Members.Length) selectedCrew = Crew.Members[selected].Id;
            Refresh();
        }

        /// <summary>
        /// Reads the static State property of the quest client type by reflection on each call.
        /// </summary>
        private static PlayerStateView GuildState() =>
            (PlayerStateView)AccessTools.Property(AccessTools.TypeByName("TravsServerNPCs.Client.QuestClient"),
                "State").GetValue(null, null);

        /// <summary>
        /// Returns "" when the camp site or the player is unknown. It prefers the arrival guide's
        /// speaker hint when guideSpeaker is true, otherwise a bearing from the x/z offset to the
        /// camp and the camera's yaw; any non-empty hint gets two leading newlines so callers can
        /// append it.
        /// </summary>
        private string LandingHint(bool guideSpeaker = true)
        {
            StorySite camp = StoryNetwork.View?.Sites?.FirstOrDefault(site => site.Id == "camp");
            if (camp == null || Player.m_localPlayer == null) return "";
            Vector3 position = Player.m_localPlayer.transform.position;
            float? heading = GameCamera.instance != null ?
                GameCamera.instance.transform.eulerAngles.y : (float?)null;
            string hint = guideSpeaker ? arrivalGuide.Hint(position, heading) : "";
            if (hint.Length == 0)
                hint = NotebookModel.LandingBearing(camp.X - position.x, camp.Z - position.z, heading);
            return hint.Length == 0 ? "" : "\n\n" + hint;
        }

        /// <summary>
        /// Falls back to fixed instructions until site "b04" appears in the snapshot; after that it
        /// returns a bearing from the player to that site.
        /// </summary>
        private static string BunkhouseHint()
        {
            StorySite bunkhouse = StoryNetwork.View?.Sites?.FirstOrDefault(site => site.Id == "b04");
            if (bunkhouse == null)
                return "Bring Wood, Stone or Coal to the landing. In Town, choose a bunkhouse contribution to survey the plot.";
            Vector3 position = Player.m_localPlayer.transform.position;
            float? heading = GameCamera.instance != null ?
                GameCamera.instance.transform.eulerAngles.y : (float?)null;
            return NotebookModel.BunkhouseBearing(
                bunkhouse.X - position.x, bunkhouse.Z - position.z, heading);
        }

        /// <summary>
        /// Rebuilds the open page: button visibility first, then the Campaign page list, the row
        /// labels, and finally the heading, details and footer of the current tab.
        /// </summary>
        private void Refresh()
        {
            if (!Opened) return;
            SetTownActions();
            details.fontSize = 22;
            if (tab == 4)
            {
                // The selection survives only if its page is still visible; otherwise it moves to
                // the first visible page, or to -1 when none are.
                visiblePages = CampaignOffers.NotebookPages(StoryNetwork.View);
                if (Array.IndexOf(visiblePages, selected) < 0) selected = visiblePages.Length > 0 ?
                    visiblePages[0] : -1;
            }
            // Row i is page * 8 + row. On Campaign the page always stays 0, so row and i agree
            // with the mapping in Select; the Town and Notes tabs show no rows.
            for (int row = 0; row < rows.Length; row++)
            {
                int i = page * 8 + row;
                rows[row].gameObject.SetActive(tab == 0 ? i < NotebookModel.Guilds.Length :
                    tab == 1 ? i < Crew.Members.Length : tab == 4 && i < visiblePages.Length);
                if (rows[row].gameObject.activeSelf)
                    rows[row].GetComponentInChildren<Text>().text = tab == 0 ? NotebookModel.Guilds[i].Name : tab == 1 ? Crew.Members[i].Name :
                        (visiblePages[i] + 1) + ". " + StoryNetwork.View.Pages[visiblePages[i]].Name;
            }

            if (tab == 0)
            {
                // The selection is clamped to the last guild, so a stale index cannot run past the
                // list.
                selected = Math.Min(selected, NotebookModel.Guilds.Length - 1);
                GuildInfo guild = NotebookModel.Guilds[selected];
                string rank = NotebookModel.Rank(guild.Id, GuildState().Factions);
                heading.text = guild.Name;
                // An established guild the player has not joined, while the roof chapter is in
                // progress, points the player at the shared bunkhouse work.
                bool greensWork = guild.Established && rank == "Not joined" &&
                    StoryNetwork.View?.WorkingOnRoof == true;
                string guidance = greensWork ?
                    "Build the shared bunkhouse for A Roof Before Rain. Town shows the materials and any clearing work." :
                    guild.Established ? NotebookModel.GreenwardGuidance(rank, StoryNetwork.View?.Completed) :
                        "This guild belongs to a later chapter.";
                // An unestablished guild the player has not joined shows "Not yet established"
                // instead of the raw rank.
                details.text = "Standing: " + (!guild.Established && rank == "Not joined" ? "Not yet established" : rank) +
                    "\n\n" + guild.Purpose + "\n\n" + guidance;
                if (greensWork)
                    details.text += "\n\n" + BunkhouseHint();
                else if (guild.Established && rank == "Not joined" && StoryNetwork.View?.Completed <= 1)
                    details.text += LandingHint(StoryNetwork.View?.Completed == 0);
                footer.text = "Personal guild standings • " + NotebookShortcut.ToString() + " closes the notebook";
            }
            else if (tab == 1)
            {
                // Falls back to the first member when the chosen one has left; with no crew,
                // member is null and the crew status text is shown.
                CrewMember member = Crew.Members.FirstOrDefault(m => m.Id == selectedCrew) ?? Crew.Members.FirstOrDefault();
                heading.text = member?.Name ?? "Your crew";
                details.text = member == null ? Crew.Status :
                    member.Role + " · Level " + member.Level + "\n\n" + member.State +
                    "\n\nHome: " + member.Place + "\nHealth: " + Mathf.CeilToInt(member.Health) +
                    " / " + Mathf.CeilToInt(member.MaxHealth) + "\nLoyalty: " + member.Loyalty +
                    " / 100" + CrewSource.PayrollDetails(member) +
                    "\n\nUse the F6 roster or speak with your Viking to manage orders, equipment and housing.";
                // Page count is ceil(members / 8) with a minimum of 1: 10 members give (10 + 7) /
                // 8 = 2, and 0 members give 1.
                footer.text = Crew.Members.Length + " crew • " + Crew.Status + " • Page " +
                    (page + 1) + " / " + Math.Max(1, (Crew.Members.Length + 7) / 8);
            }
            else if (tab == 4)
            {
                StorySnapshot view = StoryNetwork.View;
                // selected is -1 when no campaign pages are visible, so the placeholder heading is
                // shown.
                heading.text = selected < 0 || view == null ? "World campaign" : view.Pages[selected].Name;
                details.fontSize = 18;
                details.text = selected < 0 || view == null ?
                    "No campaign entries available yet. Speak with Edda at the landing." :
                    view.Pages[selected].Status + "\n\n" + view.Pages[selected].Text;
                if (view != null && selected == 0 && view.ArrivalSpeakers?.Length > 0)
                    details.text += LandingHint();
                if (selected == 1 && view != null && view.WorkingOnRoof)
                    details.text += "\n\n" + BunkhouseHint();
                footer.text = view == null ? "The server must run the same companion version." :
                    "World story: " + view.Completed + " / 8 complete · Guild ranks, crew and reward claims remain personal.";
            }
            else if (tab == 2)
            {
                // Town pages 0 to 4: settlement, trading post, guild lodge, town square, operating
                // stores.
                heading.text = page == 0 ? "Boughhaven" : page == 1 ?
                    "Brokk's trading post" : page == 2 ? "Greenward guild lodge" :
                    page == 3 ? "Boughhaven town square" : "Communal operating stores";
                details.fontSize = page == 2 ? 17 : 18;
                // The host builds project summaries from its local chapter state; other players
                // read the strings in the shared snapshot and see a waiting line until it arrives.
                details.text = page == 4 ? StoryNetwork.View?.Stores ?? "Reading native reserve chests…" :
                    page == 3 ? StoryNetwork.View?.Square ?? "Waiting for the shared square record." :
                    page == 2 ? (ChapterRuntime.Host ? GreenwardConstruction.Summary(Plugin.Instance.Chapter.State) :
                        StoryNetwork.View?.Greenward ?? "Waiting for the shared guild record.") :
                    page == 1 ? (ChapterRuntime.Host ? TradingPostConstruction.Summary(
                        Plugin.Instance.Chapter.State) : StoryNetwork.View?.TradingPost ?? "Waiting for the shared project record.") :
                    ChapterRuntime.Host ? Plugin.Instance.Chapter.Summary() :
                    StoryNetwork.View?.Town ?? "Waiting for the shared settlement record.";
                // Before the square opens, the guidance depends on the stage reached: surveyed,
                // offered but not surveyed, or only unlocked by finishing the arrivals step.
                if (page == 3 && StoryNetwork.View?.SquareOpen == false)
                {
                    if (StoryNetwork.View.SquareOffered || CampaignOffers.Done(StoryNetwork.View, "rb_01_arrivals"))
                        details.text += StoryNetwork.View.SquareSurveyed ?
                            "\n\nGold dashes mark the 12 × 12 m square. Blue dashes mark the 4 × 4 m cart entrance to the south. Clear inside the fixed boundary, then choose Inspect and open." :
                            StoryNetwork.View.SquareOffered ?
                                "\n\nGold dashes mark the 12 × 12 m square. Blue dashes mark the 4 × 4 m cart entrance to the south. Stand at the centre within 100 m of the landing or 60 m of the bunkhouse. Choose Survey here to stake this site." :
                                "\n\nGold dashes mark the 12 × 12 m square. Blue dashes mark the 4 × 4 m cart entrance to the south. Ask Edda for the survey. Then stand at the centre of your chosen site and select Survey here.";
                }
                // Network result messages are appended only on the pages their requests belong to.
                if (page == 0 && TownSquareNetwork.RequestedAction == BunkhouseConstruction.RegisterFurnishingsAction &&
                    !string.IsNullOrEmpty(TownSquareNetwork.Message))
                    details.text += "\n\n" + TownSquareNetwork.Message;
                if (page == 0 && !string.IsNullOrEmpty(ClearingWatchNetwork.Message))
                    details.text += "\n\n" + ClearingWatchNetwork.Message;
                if (page == 3 && (StoryNetwork.View?.SquareOpen != true ||
                    TownSquareNetwork.CheckingSeats) && !string.IsNullOrEmpty(TownSquareNetwork.Message))
                    details.text += "\n\n" + TownSquareNetwork.Message;
                if (page < 3 && !string.IsNullOrEmpty(ContributionNetwork.Message))
                    details.text += "\n\n" + ContributionNetwork.Message;
                // While a grove choice is armed on page 0, the footer asks for the confirming
                // click instead of showing the page count.
                footer.text = pendingGrove != null && page == 0 ?
                    "This choice binds Boughhaven. Select the same branch again to confirm." :
                    "Town projects " + (page + 1) + " / " + 5 + " · Use < and > to switch.";
                // Once the lodge is open, page 2's text is replaced entirely by hiring
                // instructions, ignoring the summary and messages built above.
                if (page == 2 && StoryNetwork.View?.LodgeOpen == true)
                {
                    details.text = "Visit the hiring apron beside Yrsa's lodge. Request a woodcutter here. New applicants meet you beside the repair bench inside. Speak to the applicant to pay " +
                        HiringPolicy.Price + " Coins and hire.";
                    if (!string.IsNullOrEmpty(HiringNetwork.ReferralMessage))
                        details.text += "\n\n" + HiringNetwork.ReferralMessage;
                    footer.text = "Greenward guild lodge · Town projects 3 / 5";
                }
            }
            else
            {
                heading.text = "My settlement notes";
                footer.text = "Your notes stay with this character and world, even if the book is lost.";
            }
            // Town and campaign text pass through SettlementNames.Display before being shown.
            if (tab == 2 || tab == 4) details.text = SettlementNames.Display(details.text);
        }

        /// <summary>
        /// Shows and hides every named town and square button for the current tab, page and
        /// snapshot, and stacks the visible action buttons from the top.
        /// </summary>
        private void SetTownActions()
        {
            bool lodgeHiring = tab == 2 && page == 2 && StoryNetwork.View?.LodgeOpen == true;
            body.transform.Find("RB Lodge referral").gameObject.SetActive(lodgeHiring);
            body.transform.Find("RB Stores shortcut").gameObject.SetActive(tab == 2 && page != 4);
            body.transform.Find("RB Square shortcut").gameObject.SetActive(tab == 2 && page != 3);
            var view = StoryNetwork.View;
            RectTransform boundary = (RectTransform)body.transform.Find("RB Square boundary");
            boundary.gameObject.SetActive(tab == 2 && page == 3 && view?.SquareOpen == true);
            if (boundary.gameObject.activeSelf)
                boundary.GetComponentInChildren<Text>().text = outline.ReviewSquare ?
                    "Hide square boundary" : "Show square boundary";
            // Exactly one square button can show: 3 once the square is open, 0 before it is
            // offered, 2 once surveyed, and 1 when offered but not yet surveyed.
            int squareAction = view?.SquareOpen == true ? 3 :
                view?.SquareOffered != true ? 0 : view.SquareSurveyed ? 2 : 1;
            for (int action = 0; action <= 3; action++)
                body.transform.Find("RB Square " + action).gameObject.SetActive(
                    tab == 2 && page == 3 && view != null && action == squareAction);
            int position = 0;
            // The first 11 entries follow TownActionOrder; later n values are used directly as
            // lodge indices. Indices below 9 live on page 0, 9 and 10 on page 1, and the rest on
            // page 2. Visible buttons stack 51 units apart, so if only BunkhouseWood and
            // BunkhouseCoal show they land at y 165 and 114.
            for (int n = 0; n < TownActionOrder.Length + GreenwardConstruction.Resources.Length; n++)
            {
                int actionIndex = n < TownActionOrder.Length ? TownActionOrder[n] : n;
                int actionPage = actionIndex < 9 ? 0 : actionIndex < 11 ? 1 : 2;
                string project = TownPayment(actionIndex).Item1;
                // A button disappears once its project is built; actions with no project (watch,
                // grove) are never counted as built.
                bool built = project != null && (view?.BuiltProjects?.Contains(project) ?? false);
                RectTransform button = (RectTransform)body.transform.Find("RB Town action " + (actionIndex));
                bool visible = tab == 2 && page == actionPage && !built && !lodgeHiring &&
                    ActionAvailable(actionIndex, view);
                button.gameObject.SetActive(visible);
                if (visible) button.anchoredPosition = new Vector2(-330, 165 - (position++) * 51);
            }
            // The furnishings button shows on page 0 once the bunkhouse is built, placed just
            // under the last visible action.
            RectTransform furnishings = (RectTransform)body.transform.Find("RB B04 furnishings");
            bool visibleFurnishings = tab == 2 && page == 0 &&
                (view?.BuiltProjects?.Contains("bunkhouse") ?? false);
            furnishings.gameObject.SetActive(visibleFurnishings);
            if (visibleFurnishings) furnishings.anchoredPosition = new Vector2(-330, 165 - position * 51);
            // Grove labels switch to their confirm wording while that branch is armed.
            if (tab == 2 && page == 0)
            {
                body.transform.Find("RB Town action " + SetGrove)
                    .GetComponentInChildren<Text>(true).text = pendingGrove == "preserve" ?
                    "Confirm protection · 30 Wood" : "Protect grove: 30 Wood";
                body.transform.Find("RB Town action " + ReplantGrove)
                    .GetComponentInChildren<Text>(true).text = pendingGrove == "replant" ?
                    "Confirm replanting · 20 Wood" : "Replant: 20 Wood";
            }
        }

        /// <summary>
        /// Walks from the current page in the given direction, skipping page 1 until the roof step
        /// is done and page 2 until the charter step is done. If it reaches either end it leaves
        /// the page unchanged. Example: from page 0 with the roof not done but the charter done,
        /// "&gt;" lands on page 2.
        /// </summary>
        private void TurnTownPage(int direction)
        {
            StorySnapshot view = StoryNetwork.View;
            for (int next = page + direction; next >= 0 && next <= 4; next += direction)
            {
                if (next == 1 && !CampaignOffers.Done(view, "rb_02_roof")) continue;
                if (next == 2 && !CampaignOffers.Done(view, "rb_03_charter")) continue;
                page = next;
                return;
            }
        }

        /// <summary>
        /// With no snapshot nothing is offered. Each action is tied to its campaign step; anything
        /// unmatched (the bunkhouse wood, stone and coal) shows while the roof step is active or
        /// done.
        /// </summary>
        private static bool ActionAvailable(int action, StorySnapshot view)
        {
            if (view == null) return false;
            if (action == SteadyWages) return CampaignOffers.Active("rb_05_share_burden") ||
                CampaignOffers.Done(view, "rb_05_share_burden");
            if (action == ClearingWatch) return CampaignOffers.Active("rb_06_marks") &&
                !CampaignOffers.Done(view, "rb_06_marks");
            if (action == SetGrove || action == ReplantGrove)
                return CampaignOffers.Active("rb_07_grove") && !CampaignOffers.Done(view, "rb_07_grove");
            if (action == YardWood || action == YardStone)
                return CampaignOffers.Active("rb_08_hearth");
            if (action == PostWood || action == PostCoal)
                return CampaignOffers.Active("rb_b03_trading_post");
            if (action >= GreenwardActionOffset)
                return CampaignOffers.Active("rb_b05_greenward_station");
            return CampaignOffers.Active("rb_02_roof") || CampaignOffers.Done(view, "rb_02_roof");
        }

        // null meaning marks an invitation rather than a payment.
        private static (string, string) TownPayment(int action)
        {
            // Lodge actions map by subtracting TownActionOrder.Length, so action 13 pays
            // Resources[2] to "greenward_station".
            switch (action)
            {
                case BunkhouseWood: return ("bunkhouse", "Wood");
                case BunkhouseStone: return ("bunkhouse", "Stone");
                case BunkhouseCoal: return ("bunkhouse", "Coal");
                case YardWood: return ("timber_yard", "Wood");
                case YardStone: return ("timber_yard", "Stone");
                case SteadyWages: return ("treasury", "Coins");
                case PostWood: return ("trading_post", "Wood");
                case PostCoal: return ("trading_post", "Coal");
            }
            int greenward = action - TownActionOrder.Length;
            if (greenward >= 0 && greenward < GreenwardConstruction.Resources.Length)
                return ("greenward_station", GreenwardConstruction.Resources[greenward]);
            return (null, null);
        }

        /// <summary>
        /// Each constant indexes the label array in Open; display order comes from TownActionOrder
        /// instead, which puts the bunkhouse actions first.
        /// </summary>
        private const int BunkhouseWood = 0, YardWood = 1, YardStone = 2, SteadyWages = 3,
            ClearingWatch = 4, BunkhouseStone = 7, BunkhouseCoal = 8, PostWood = 9, PostCoal = 10,
            SetGrove = 5, ReplantGrove = 6;
        /// <summary>
        /// Must equal TownActionOrder.Length: SetTownActions numbers lodge buttons from that
        /// length, and TownPayment subtracts it.
        /// </summary>
        private const int GreenwardActionOffset = 11;
        private static readonly int[] TownActionOrder = {
            BunkhouseWood, BunkhouseStone, BunkhouseCoal, YardWood, YardStone, SteadyWages,
            ClearingWatch, SetGrove, ReplantGrove, PostWood, PostCoal };
        /// <summary>
        /// Payments start a contribution request, the clearing watch starts directly, and grove
        /// choices need two clicks on the same branch. Any exception is logged and reported to the
        /// player instead of propagating into the UI callback.
        /// </summary>
        private void TownAction(int action)
        {
            try
            {
                (string project, string resource) = TownPayment(action);
                if (project != null)
                {
                    pendingGrove = null;
                    ContributionNetwork.Begin(project, resource);
                    Refresh();
                    return;
                }
                if (action == ClearingWatch)
                {
                    pendingGrove = null;
                    ClearingWatchNetwork.Start();
                }
                else if (action == SetGrove || action == ReplantGrove)
                {
                    string branch = action == SetGrove ? "preserve" : "replant";
                    // The host reads the branch from its own chapter state; other players read it
                    // from the snapshot. An existing choice blocks any new one.
                    string chosen = ChapterRuntime.Host ? Plugin.Instance.Chapter.State?.Story?.GroveBranch :
                        StoryNetwork.View?.Grove;
                    if (chosen != null)
                    {
                        pendingGrove = null;
                        Plugin.Say(Player.m_localPlayer, "The town has already chosen to " + chosen + " the grove.");
                        return;
                    }
                    // The first click arms a branch and the second click on the same branch
                    // commits it; clicking the other branch re-arms for that branch instead.
                    if (pendingGrove != branch)
                    {
                        pendingGrove = branch;
                        Refresh();
                        Plugin.Say(Player.m_localPlayer, "WORLD CHOICE: " + (action == SetGrove ?
                            "protect the grove for 30 Wood." :
                            "replant for 20 Wood and three new saplings.") +
                            " Select the same action again to commit for all settlers.");
                        return;
                    }
                    pendingGrove = null;
                    ContributionNetwork.Begin(branch == "preserve" ? "grove:preserve" : "grove:replant", "Wood");
                }
                Refresh();
            }
            catch (Exception error)
            {
                Plugin.Instance.LogWarning(error.ToString());
                Plugin.Say(Player.m_localPlayer,
                    "The town action could not finish. Check the ledger before trying again.");
            }
        }

        /// <summary>
        /// Writes only when the owner is still the local player in the same world, and writes the
        /// profile to disk unless diagnostics testing is on.
        /// </summary>
        private void SaveNotes()
        {
            if (noteOwner == null || noteOwner != Player.m_localPlayer ||
                ZNet.instance == null || notesKey != NotebookModel.NotesKey(ZNet.instance.GetWorldUID())) return;
            noteOwner.m_customData[notesKey] = NotebookModel.LimitNotes(notes.text);
            if (Game.instance != null && !Diagnostics.Testing) Game.instance.SavePlayerProfile(false, false);
            notesStatus.text = "Notes saved.";
        }

        /// <summary>
        /// Caption canvases are restored even when the notebook is not open, and only if their
        /// order still equals the raised value, so a canvas whose order was changed in between
        /// keeps that order.
        /// </summary>
        internal void Close()
        {
            foreach (KeyValuePair<Canvas, (int, int)> row in captionOrders)
                if (row.Key && row.Key.sortingOrder == row.Value.Item2)
                    row.Key.sortingOrder = row.Value.Item1;
            captionOrders.Clear();
            if (!Opened) return;
            // Notes are saved before the window is destroyed.
            SaveNotes();
            UnityEngine.Object.Destroy(root);
            root = null;
            GUIManager.BlockInput(false);
            pendingGrove = null;
            // Hides the inventory only if it was closed before the notebook opened it.
            if (!wasInventoryOpen && InventoryGui.instance != null) InventoryGui.instance.Hide();
            noteOwner = null;
        }

        /// <summary>
        /// World labels and the crew HUD hide while the player is dead, the notebook, inventory,
        /// menu, console or a text prompt is open, or the HUD is hidden. It reads the local player
        /// without a null check, and Tick only reaches it after confirming the player exists.
        /// </summary>
        private bool WorldHudVisible() =>
            !Player.m_localPlayer.IsDead() && !Opened && !InventoryGui.IsVisible() && !Menu.IsVisible() &&
            !Console.IsVisible() && !TextInput.IsVisible() && Hud.instance.IsVisible() &&
            !Hud.IsUserHidden();

        /// <summary>
        /// Builds the crew canvas once, at order 100 so it sorts below the notebook, with the panel
        /// pinned to the top-left corner at (20, -115). After that it only updates the survey
        /// caption and the crew text.
        /// </summary>
        private void DrawHud()
        {
            if (hud == null && GUIManager.CustomGUIFront != null)
            {
                hudCanvas = new GameObject("RB Crew canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                Canvas canvas = hudCanvas.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 100;
                CanvasScaler scaler = hudCanvas.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                hud = new GameObject("RB Crew HUD", typeof(RectTransform), typeof(Image));
                hud.transform.SetParent(hudCanvas.transform, false);
                RectTransform rect = (RectTransform)hud.transform;
                rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(20, -115); rect.sizeDelta = new Vector2(330, 210);
                Image image = hud.GetComponent<Image>();
                image.color = new Color(0.08f, 0.07f, 0.05f, 0.78f);
                image.raycastTarget = false;
                hudText = Label(hud.transform, "", 17, Vector2.zero, 306, 190, Color.white);
                hudText.rectTransform.anchorMax = hudText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            }
            if (hud == null) return;
            // The survey caption is created the first time the outline has caption text, centred
            // 118 units above the bottom edge.
            if (outline.Caption != null && !surveyCaption)
            {
                surveyCaption = Label(hudCanvas.transform, "", 22, Vector2.zero, 680, 40,
                    Color.white, TextAnchor.MiddleCenter);
                surveyCaption.rectTransform.anchorMin = surveyCaption.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                surveyCaption.rectTransform.anchoredPosition = new Vector2(0, 118);
                surveyCaption.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(1, -1);
            }
            if (surveyCaption && outline.Caption != null)
                surveyCaption.text = outline.Caption;
            bool visible = showCrew.Value && WorldHudVisible();
            hud.SetActive(visible);
            if (!visible) return;
            // At most five members are listed; a trailing line points to the notebook when there
            // are more.
            CrewMember[] shown = Crew.Members.Take(5).ToArray();
            hudText.text = "CREW  " + Crew.Members.Length + "    [" + NotebookShortcut + " notebook]\n" +
                (shown.Length == 0 ? Crew.Status :
                    string.Join("\n", shown.Select(m => m.Name + " — " + m.Role + "\n  " + m.State).ToArray())) +
                (Crew.Members.Length > 5 ? "\nMore crew in the notebook…" : "");
            // Panel height follows the content: no crew gives 70; 3 members give 48 + 3 × 46 =
            // 186; 7 members show five, giving 48 + 230 + 24 = 302. The text box is 18 units
            // shorter.
            float height = shown.Length == 0 ? 70 : 48 + shown.Length * 46 + (Crew.Members.Length > 5 ? 24 : 0);
            ((RectTransform)hud.transform).sizeDelta = new Vector2(330, height);
            hudText.rectTransform.sizeDelta = new Vector2(306, height - 18);
        }

        /// <summary>
        /// Close runs first so notes are saved and captions restored before the overlays and the
        /// HUD canvas are released.
        /// </summary>
        public void Dispose()
        {
            Close();
            squareMarkers.Clear();
            outline.Reset();
            Crew.Reset();
            if (hudCanvas != null) UnityEngine.Object.Destroy(hudCanvas);
        }
    }
}
