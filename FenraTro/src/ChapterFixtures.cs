using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using TravsServerNPCs.Npc;
using TravsServerNPCs.Server;
using TravsServerNPCs.Shared;
using UnityEngine;
using UnityEngine.UI;
using ValheimNpc;
namespace FenraTro;

internal static class ChapterFixtures
{
	private static readonly Type Service = AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService")!;
	private static readonly Type Effects = AccessTools.TypeByName("TravsServerNPCs.Server.Services.Effects")!;
	/// <summary>
	/// Deep copy by JSON round trip through Json.NET, so the copy keeps only members that Json.NET
	/// serializes and shares no references with the source.
	/// </summary>
	private static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value))!;
	/// <summary>
	/// Serializes the whole inventory into a ZPackage byte array; `Restore` loads it back, which
	/// replaces whatever the inventory held in the meantime.
	/// </summary>
	private static byte[] Snapshot(Inventory inventory) { ZPackage package = new(); inventory.Save(package); return package.GetArray(); }
	private static void Restore(Inventory inventory, byte[] bytes) => inventory.Load(new ZPackage(bytes));
	/// <summary>
	/// Adds `amount` items of a prefab as separate stacks capped at the prefab's max stack size.
	/// For example, 600 with a max stack of 50 gives twelve stacks. It throws if any stack does not
	/// fit, and the stacks already added stay in the inventory.
	/// </summary>
	private static void Add(Inventory inventory, string prefab, int amount)
	{
		GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
		while (amount > 0)
		{
			// Each pass clones the prefab's item data, so every stack is a separate item instance.
			ItemDrop.ItemData item = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
			item.m_dropPrefab = prefabObject;
			item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
			amount -= item.m_stack;
			if (!inventory.AddItem(item)) throw new InvalidOperationException("Fixture inventory is full: " + prefab);
		}
	}

	/// <summary>
	/// Checks the notebook against the local player's inventory, custom data and UI. The inventory
	/// and custom data are restored afterwards, and the result lists the labels of checks that
	/// passed.
	/// </summary>
	internal static object Notebook()
	{
		Player player = Player.m_localPlayer;
		SettlementUi ui = Plugin.Instance.Notebook;
		byte[] original = Snapshot(player.GetInventory());
		Dictionary<string,string> originalNotes = new(player.m_customData);
		var passed = new List<string>();
		// Throwing ends the try block at once, and `passed` then holds only the checks that
		// succeeded before the failure, which the cleanup audit records.
		void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException("Notebook fixture: " + label); passed.Add(label); }
		Diagnostics.Testing = true;
		try
		{
			ui.Close();
			// Empties the inventory so the single notebook can be found with `Single()`; any other
			// item would make that call throw.
			player.GetInventory().RemoveAll();
			Add(player.GetInventory(), "RB_SettlementNotebook", 1);
			ItemDrop.ItemData book = player.GetInventory().GetAllItems().Single();
			// Uses the book through the game's own item-use path, and the next check requires that
			// the book is still there with a stack of one.
			player.UseItem(player.GetInventory(), book, true);
			Check(ui.Opened && player.GetInventory().ContainsItem(book) && book.m_stack == 1, "native item use opens notebook without consuming it");
			// `Single` throws if the notebook has no recipe or more than one.
			Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item?.gameObject.name == "RB_SettlementNotebook");
			Check(recipe.m_craftingStation != null && recipe.m_resources.Length == 2 && recipe.m_resources.All(r => r.m_amount == 2),
				"workbench recipe registers with two Wood and two Leather Scraps");
			ui.SetTab(3);
			// The notes input field is private, so it is read by reflection; the same lookup is
			// repeated after reopening to read the rebuilt state.
			InputField field = (InputField)AccessTools.Field(typeof(SettlementUi),"notes").GetValue(ui);
			// The expected text passes through the same `LimitNotes` call, so the comparison after
			// saving holds whatever limit that method applies.
			string saved = NotebookModel.LimitNotes(field.text + "\nFixture note: Æsir and timber.");
			field.text = saved;
			AccessTools.Method(typeof(SettlementUi),"SaveNotes").Invoke(ui, null);
			// Closing, opening tab 0, closing and opening tab 3 shows that the saved text survives
			// both a reopen and a switch through another tab.
			ui.Close(); ui.Open(0); ui.Close(); ui.Open(3);
			Check(((InputField)AccessTools.Field(typeof(SettlementUi),"notes").GetValue(ui)).text == saved,
				"notes survive save, close, guild-tab open and reopen");
			// The stored value is looked up under a key derived from the current world UID, which
			// tests that notes are kept per world.
			Check(player.m_customData[NotebookModel.NotesKey(ZNet.instance.GetWorldUID())] == saved,
				"notes use character data scoped to this world");
			return new { fixtureOnly = true, passed, note = "Temporary book and note text restored; no fixture item or notes saved." };
		}
		finally
		{
			ui.Close();
			Restore(player.GetInventory(), original);
			// Clears first, so any key the test added is removed rather than left beside the
			// restored entries.
			player.m_customData.Clear();
			foreach (KeyValuePair<string,string> entry in originalNotes) player.m_customData[entry.Key] = entry.Value;
			Diagnostics.Testing = false;
			Plugin.Audit("notebook-fixture-cleanup", new { fixtureOnly = true, passed });
		}
	}
	/// <summary>
	/// Creates a fresh `Effects` instance through its non-public constructor; the quest service
	/// fills it with rewards such as the `Give` list.
	/// </summary>
	internal static object NewEffects() => Activator.CreateInstance(Effects, true)!;

	internal static object Run(bool continuation = false)
	{
		// Continuation proves the exact completed B04 copy; other runs enforce a blank fixture project.
		ChapterRuntime chapter = ChapterRuntime.Current!;
		if (!ChapterRuntime.Host || chapter?.Ready != true) throw new InvalidOperationException("Place Chapter I first.");
		if (continuation && (ZNet.instance.GetWorldName() != "RPGTestB04Construction" || chapter.State.B04?.Completed != true || !BunkhouseConstruction.Objective(chapter.State)))
			throw new InvalidOperationException("Continuation fixture requires the completed B04 construction copy.");
		if (!continuation && BunkhouseConstruction.Existing().Count > 0) throw new InvalidOperationException("The chapter fixture needs an empty B04 project. Preserve existing construction and use the separate construction-copy scenario instead.");

		Player player = Player.m_localPlayer;
		object ctx = TravBridge.Context()!;
		// Reaches the host's player store through reflection and takes this player's entry, keyed
		// by the context's `PlayerId`, so it can be swapped for a copy and put back later.
		string playerId = (string)AccessTools.Field(ctx.GetType(), "PlayerId").GetValue(ctx)!;
		object store = AccessTools.Property(TravBridge.Host!, "Store").GetValue(null, null)!;
		object storeData = AccessTools.Property(store.GetType(), "Data").GetValue(store, null)!;
		System.Collections.IDictionary playersByName = (System.Collections.IDictionary)AccessTools.Field(storeData.GetType(), "Players").GetValue(storeData)!;
		PlayerData originalData = (PlayerData)playersByName[playerId]!;
		PlayerData data = Copy(originalData);
		ChapterState savedState = chapter.State;
		byte[] inventorySnapshot = Snapshot(player.GetInventory());
		Vector3 position = player.transform.position;
		Quaternion rotation = player.transform.rotation;
		float health = player.GetHealth();
		// Records whether the player started downed; cleanup revives the player only when they
		// were not downed at the start.
		bool wasDowned = (bool)AccessTools.Method(AccessTools.TypeByName("ValheimNpc.PlayerDowned")!, "IsDowned")!.Invoke(null, new object[] { player })!;
		Dictionary<string, string> customData = new(player.m_customData);
		// Instance IDs of every network view that exists before the run; `Fresh` uses them so
		// cleanup destroys only objects created during the run.
		HashSet<int> initialViews = new(UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.GetInstanceID()));
		// Each container inventory is snapshotted by container reference and restored in cleanup,
		// which also undoes coin and wood moved into treasuries or chests.
		Dictionary<Container, byte[]> containerSnapshots = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).ToDictionary(c => c, c => Snapshot(c.GetInventory()));
		var passed = new List<string>();
		ZDO? restoredBed = null;
		// Bed-claim ZDO keys are read from private static fields so a real B04 bed's claim can be
		// saved before the worker claims it and written back afterwards.
		int claimUserKey = (int)AccessTools.Field(typeof(VikingNpc), "BedClaimUserKey").GetValue(null)!;
		int claimIdKey = (int)AccessTools.Field(typeof(VikingNpc), "BedClaimIdKey").GetValue(null)!;
		int claimNameKey = (int)AccessTools.Field(typeof(VikingNpc), "BedClaimNameKey").GetValue(null)!;
		long restoredBedUser = 0; long restoredBedClaim = 0; string restoredBedName = "";
		void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException("Chapter fixture: " + label); passed.Add(label); }
		// Zeroes the runtime's private `next` timer so `Tick` runs its update now instead of
		// waiting for its schedule.
		void Settle() { AccessTools.Field(typeof(ChapterRuntime), "next").SetValue(chapter, 0f); chapter.Tick(); }
		void Accept(string quest)
		{
			// The fourth slot receives the method's out value through reflection, and that value
			// is appended to the failure label.
			object[] args = { ctx, ChapterRuntime.GetQuest(quest)!, NewEffects(), null };
			Check((bool)AccessTools.Method(Service, "AcceptInternal")!.Invoke(null, args)!, "accept " + quest + " " + args[3]);
		}
		// Turns in a quest from beside its turn-in NPC and returns the service's verdict. The
		// `given` list is the reported delivery. When `grant` is true and the turn-in succeeds,
		// the items the service put into `Give` are added to the real inventory.
		bool Progress(string quest, bool grant = true, List<ItemRecord>? given = null)
		{
			string giver = ChapterRuntime.GetQuest(quest)!.TurnInProfile;
			// Finds the giver by the `tsn_profile` string on its ZDO; `First` throws if that NPC
			// is not loaded.
			NpcComponent giverNpc = UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None).First(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", "") == giver);
			player.transform.position = giverNpc.transform.position + Vector3.forward * 2f;
			object gift = NewEffects();
			object[] args = { ctx, ChapterRuntime.GetQuest(quest)!, given ?? new List<ItemRecord>(), gift, null };
			bool ok = (bool)AccessTools.Method(Service, "TurnInInternal")!.Invoke(null, args)!;
			if (ok && grant) foreach (ItemRecord item in (List<ItemRecord>)AccessTools.Field(Effects, "Give").GetValue(gift)!) Add(player.GetInventory(), item.Prefab, item.Stack);
			return ok;
		}
		float Away(Component component) => Vector3.Distance(component.transform.position, chapter.Camp);
		bool Unclaimed(ZDO z) => z.GetLong(claimIdKey, 0) == 0 && z.GetLong("owner", 0) == 0;
		// Kills each actor through the game's own death method after pointing its level effects at
		// the actor, then settles the chapter so the encounter can advance. It loops over a copy
		// because the list can change during deaths.
		void Defeat(ref List<Character> actors)
		{
			foreach (Character actor in actors.ToArray())
			{
				foreach (LevelEffects effects in actor.GetComponentsInChildren<LevelEffects>())
					AccessTools.Field(typeof(LevelEffects), "m_character").SetValue(effects, actor);
				actor.SetHealth(0f);
				AccessTools.Method(typeof(Character), "OnDeath").Invoke(actor, null);
			}
			Settle();
		}
		bool Fresh(ZNetView v) => !initialViews.Contains(v.GetInstanceID());
		Diagnostics.Testing = true;
		try
		{
			// From here on, the store and the context both hold the copy, so the quest service
			// writes only to the copy.
			playersByName[playerId] = data;
			AccessTools.Field(ctx.GetType(), "Data").SetValue(ctx, data);
			// Each fixture gets its own play-through; production state stays untouched.
			data.ActiveQuests.Clear(); data.CompletedQuests.Clear(); data.QuestCompletions.Clear(); data.Factions.Clear();
			// The chapter state is also a copy; its progress collections are then cleared so the
			// chain starts fresh.
			chapter.State = Copy(savedState);
			chapter.State.Contributions.Clear(); chapter.State.TreasuryFunding.Clear(); chapter.State.Workers.Clear();
			chapter.State.ClearingCompleted.Clear(); chapter.State.Grove.Clear(); chapter.State.YardBuilt = false; chapter.State.Pending = null;
			chapter.State.Story = new() { Migrated = true };
			chapter.State.B04 = continuation ? Copy(savedState.B04!) : new();
			if (continuation)
				foreach (string resource in ConstructionRules.Resources) chapter.State.Contributions["bunkhouse:" + resource] = ConstructionRules.Paid(savedState, resource);
			// Stock for funding the bunkhouse and the later deliveries; `Add` splits these amounts
			// into stacks.
			player.GetInventory().RemoveAll(); Add(player.GetInventory(), "Wood", 600); Add(player.GetInventory(), "Stone", 83); Add(player.GetInventory(), "Coal", 1);
			// The first two arrival accounts unlock Chapter I.
			Accept("rb_01_arrivals");
			Check(!Progress("rb_01_arrivals"), "arrival accounts required before turn-in");
			NpcComponent WitnessNpc(string witness) => UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None).First(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", "") == witness);
			// Sends a talk event for each witness while the player stands next to that NPC; this
			// is what lets the arrival quest turn in.
			foreach (string witness in new[] { "rb_sigrid", "rb_torvald" }) { NpcComponent npc = WitnessNpc(witness); player.transform.position = npc.transform.position + Vector3.forward * 2f; TravBridge.Call(Service, "Event", new object[] { ctx, new TravsServerNPCs.Shared.QuestEventRequest { Kind = "talk", Target = witness, Amount = 1 } }); }
			Check(Progress("rb_01_arrivals"), "both arrival accounts unlock chapter");
			Accept("rb_02_roof");
			int woodBefore = player.GetInventory().CountItems("$item_wood", -1, true);
			if (!continuation)
			{
				Check(!Progress("rb_02_roof"), "unfunded project blocks reward");
				// Eight Wood, seven Stone and one Coal contribution; the check then requires
				// exactly 385 Wood to have left the inventory and the bunkhouse to be complete.
				for (int i = 0; i < 8; i++) chapter.Contribute("bunkhouse", "Wood");
				for (int i = 0; i < 7; i++) chapter.Contribute("bunkhouse", "Stone");
				chapter.Contribute("bunkhouse", "Coal"); Settle();
				Check(woodBefore - player.GetInventory().CountItems("$item_wood", -1, true) == 385 && ChapterRules.Complete(chapter.State, "bunkhouse"), "B04 debits exact native materials and builds before quest completion");
			}
			else
			{
				Check(BunkhouseConstruction.Objective(chapter.State), "completed B04 remains available for the rest of Chapter I");
			}
			woodBefore = player.GetInventory().CountItems("$item_wood", -1, true);
			// A further contribution after completion must not change the wood count.
			chapter.Contribute("bunkhouse", "Wood");
			Check(woodBefore == player.GetInventory().CountItems("$item_wood", -1, true), "funded project cannot charge again");
			Check(Progress("rb_02_roof"), "bunkhouse quest completes");
			Accept("rb_03_charter");
			NpcComponent yrsa = UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None).First(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", "") == "rb_yrsa");
			player.transform.position = yrsa.transform.position + Vector3.forward * 2f;
			Settle();
			Check(Progress("rb_03_charter") && TravBridge.HasRank(), "charter grants authoritative Apprentice rank");
			Accept("rb_04_honest_work");
			// A 19-Wood delivery must be refused, and `grant` is false so nothing would be
			// credited anyway.
			Check(!Progress("rb_04_honest_work", false, new() { ItemRecord.Plain("Wood", 19) }), "short timber delivery refuses reward");
			// Saves the quest progress and story so the trial turn-in below can be rolled back.
			ActiveQuest progress = Copy(data.ActiveQuests["rb_04_honest_work"]);
			WorldStory story = Copy(chapter.State.Story);
			// Temporarily marks the hiring trial completed so the next turn-in follows the veteran
			// path; its reward is checked for exactly 30 coins and no `AxeFlint`.
			data.CompletedQuests["rb_hiring_greenward_trial"] = DateTime.UtcNow;
			object gift = NewEffects();
			object[] args = { ctx, ChapterRuntime.GetQuest("rb_04_honest_work")!, new List<ItemRecord> { ItemRecord.Plain("Wood", 20) }, gift, null };
			Check((bool)AccessTools.Method(Service, "TurnInInternal")!.Invoke(null, args)!, "legacy pilot veteran can complete timber quest");
			List<ItemRecord> veteranGift = (List<ItemRecord>)AccessTools.Field(Effects, "Give").GetValue(gift)!;
			Check(veteranGift.Where(r => r.Prefab == "Coins").Sum(r => r.Stack) == 30 && !veteranGift.Any(r => r.Prefab == "AxeFlint"), "legacy pilot cannot receive another employment stake or axe");
			// Rolls back every change from the veteran turn-in, so the regular timber turn-in
			// below runs as a first completion.
			data.ActiveQuests["rb_04_honest_work"] = progress; data.CompletedQuests.Remove("rb_04_honest_work"); data.QuestCompletions.Remove("rb_04_honest_work"); data.CompletedQuests.Remove("rb_hiring_greenward_trial"); chapter.State.Story = story;
			// Takes twenty Wood out of the inventory to match the delivery reported to the next
			// turn-in.
			player.GetInventory().RemoveItem("$item_wood", 20, -1, true);
			Check(Progress("rb_04_honest_work", true, new() { ItemRecord.Plain("Wood", 20) }) && player.GetInventory().CountItems("$item_coins", -1, true) >= 300, "native timber reward provides the guild stake");
			Check(!Progress("rb_04_honest_work"), "timber reward cannot be repeated");
			Accept("rb_05_share_burden");
			Check(!Progress("rb_05_share_burden"), "worker setup is enforced");
			// Spawns a worker, clears its trader flag and marks its guild, then adds 450 coins so
			// the hire is paid for.
			VikingNpc worker = Diagnostics.Spawn(player.transform.position + Vector3.right * 2f);
			ChapterRuntime.Call(worker, "InitAppearance"); worker.NetView.GetZDO().Set((int)AccessTools.Field(typeof(VikingNpc), "TraderKey").GetValue(null)!, false);
			worker.NetView.GetZDO().Set("rb_specialist_guild", "greenward");
			Plugin.SetCoins(player, player.GetInventory().CountItems("$item_coins", -1, true) + 450);
			Check(Plugin.TryHire(worker, player, false, out _), "charter, commission and veteran purse hire a specialist");
			// Picks the settlement banner closest to the chapter camp as the worker's base.
			Component banner = UnityEngine.Object.FindObjectsByType(AccessTools.TypeByName("ValheimNpc.SettlementBanner")!, FindObjectsSortMode.None).OfType<Component>().OrderBy(Away).First();
			ZNetView bannerView = banner.GetComponent<ZNetView>();
			ChapterRuntime.Call(worker, "RPC_SetBase", ZDOMan.GetSessionID(), player.GetPlayerID(), bannerView.GetZDO().m_uid, banner.transform.position, "Boughhaven fixture");
			Bed bed;
			if (continuation)
			{
				// Use the builder-created B04 bed, choose this specialist and remain inside its two-metre claim radius.
				restoredBed = BunkhouseConstruction.Existing().Where(p => p.Key.StartsWith("bed_", StringComparison.Ordinal)).Select(p => p.Value).First(Unclaimed);
				restoredBedUser = restoredBed.GetLong(claimUserKey, 0); restoredBedClaim = restoredBed.GetLong(claimIdKey, 0); restoredBedName = restoredBed.GetString(claimNameKey, "");
				bed = ZNetScene.instance.FindInstance(restoredBed.m_uid).GetComponent<Bed>();
			}
			else
			{
				// Copies the position of any existing bed for a new bed instance, which cleanup
				// later destroys as a fresh view.
				Bed template = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).First();
				bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), template.transform.position, template.transform.rotation).GetComponent<Bed>();
			}
			ChapterRuntime.Call(worker, "RPC_SetBed", ZDOMan.GetSessionID(), player.GetPlayerID(), bed.GetComponent<ZNetView>().GetZDO().m_uid, bed.GetSpawnPoint(), bed.m_spawnPoint.rotation);
			ChapterRuntime.Call(worker, "RelinkBed", bed);
			// The bed's claim ID must equal the worker ZDO's uid ID, cast through `ulong` to the
			// stored `long`.
			if (continuation) Check(bed.GetComponent<ZNetView>().GetZDO().GetLong(claimIdKey, 0) == (long)(ulong)worker.NetView.GetZDO().m_uid.ID, "real B04 bed claim belongs to the fixture woodcutter");
			Add(ChapterRuntime.Bag(worker), "AxeFlint", 1);
			// `WorkerReadiness` returns a reason while the worker does not qualify and null once
			// it does, so it must be non-null before the treasury is funded and null after.
			Check(chapter.WorkerReadiness(worker) != null, "unfunded wages prevent qualification");
			chapter.FundTreasury(); Settle();
			Check(chapter.WorkerReadiness(worker) == null, "real native assignment, tool, warm bed and treasury qualify: " + chapter.WorkerReadiness(worker));
			Check(Progress("rb_05_share_burden"), "hiring objective completes");
			Accept("rb_06_marks"); player.transform.position = chapter.Site; chapter.StartWatch(ctx);
			// Reads the runtime's private encounter list; the checks require two initial actors,
			// then a single Greydwarf after they die.
			var actors = (List<Character>)AccessTools.Field(typeof(ChapterRuntime), "encounter").GetValue(chapter)!;
			Check(actors.Count == 2, "watch creates two initial greylings"); Defeat(ref actors);
			Check(actors.Count == 1 && Utils.GetPrefabName(actors[0].gameObject) == "Greydwarf", "watch advances to greydwarf only after deaths"); Defeat(ref actors);
			Check(chapter.Objective("rb_06_marks") && Progress("rb_06_marks"), "completed watch unlocks grove story");
			// Preserving the grove resolves the branch at once; choosing replant after that must
			// not charge wood.
			Accept("rb_07_grove"); chapter.ChooseGrove("preserve"); Check(chapter.Objective("rb_07_grove"), "protecting grove is a complete early-game branch");
			woodBefore = player.GetInventory().CountItems("$item_wood", -1, true);
			chapter.ChooseGrove("replant");
			Check(woodBefore == player.GetInventory().CountItems("$item_wood", -1, true), "resolved grove cannot charge for second branch");
			// Clears the grove choice, the branch and the sapling list so replanting can be tested
			// on its own.
			chapter.State.Grove.Remove(player.GetPlayerID()); chapter.State.Story.GroveBranch = null; chapter.State.Story.GrovePlants.Clear(); chapter.ChooseGrove("replant");
			Check(!chapter.Objective("rb_07_grove"), "replanting requires actual new saplings");
			player.transform.position = chapter.Site;
			// Places three saplings two metres apart, settling twice after each one; the objective
			// must become true only at the third (i == 2).
			for (int i = 0; i < 3; i++) { player.PlacePiece(ZNetScene.instance.GetPrefab("Beech_Sapling").GetComponent<Piece>(), chapter.Site + Vector3.right * (i * 2), Quaternion.identity, false, false); Settle(); Settle(); Check(chapter.Objective("rb_07_grove") == (i == 2), "unique sapling count " + (i + 1)); }
			Settle();
			Check(Progress("rb_07_grove"), "grove resolution completes through native quest service");
			Accept("rb_08_hearth");
			Check(!Progress("rb_08_hearth"), "finale blocks incomplete production and payroll");
			// Drive the worker's actual assignment logic with a native log drop and native chest transfer on the fixture clock.
			WorkerEvidence evidence = chapter.Evidence(worker); Check(evidence.Qualified, "qualified worker evidence retained");
			TreeLog treeLog = UnityEngine.Object.Instantiate(ZNetScene.instance.m_prefabs.First(p => string.Equals(p.name, "beech_log_half", StringComparison.OrdinalIgnoreCase)), chapter.Site + Vector3.forward * 4, Quaternion.identity).GetComponent<TreeLog>();
			// Destroys a half log with the worker as attacker, so the game's log-drop path credits
			// the produced wood to that worker.
			HitData hit = new(); hit.SetAttacker(worker.Character); AccessTools.Method(typeof(TreeLog), "Destroy").Invoke(treeLog, new object[] { hit, false });
			Check(evidence.ProducedBudget >= 10, "native log destruction attributes new Wood to the woodcutter");
			Container chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), banner.transform.position + Vector3.forward * 3f, Quaternion.identity).GetComponent<Container>();
			chest.GetComponent<Piece>().SetCreator(player.GetPlayerID(), default);
			// Syncs transforms so physics queries see the new chest, then gives the worker ten
			// Wood to deposit.
			Physics.SyncTransforms(); Add(ChapterRuntime.Bag(worker), "Wood", 10);
			ChapterRuntime.Call(worker, "PutItemIntoChestInner", chest, "$item_wood");
			Check(evidence.DepositedWood >= 10 && chest.GetInventory().CountItems("$item_wood", -1, true) >= 10, "native chest transfer credits only verified production");
			int today = (int)AccessTools.Method(typeof(VikingNpc), "Today").Invoke(null, null)!; Check(today > 1, "test world has a payable prior day");
			int paidKey = (int)AccessTools.Field(typeof(VikingNpc), "PaidDayKey").GetValue(null)!;
			// Sets the last paid day to yesterday and zeroes the wage timer, so `UpdateWages` pays
			// now; treasury coins must fall by at least one daily wage.
			worker.NetView.GetZDO().Set(paidKey, today - 1);
			AccessTools.Field(typeof(VikingNpc), "m_wageAt").SetValue(worker, 0f);
			int before = ((List<Container>)ChapterRuntime.Call(worker, "MyTreasury")).Sum(c => c.GetInventory().CountItems("$item_coins", -1, true));
			ChapterRuntime.Call(worker, "UpdateWages");
			Check(evidence.PaidDays >= 1 && ((List<Container>)ChapterRuntime.Call(worker, "MyTreasury")).Sum(c => c.GetInventory().CountItems("$item_coins", -1, true)) <= before - WorkerWorkplace.DailyWage, "native wage cycle debits treasury and records paid day");
			// A floor piece in the yard area; the funded yard must not build while it stands, and
			// the piece must stay valid.
			GameObject plot = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), chapter.Yard + Vector3.up * .3f, Quaternion.identity);
			Physics.SyncTransforms();
			chapter.Contribute("timber_yard","Wood"); chapter.Contribute("timber_yard","Stone"); Settle();
			Check(!chapter.State.YardBuilt && plot.GetComponent<ZNetView>().IsValid(), "solid player pieces block a funded yard without being overwritten");
			// Colliders are disabled before the destroy so the next build check does not still see
			// the piece.
			foreach (Collider collider in plot.GetComponentsInChildren<Collider>()) collider.enabled = false;
			ZNetScene.instance.Destroy(plot); Physics.SyncTransforms(); Settle();
			Check(chapter.State.YardBuilt, "cleared funded timber yard builds while nearby B04 bed triggers are ignored");
			Physics.SyncTransforms();
			WearNTear[] yard = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Where(w => w.GetComponent<ZNetView>()?.GetZDO()?.GetString("rb_piece", "").StartsWith("yard_", StringComparison.Ordinal) ?? false).ToArray();
			// Four support passes let support values settle across yard pieces that rest on each
			// other before `HaveSupport` is read; the failure label lists any unsupported pieces.
			for (int pass = 0; pass < 4; pass++) foreach (WearNTear piece in yard) AccessTools.Method(typeof(WearNTear), "UpdateSupport").Invoke(piece, null);
			Check(yard.Length == 18 && yard.All(p => (bool)AccessTools.Method(typeof(WearNTear), "HaveSupport").Invoke(p, null)!), "all eighteen timber-yard pieces have structural support: " + string.Join(", ", yard.Where(p => !(bool)AccessTools.Method(typeof(WearNTear), "HaveSupport").Invoke(p, null)!).Select(p => p.GetComponent<ZNetView>().GetZDO().GetString("rb_piece", "") + " " + p.transform.position)));
			Check(Progress("rb_08_hearth") && data.Factions.Contains("rb_greenward_journeyman"), "eighth quest grants personal Journeyman rank");
			// A second turn-in of the finale must be refused.
			Check(!Progress("rb_08_hearth"), "chapter finale pays once");
			// Final slice uses the native cooldown service on quests unlocked by the chapter.
			foreach (string quest in new[] { "rb_contract_timber", "rb_contract_resin", "rb_contract_paths" })
			{ QuestDef def = ChapterRuntime.GetQuest(quest)!; TravsServerNPCs.Shared.PlayerStateView view = (TravsServerNPCs.Shared.PlayerStateView)TravBridge.Call(Service, "View", new object[] { data })!; DateTime now = DateTime.UtcNow; Check(TravsServerNPCs.Shared.QuestRules.Availability(def, view, _ => false, now) == null, "chapter unlocks " + quest); view.Completed[quest] = now; Check(TravsServerNPCs.Shared.QuestRules.Availability(def, view, _ => false, now.AddMinutes(29)) != null && TravsServerNPCs.Shared.QuestRules.Availability(def, view, _ => false, now.AddMinutes(30)) == null, "native thirty-real-minute cooldown: " + quest); }
			return new { fixtureOnly = true, continuation, passed, normalPlayTest = false, note = "Native services, inventory debits, recruitment, housing checks, log drops, deposits, wage debit and quest chain exercised synchronously with temporary state. Combat deaths and elapsed payroll day were simulated. Original state restored; this is not a survival playthrough." };
		}
		finally
		{
			// Cleanup undoes everything whether the run passed or threw: it ends the encounter,
			// destroys created objects, restores the bed claim, inventories, custom data, position
			// and health, then puts back the original player data and chapter state and saves
			// them.
			AccessTools.Method(typeof(ChapterRuntime), "CancelEncounter").Invoke(chapter, null);
			// `ToArray` snapshots the list before any view is destroyed; the null and validity
			// checks skip views already gone.
			foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(Fresh).ToArray())
				if (v != null && v.IsValid()) ZNetScene.instance.Destroy(v.gameObject);
			if (restoredBed != null) { restoredBed.Set(claimUserKey, restoredBedUser); restoredBed.Set(claimIdKey, restoredBedClaim); restoredBed.Set(claimNameKey, restoredBedName); }
			// Containers destroyed during the run compare equal to null in Unity and are skipped.
			foreach (var pair in containerSnapshots) if (pair.Key != null) Restore(pair.Key.GetInventory(), pair.Value);
			Restore(player.GetInventory(), inventorySnapshot);
			player.m_customData.Clear(); foreach (var entry in customData) player.m_customData[entry.Key] = entry.Value;
			player.transform.position = position; player.transform.rotation = rotation;
			if (!wasDowned) AccessTools.Method(AccessTools.TypeByName("ValheimNpc.PlayerDowned")!, "Revive")!.Invoke(null, new object[] { player });
			player.SetHealth(health);
			playersByName[playerId] = originalData; AccessTools.Field(ctx.GetType(), "Data").SetValue(ctx, originalData);
			// Saving happens after the originals are back in place, so the saved data is the
			// pre-run state.
			chapter.State = savedState; Diagnostics.Testing = false; TravBridge.Save(); chapter.Save();
			Plugin.Audit("chapter-fixture-cleanup", new { fixtureOnly = true, passed });
		}
	}
}
