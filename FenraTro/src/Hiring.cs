/*
 * Decides whether a player may hire a guild recruit, keeps lodge applicants standing at the hiring
 * desk, and adds a craftable settlement notebook that opens on right-click or use. It also builds
 * the notebook's text and asks the server for story NPC network objects the client has not yet
 * received. The caller fills a HireFacts, and HiringPolicy.Reject returns the first failing
 * reason. LodgeApplicant's Harmony patches act only on applicants that Waiting accepts, and they
 * read a desk position that TryDesk caches in the NPC's ZDO. NpcNetworkSync.Tick is meant to be
 * called repeatedly; it keeps throttling and retry state in static fields and limits its requests
 * with NpcSyncRules.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FenraTro
{
    /// <summary>
    /// A plain bag of facts filled by the caller; it holds no logic of its own, and only Reject
    /// reads it here.
    /// </summary>
    public sealed class HireFacts
    {
        public bool Authenticated, CorrectWorld, VersionsValid, Rank, Valid, Eligible;
        public bool Hired, HasCapacity, Trusted, Promise;
        /// <summary>
        /// Reject accepts 0 to 5 inclusive, matching its "five metres" message.
        /// </summary>
        public float Distance;
        /// <summary>
        /// Compared against Price only; a Coins value equal to Price passes.
        /// </summary>
        public int Coins;
    }

    public static class HiringPolicy
    {
        // Filling the lodge must mean something: roster hands are never handed out for the
        // asking, and Greenward employment comes to the specialists.
        public const int Price = 750;
        // Contracts recorded at the old price are still honoured.
        internal const int LegacyPrice = 300;
        /// <summary>
        /// True only for 750 or 300; any other recorded amount does not count as a recorded price.
        /// </summary>
        internal static bool RecordedPrice(int price) { return price == Price || price == LegacyPrice; }
        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so an unverified player far from
        /// the recruit sees only the verification message. Returns null when every check passes.
        /// For example, Coins 500 with all else passing gives "Bring 750 Coins…", while Coins 750
        /// passes.
        /// </summary>
        public static string Reject(HireFacts facts)
        {
            if (!facts.Authenticated) return "Wait for the server to verify your current character before hiring.";
            if (!facts.CorrectWorld) return "Guild hiring is not enabled in this world.";
            if (!facts.VersionsValid) return "The installed NPC mod versions do not match this guild bridge.";
            if (!facts.Valid || !facts.Eligible) return "This Viking is not an eligible guild recruit.";
            if (facts.Hired) return "This worker has already been hired.";
            // The NaN test is needed because every comparison with NaN is false, so NaN would
            // otherwise pass the range checks.
            if (float.IsNaN(facts.Distance) || facts.Distance > 5f || facts.Distance < 0f) return "Move within five metres of the guild recruit.";
            if (!facts.Rank) return "Earn Greenward Apprentice membership from Yrsa before hiring this specialist.";
            if (!facts.HasCapacity) return "Your hired-worker limit has been reached.";
            if (!facts.Trusted) return "Resolve your outstanding reputation problems before recruiting.";
            // A promise is refused even when enough coins are present, because this check comes
            // before the coin check.
            if (facts.Promise) return "Guild employment fees must be paid up front; promises are not accepted.";
            if (facts.Coins < Price) return $"Bring {Price} Coins to hire. Brokk’s charter grant covers part of the fee.";
            return null;
        }
    }

    // Applicants for the lodge wait at its hiring desk until someone hires them or sends
    // them away.
    internal static class LodgeApplicant
    {
        /// <summary>
        /// ZDO key that caches the desk position; it is also passed as an argument to Approach.
        /// </summary>
        internal const string DeskKey = "rb_b05_hiring_desk";
        /// <summary>
        /// Once this flag is set, Waiting returns false, so both patches stop holding the Viking.
        /// </summary>
        internal const string SentAwayKey = "vnpc_leave_now";

        // Only strangers keep the door open: not anyone with a job, not a trader or a
        // hostile, and only on the story worlds this mod runs its recruiting on. A Viking
        // who has been sent away is released.
        private static bool Waiting(ValheimNpc.VikingNpc npc)
        {
            // Only the peer that owns the network object treats the Viking as waiting, so that
            // peer alone steers it and writes the desk cache.
            if (!Plugin.Tagged(npc) || !npc.NetView.IsOwner()) return false;
            ZDO z = npc.NetView.GetZDO();
            if (!(z.GetBool("rb_b05_applicant", false) || z.GetBool("rb_b05_starter", false))) return false;
            // An owner id or hire timestamp disqualifies the Viking even when IsHired reports
            // false.
            if (npc.IsHired() || z.GetLong("vnpc_owner_id", 0L) != 0L || z.GetLong("vnpc_hired_at", 0L) != 0L) return false;
            if (npc.IsTrader() || npc.IsHostile() || z.GetBool(SentAwayKey, false)) return false;
            return Plugin.VersionsValid && Plugin.TestWorld;
        }

        /// <summary>
        /// Reads the cached desk first and treats Vector3.zero as "not set". The server derives the
        /// position from the B05 construction state, which must be completed, moved and reviewed. A
        /// client derives it from the synced story snapshot: the b05 site plus the desk offset, on
        /// the same world and with the lodge open. Returns false, leaving desk unusable, when
        /// neither source is ready.
        /// </summary>
        private static bool TryDesk(ZDO z, out Vector3 desk)
        {
            desk = z.GetVec3(DeskKey, Vector3.zero);
            if (desk != Vector3.zero) return true;
            if (ZNet.instance.IsServer())
            {
                ConstructionState b5 = ChapterRuntime.Current?.State?.B05;
                if (b5 is null || !b5.Completed || !b5.ServiceMoved || !b5.RecruitReviewed) return false;
                desk = GreenwardConstruction.HiringDesk(b5);
            }
            else
            {
                StorySnapshot story = StoryNetwork.View;
                if (story is null || !story.LodgeOpen || story.World != ZNet.instance.GetWorldUID()) return false;
                StorySite site = story.Sites?.FirstOrDefault(s => s.Id == "b05");
                if (site is null) return false;
                desk = new Vector3(site.X, site.Y, site.Z) + GreenwardConstruction.HiringDeskOffset;
            }
            // Caching the result means later calls take the early return at the top and skip the
            // lookup.
            z.Set(DeskKey, desk);
            return true;
        }

        // A waiting applicant has no errand left, so its natural departure is held off
        // while it waits.
        [HarmonyPatch(typeof(ValheimNpc.VikingNpc), "ShouldLeaveWorld")]
        private static class NaturalDeparture
        {
            /// <summary>
            /// Only turns a true result into false; it never makes a Viking leave that would
            /// otherwise stay.
            /// </summary>
            private static void Postfix(ValheimNpc.VikingNpc __instance, ref bool __result)
            {
                if (__result && Waiting(__instance)) __result = false;
            }
        }

        // IdleMovement is what wanders a resident: here a waiting applicant stands at the
        // hiring desk in the lodge instead. Anything else the Viking is busy with wins.
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        private static class WaitAtDesk
        {
            /// <summary>
            /// Bound once through reflection to VikingNpc's non-public Approach, so each frame
            /// makes a direct delegate call.
            /// </summary>
            private static readonly Func<ValheimNpc.VikingNpc, Vector3, Vector3, float, float, object, float, bool> Approach =
                AccessTools.MethodDelegate<Func<ValheimNpc.VikingNpc, Vector3, Vector3, float, float, object, float, bool>>(
                    AccessTools.Method(typeof(ValheimNpc.VikingNpc), "Approach"));

            /// <summary>
            /// Returning true lets the original IdleMovement run; returning false replaces it. Any
            /// busy state, combat target, escort, guest sleep, pending quest wait, duel, or missing
            /// desk falls back to normal idle movement.
            /// </summary>
            private static bool Prefix(BaseAI __instance, Character ___m_character, float dt)
            {
                if (!ValheimNpc.VikingNpc.TryGet(___m_character, out ValheimNpc.VikingNpc npc) || !Waiting(npc)) return true;
                ZDO z = npc.NetView.GetZDO(); Vector3 desk;
                if (npc.IsDowned() || npc.IsBusy() || npc.IsFleeing() || npc.WantsMovementControl() ||
                    __instance.GetTargetCreature() != null ||
                    z.GetLong("vnpc_escort_player", 0L) != 0L || z.GetBool("vnpc_guest_sleep", false) ||
                    z.GetLong("vnpc_quest_wait", 0L) > ZNet.instance.GetTime().Ticks || z.GetLong("vnpc_duel_with", 0L) != 0L ||
                    !TryDesk(z, out desk)) return true;
                // When Approach returns true, the Viking is stopped. In both cases the original
                // idle wander is skipped this frame.
                if (Approach(npc, desk, desk, 0.65f, dt, DeskKey, 1.8f)) __instance.StopMoving();
                return false;
            }
        }
    }

    internal static class NotebookItem
    {
        internal const string Id = "RB_SettlementNotebook";
        /// <summary>
        /// Safe to call again: it returns early when the item already exists. It clones
        /// LeatherScraps and throws if either the item or its recipe fails to register.
        /// </summary>
        internal static void Register()
        {
            if (ItemManager.Instance.GetItem(Id) != null) return;
            CustomItem c = new CustomItem(Id, "LeatherScraps");
            ItemDrop.ItemData.SharedData s = c.ItemDrop.m_itemData.m_shared;
            s.m_name = "Settlement notebook"; s.m_description = "Your guild standings, your crew, and a place for your own notes. Right-click in your inventory to read. The crew HUD shows your notebook shortcut.";
            s.m_itemType = ItemDrop.ItemData.ItemType.Material; s.m_maxStackSize = 1; s.m_maxQuality = 1; s.m_weight = .5f; s.m_value = 0;
            // The icon is optional. Without the embedded resource, the icon cloned from
            // LeatherScraps stays. LoadImage is invoked through reflection and resizes the 2×2
            // placeholder texture to the image's real size.
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenraTro.Notebook.png"))
                if (st != null) { using (MemoryStream ms = new MemoryStream()) { st.CopyTo(ms); Texture2D t = new Texture2D(2, 2); AccessTools.Method(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }).Invoke(null, new object[] { t, ms.ToArray(), false }); s.m_icons = new Sprite[] { Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 64f) }; } }
            if (!ItemManager.Instance.AddItem(c)) throw new InvalidOperationException("Notebook item registration failed.");
            // Crafted singly at a level-1 workbench from 2 Wood and 2 LeatherScraps.
            Recipe r = ScriptableObject.CreateInstance<Recipe>(); r.name = "Recipe_" + Id; r.m_item = c.ItemDrop; r.m_enabled = true; r.m_amount = 1; r.m_minStationLevel = 1;
            r.m_craftingStation = PrefabManager.Instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            r.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 }, new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab("LeatherScraps").GetComponent<ItemDrop>(), m_amount = 2 } };
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(r, false, false))) throw new InvalidOperationException("Notebook recipe registration failed.");
        }

        /// <summary>
        /// Matches on the drop prefab's name, so a null item or prefab gives false.
        /// </summary>
        internal static bool IsBook(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == Id;
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class NotebookReadPatch
    {
        /// <summary>
        /// For the notebook this always returns false, which suppresses the default right-click
        /// action. The notebook opens only when the clicked grid is the local player's own
        /// inventory and that inventory holds the item.
        /// </summary>
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!NotebookItem.IsBook(item)) return true;
            Player p = Player.m_localPlayer;
            if (p != null && grid.GetInventory() == p.GetInventory() && p.GetInventory().ContainsItem(item)) Plugin.Instance.Notebook.Open(0);
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class NotebookUsePatch
    {
        /// <summary>
        /// Any use of the notebook is swallowed, but only the local player holding it opens the
        /// notebook.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!NotebookItem.IsBook(item)) return true;
            if (__instance == Player.m_localPlayer && Player.m_localPlayer.GetInventory().ContainsItem(item)) Plugin.Instance.Notebook.Open(0);
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class NotebookShutdownPatch { private static void Prefix() => Plugin.Instance?.Notebook.Close(); }
    public sealed class GuildInfo { public string Id, Name, Purpose; public bool Established; }

    public static class NotebookModel
    {
        /// <summary>
        /// Length cap, counted in UTF-16 code units, that LimitNotes enforces.
        /// </summary>
        public const int NoteLimit = 6000;
        /// <summary>
        /// Eight directions clockwise from north, indexed by the octant that Bearing computes.
        /// </summary>
        private static readonly string[] Compass = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
        /// <summary>
        /// Only Greenward is marked established; the other guilds carry only a name and purpose.
        /// </summary>
        public static readonly GuildInfo[] Guilds =
        {
            new GuildInfo { Id = "greenward", Name = "Greenward Fellowship", Purpose = "Timber, replanting and a fair day's work. Apprentice membership licenses the guild's woodcutters.", Established = true },
            new GuildInfo { Id = "stonewake", Name = "Stonewake Company", Purpose = "Prospecting, mining and the mysteries beneath the settlement." },
            new GuildInfo { Id = "tidebound", Name = "Tidebound League", Purpose = "Fishing, coastal voyages and the harbor's missing crews." },
            new GuildInfo { Id = "hearthkeepers", Name = "Hearthkeepers' Circle", Purpose = "Farming, cooking and a stocked hearth through winter." },
            new GuildInfo { Id = "emberforge", Name = "Emberforge Brotherhood", Purpose = "Smithing, commissions and the tools to reach the crossing." },
            new GuildInfo { Id = "boughwatch", Name = "Boughwatch", Purpose = "Patrols, guards and the safety of our returning people." }
        };

        /// <summary>
        /// Invariant culture keeps the key the same under any locale; world 42 gives
        /// "FenraTro.Notebook.v1.42".
        /// </summary>
        public static string NotesKey(long world) => "FenraTro.Notebook.v1." + world.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The rank comes from Rank, whose "Not joined" selects the charter path by completed
        /// count: null, 0, 1, or anything else, including 2 or more or a negative. Any held rank
        /// gets the hiring steps, which quote Price.
        /// </summary>
        public static string GreenwardGuidance(string rank, int? completed)
        {
            if (rank == "Not joined")
            {
                if (completed == null) return "Open Campaign to see the settlement's progress toward the Greenward charter.";
                if (completed == 0) return "Finish Those Who Came Through for Edda at Boughhaven landing. Campaign lists the outstanding accounts.";
                if (completed == 1) return "Speak with Edda about A Roof Before Rain. Finish the shared bunkhouse and turn the quest in to unlock the charter.";
                return "Speak with Yrsa and turn in The Greenward Charter to earn your own Apprentice standing.";
            }
            return "Bring " + HiringPolicy.Price + " Coins to a Greenward Woodcutter and choose the up-front hire. Build Yrsa's lodge through Where the Axes Gather. At the finished lodge, open Town and go to the lodge page to request a woodcutter. Hires appear under Crew.";
        }

        public static string LandingBearing(float east, float north, float? heading = null)
        {
            return Bearing("Boughhaven landing", east, north, heading, 6f, "You are at Boughhaven landing.");
        }

        // Roof work is needed while A Roof Before Rain is accepted and neither the finished
        // story, the built bunkhouse nor an older repair has settled it.
        public static bool NeedsRoofWork(bool accepted, bool storyDone, bool built, bool legacyRepair)
        {
            return accepted && !storyDone && !built && !legacyRepair;
        }

        public static string BunkhouseBearing(float east, float north, float? heading)
        {
            return Bearing("The bunkhouse plot", east, north, heading, 3f, "You are at the bunkhouse pin.");
        }

        /// <summary>
        /// Bearing returns an empty string only for non-finite offsets, and then a generic
        /// instruction replaces the direction.
        /// </summary>
        public static string BunkhouseClearingHint(bool log, float east, float north)
        {
            string subject = log ? "The fallen log" : "The standing tree";
            string where = Bearing(subject, east, north, null, 1f, subject + " is at the bunkhouse pin.", false, " of the bunkhouse pin");
            if (where.Length == 0) return log ? "Clear the fallen log with an axe." : "Fell the tree with an axe.";
            return where + (log ? " Chop it into Wood or roll it clear." : " Fell it with an axe and clear any logs touching the plot.");
        }

        internal static string BunkhouseSaplingHint(float east, float north)
        {
            string where = Bearing("The young beech", east, north, null, 1f, "The young beech is at the bunkhouse pin.", false, " of the bunkhouse pin");
            return where + " Cut it with an axe, then offer materials again.";
        }

        /// <summary>
        /// The arrival distance is 2 m. Within that distance, the nearby text depends on a height
        /// gap over 2 m. Because guideAtSpeaker is true, a player between 0.5 m and 2 m away still
        /// gets turn guidance.
        /// </summary>
        public static string SpeakerBearing(string name, float east, float north, float height, float? heading)
        {
            return Bearing(name, east, north, heading, 2f, Math.Abs(height) > 2f ? name + " is " + (height > 0 ? "above" : "below") + " you." : "Face " + name + " and interact.", true);
        }

        /// <summary>
        /// east and north are offsets from the player to the target. Atan2(east, north) makes 0°
        /// north and angles increase clockwise. Octants round to the nearest 45°. For example, east
        /// 10 and north 10 give bearing 45 and octant floor(1.5)=1, so "14 m northeast". East −10
        /// and north 0 give −90 and octant −2, and (−2+8)%8=6 gives west.
        /// </summary>
        private static string Bearing(string name, float east, float north, float? heading, float arrivalDistance, string nearby, bool guideAtSpeaker = false, string relativeTo = "")
        {
            if (float.IsNaN(east) || float.IsInfinity(east) || float.IsNaN(north) || float.IsInfinity(north)) return "";
            double distance = Math.Sqrt((double)east * east + north * north);
            bool close = distance <= arrivalDistance;
            // Inside the arrival distance only the nearby text is returned, except for speaker
            // guidance beyond half a metre.
            if (close && (!guideAtSpeaker || distance < .5)) return nearby;
            double bearing = Math.Atan2(east, north) * 180d / Math.PI;
            int octant = (int)Math.Floor(bearing / 45d + .5);
            string where = close ? nearby : name + " is " + Math.Round(distance).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m " + Compass[(octant + 8) % 8] + relativeTo + ".";
            if (heading == null || float.IsNaN(heading.Value) || float.IsInfinity(heading.Value)) return where;
            // IEEERemainder brings the difference into −180..180, and it is then rounded to 5°.
            // With heading 0 and bearing 45, delta is 45, giving "Turn 45° right."; 10° or less
            // counts as straight ahead and 175° or more as turn around.
            double delta = Math.IEEERemainder(bearing - heading.Value, 360d);
            int rounded = (int)Math.Round(Math.Abs(delta) / 5d) * 5;
            if (rounded <= 10) return close ? nearby : where + " Straight ahead.";
            if (rounded >= 175) return where + " Turn around.";
            return where + " Turn " + rounded + "° " + (delta > 0 ? "right." : "left.");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the quartermaster is chosen when the quest is done,
        /// not accepted, or both witnesses are recorded. Otherwise the result lists whichever
        /// witness is still missing. Done and claimed returns no one.
        /// </summary>
        public static string[] ArrivalSpeakers(bool done, bool claimed, bool accepted, bool sigrid, bool torvald)
        {
            if (done && claimed) return Array.Empty<string>();
            if (done || !accepted || sigrid && torvald) return new[] { "rpg_quartermaster" };
            if (sigrid) return new[] { "rb_torvald" };
            if (torvald) return new[] { "rb_sigrid" };
            return new[] { "rb_sigrid", "rb_torvald" };
        }

        /// <summary>
        /// Uses the same case order as ArrivalSpeakers, so the objective text names the speakers
        /// that method returns.
        /// </summary>
        public static string ArrivalObjective(bool done, bool accepted, bool sigrid, bool torvald)
        {
            if (done) return "Sigrid and Torvald have given their accounts. Edda handles personal claims at the landing.";
            if (!accepted) return "Find Edda at Boughhaven landing and accept Those Who Came Through. She needs two witness accounts.";
            if (sigrid && torvald) return "Both accounts are recorded. Return to Edda to finish the mission.";
            if (sigrid) return "Sigrid's account is recorded. Speak with Torvald at Boughhaven, then return to Edda.";
            if (torvald) return "Torvald's account is recorded. Speak with Sigrid at Boughhaven, then return to Edda.";
            return "Speak with Sigrid and Torvald at Boughhaven. Each account counts for everyone. Return to Edda when both are recorded.";
        }

        /// <summary>
        /// Cuts to 6000 code units and steps back one when the cut would split a surrogate pair, so
        /// the result can be 5999 long. Null or empty gives "".
        /// </summary>
        public static string LimitNotes(string text) { if (string.IsNullOrEmpty(text)) return ""; int end = Math.Min(text.Length, NoteLimit); if (end < text.Length && end > 0 && char.IsHighSurrogate(text[end - 1]) && char.IsLowSurrogate(text[end])) end--; return text.Substring(0, end); }
        /// <summary>
        /// Looks for "rb_{guild}_{rank}" without regard to case, trying master, then journeyman,
        /// then apprentice, and returns the first match capitalized, such as "Apprentice". With no
        /// match it returns "Not joined", the value GreenwardGuidance tests for.
        /// </summary>
        public static string Rank(string guild, System.Collections.Generic.IEnumerable<string> memberships) { var m = new HashSet<string>(memberships ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase); foreach (string rank in new[] { "master", "journeyman", "apprentice" }) if (m.Contains("rb_" + guild + "_" + rank)) return char.ToUpperInvariant(rank[0]) + rank.Substring(1); return "Not joined"; }
    }
    internal static class NpcNetworkSync
    {
        /// <summary>
        /// Time of the last request in unscaled seconds, and how many requests have been sent for
        /// one ZDO.
        /// </summary>
        private sealed class Retry { internal float Last; internal int Attempts; }
        /// <summary>
        /// Listed NPCs with these profile ids become request targets.
        /// </summary>
        private static readonly HashSet<string> Profiles = new HashSet<string>
        { "rpg_quartermaster", "rpg_supply", "rb_yrsa", "rb_sigrid", "rb_torvald" };
        private static readonly Dictionary<ZDOID, Retry> Retries = new Dictionary<ZDOID, Retry>();
        /// <summary>
        /// Read through reflection as a static property. If the value is null or not a sequence of
        /// NpcInfo, ListedNpcs yields an empty sequence.
        /// </summary>
        private static readonly PropertyInfo Npcs = AccessTools.Property(AccessTools.TypeByName("TravsServerNPCs.Client.ClientState"), "Npcs");
        /// <summary>
        /// World and connection ids detect a change of session; next is the earliest unscaled time
        /// of the next pass.
        /// </summary>
        private static long world, connection;
        private static float next;
        internal static int RequestsSent;
        internal static IEnumerable<TravsServerNPCs.Shared.NpcInfo> ListedNpcs => Npcs.GetValue(null, null) as IEnumerable<TravsServerNPCs.Shared.NpcInfo> ?? Array.Empty<TravsServerNPCs.Shared.NpcInfo>();
        internal static void Reset() { Retries.Clear(); world = connection = 0L; next = RequestsSent = 0; }
        /// <summary>
        /// Runs only on a connected, non-server client with the plugin's world and version checks
        /// passing; otherwise all state is reset. Missing scene objects make it return without
        /// resetting. After a session change it waits 10 seconds, then makes a pass every 2
        /// seconds.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || !Plugin.TestWorld || !Plugin.VersionsValid || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) { Reset(); return; }
            if (Player.m_localPlayer == null || ZDOMan.instance == null || ZRoutedRpc.instance == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("TSN_NPC") == null) return;
            float now = UnityEngine.Time.unscaledTime; long w = ZNet.instance.GetWorldUID(), c = ZNet.GetUID();
            if (world != w || connection != c) { Reset(); world = w; connection = c; next = now + 10f; return; }
            if (now < next) return; next = now + 2f;
            StorySnapshot s = StoryNetwork.View;
            StoryRecruit[] recruits = s?.Recruits ?? Array.Empty<StoryRecruit>();
            StoryRecruit[] watchmen = s?.WatchEnemies ?? Array.Empty<StoryRecruit>();
            IEnumerable<StoryRecruit> both = recruits.Concat(watchmen);
            StoryRecruit[] necks = s?.PatrolNecks ?? Array.Empty<StoryRecruit>();
            IEnumerable<StoryRecruit> probes = both.Concat(necks);
            IEnumerable<TravsServerNPCs.Shared.NpcInfo> detailed = ListedNpcs.Where(n => n != null && Profiles.Contains(n.ProfileId));
            // Story recruits, watch enemies and patrol necks are wrapped as NpcInfo carrying only
            // the ZDO id and position.
            IEnumerable<TravsServerNPCs.Shared.NpcInfo> targets = detailed.Concat(probes.Select(n => new TravsServerNPCs.Shared.NpcInfo { ZdoUser = n.ZdoUser, ZdoId = n.ZdoId, X = n.X, Y = n.Y, Z = n.Z }));
            var listedIds = new HashSet<ZDOID>();
            int requests = 0;
            foreach (TravsServerNPCs.Shared.NpcInfo target in targets)
            {
                ZDOID id = new ZDOID(target.ZdoUser, target.ZdoId);
                // Ids are recorded as listed before the per-tick cap is checked, so targets past
                // the cap keep their retry entries for a later pass.
                if (id.IsNone() || !listedIds.Add(id) || requests >= NpcSyncRules.MaxPerTick) continue;
                // Once the ZDO exists locally, its retry entry is dropped.
                if (ZDOMan.instance.GetZDO(id) != null) { Retries.Remove(id); continue; }
                float distance = Vector3.Distance(Player.m_localPlayer.transform.position, new Vector3(target.X, target.Y, target.Z));
                Retries.TryGetValue(id, out Retry r);
                // A first request treats elapsed time as exactly Interval, so only distance and
                // attempts can block it.
                if (!NpcSyncRules.Request(r?.Attempts ?? 0, r == null ? NpcSyncRules.Interval : now - r.Last, distance)) continue;
                ZDOMan.instance.RequestZDO(id);
                if (r == null) Retries[id] = r = new Retry();
                r.Last = now; ++r.Attempts; ++RequestsSent; ++requests;
            }
            // Retries for targets that are no longer listed are released.
            foreach (ZDOID old in Retries.Keys.Where(id => !listedIds.Contains(id)).ToArray()) Retries.Remove(old);
        }
    }
    // Limits for requesting story NPCs, patrol Vikings included, that the client has not
    // yet received.
    public static class NpcSyncRules
    {
        /// <summary>
        /// Maximum distance between player and target, in the same units as Vector3.Distance.
        /// </summary>
        public const float Range = 32f;
        public const float Interval = 10f;
        public const int MaxAttempts = 3;
        public const int MaxPerTick = 5;
        /// <summary>
        /// Counts patrol targets left: 5 minus defeated when both flags hold and 0 to 4 are
        /// defeated, so defeated 2 gives 3. Anything else gives 0.
        /// </summary>
        public static int RemainingPatrolTargets(bool dedicated, bool accepted, int defeated) => dedicated && accepted && defeated >= 0 && defeated < 5 ? 5 - defeated : 0;
        /// <summary>
        /// Allows a request for attempts 0 to 2, at least 10 finite seconds after the previous one,
        /// and a finite distance of 0 to 32. This gives at most three requests per ZDO while it
        /// stays listed.
        /// </summary>
        public static bool Request(int attempts, float elapsed, float distance) => attempts >= 0 && attempts < MaxAttempts && !float.IsNaN(elapsed) && !float.IsInfinity(elapsed) && elapsed >= Interval && !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0 && distance <= Range;
    }
}
