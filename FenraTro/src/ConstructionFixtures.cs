/*
 * Test fixtures that drive the bunkhouse construction chapter inside an isolated test world. Every
 * entry point first calls Lab, which throws unless the test flag, one of two world names, a
 * chapter host and a ready story service are all present. Start wipes chapter and quest progress,
 * stocks the player and accepts rb_02_roof by calling into a quest service through reflection. The
 * remaining fixtures contribute resources, check that an occupied plot is rejected, simulate an
 * interrupted placement, claim the reward and fuel the hearth. Most of them return Snapshot, an
 * anonymous object read from the shared chapter state, the live pieces and the local player.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TravsServerNPCs.Npc;
using TravsServerNPCs.Shared;
using UnityEngine;

namespace FenraTro;

internal static class ConstructionFixtures
{
    /// <summary>
    /// This guard runs before any fixture touches state. It checks the world name against both
    /// accepted names and requires a host, but it returns Current rather than Host.
    /// </summary>
    private static ChapterRuntime Lab()
    {
        if (!Plugin.TestWorld
            || (ZNet.instance.GetWorldName() != "RPGTestB04"
            && ZNet.instance.GetWorldName() != "RPGTestB04Construction")
            || ChapterRuntime.Host == null || !StoryService.Ready)
            throw new InvalidOperationException("Construction fixtures require the isolated RPGTestB04 copy.");
        return ChapterRuntime.Current;
    }

    /// <summary>
    /// The quest service and effects types are looked up by name on every use, and their internal
    /// members are then called reflectively. Passing true to CreateInstance allows a non-public
    /// constructor.
    /// </summary>
    private static Type Service => AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService");
    private static object Effects() => Activator.CreateInstance(AccessTools.TypeByName("TravsServerNPCs.Server.Services.Effects"), true);

    /// <summary>
    /// Splits the count into stacks no larger than the item's max stack. For example, with a max
    /// stack of 50, a count of 385 becomes seven stacks of 50 and one of 35. A count of zero or
    /// less adds nothing. A full inventory throws, but any stacks already added stay in the
    /// inventory.
    /// </summary>
    private static void Add(string prefab, int count)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
        while (count > 0)
        {
            ItemDrop.ItemData one = data.Clone();
            one.m_dropPrefab = item;
            one.m_stack = Math.Min(count, data.m_shared.m_maxStackSize);
            if (!Player.m_localPlayer.GetInventory().AddItem(one)) throw new InvalidOperationException("Fixture inventory full");
            count -= one.m_stack;
        }
    }

    internal static object Start()
    {
        ChapterRuntime c = Lab();
        ChapterState state = c.State;
        // Refuses to reset a run that already has recorded or live pieces. ResetLab is the path
        // that removes them.
        if (state.B04.Placed.Count > 0 || BunkhouseConstruction.Existing().Count > 0)
            throw new InvalidOperationException("Preserve this construction run; it already has built pieces.");
        state.B04 = new();
        // Contributions are keyed as "bunkhouse:{resource}", the same keys that ResetLab and
        // Snapshot's paid totals work with.
        foreach (string r in ConstructionRules.Resources) state.Contributions.Remove($"bunkhouse:{r}");
        // A fresh story is marked migrated and has rb_01_arrivals completed before rb_02_roof is
        // accepted below.
        state.Story = new() { Migrated = true };
        StoryRules.Complete(state.Story, "rb_01_arrivals", DateTime.UtcNow);
        Player.m_localPlayer.m_customData["rb_construction_fixture"] = "1";
        Player.m_localPlayer.SetGodMode(true);
        Player.m_localPlayer.Heal(1000, true);
        // Revive is found by type name and invoked as a static method with the player as its only
        // argument.
        AccessTools.Method(AccessTools.TypeByName("ValheimNpc.PlayerDowned"), "Revive")!.Invoke(null, new object[] { Player.m_localPlayer });
        TravsServerNPCs.Server.PlayerData data = TravBridge.Data();
        // Clears active, completed and completion records for every story id, so the player data
        // carries no earlier quest progress.
        foreach (string q in StoryRules.Ids)
        {
            data.ActiveQuests.Remove(q);
            data.CompletedQuests.Remove(q);
            data.QuestCompletions.Remove(q);
        }
        Player.m_localPlayer.transform.position = c.Camp + Vector3.left * 10 + Vector3.up;
        Player.m_localPlayer.GetInventory().RemoveAll();
        // After RemoveAll, the inventory holds exactly 385 Wood, 63 Stone and 1 Coal.
        Add("Wood", 385); Add("Stone", 63); Add("Coal", 1);
        // The last slot receives the method's out value, which reflection writes back into the
        // array. That is why a failed accept reports args[3].
        object[] args = { TravBridge.Context(), ChapterRuntime.GetQuest("rb_02_roof"), Effects(), null };
        if (!(bool)AccessTools.Method(Service, "AcceptInternal")!.Invoke(null, args))
            throw new InvalidOperationException($"Fixture accept failed: {args[3]}");
        if (!BunkhouseConstruction.Prepare(c)) throw new InvalidOperationException(state.B04.Problem);
        // The player spawn sits 7 units along −x and 10 along −z from the anchor, snapped to
        // ground height and raised by 1.
        Vector3 spawn = BunkhouseConstruction.Anchor(state.B04) + new Vector3(-7, 0, -10);
        ZoneSystem.instance.GetGroundHeight(spawn, out spawn.y);
        Player.m_localPlayer.transform.position = spawn + Vector3.up;
        StoryService.Save();
        // Story, profile and world are all saved, so the fixture state survives a restart.
        Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        return Snapshot();
    }

    internal static object ResetLab()
    {
        ChapterRuntime c = Lab();
        int removed = 0;
        foreach (ZDO zdo in BunkhouseConstruction.Existing().Values)
        {
            // Ownership is taken with this session's ID first. The piece is then destroyed through
            // its loaded instance, or as a bare ZDO when it is not loaded.
            zdo.SetOwner(ZDOMan.GetSessionID());
            GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (instance) ZNetScene.instance.Destroy(instance); else ZDOMan.instance.DestroyZDO(zdo);
            removed++;
        }
        c.State.B04 = new();
        foreach (string resource in ConstructionRules.Resources) c.State.Contributions.Remove($"bunkhouse:{resource}");
        c.Save(); ZNet.instance.Save(true, false, false);
        return new { fixtureOnly = true, removed };
    }

    internal static object SurveyProbe()
    {
        // Each offset is 42.4264, which puts the probe about 60 units from camp along the +x/−z
        // diagonal, 0.15 above ground.
        Vector3 probe = Lab().Camp + new Vector3(42.4264f, 0, -42.4264f);
        ZoneSystem.instance.GetGroundHeight(probe, out probe.y);
        probe.y += 0.15f;
        // The box is centred 2 units above the probe and spans 10×12×18. Results are de-duplicated
        // by root, collider name and layer, keeping the first of each.
        return Physics.OverlapBox(probe + Vector3.up * 2, new Vector3(5, 6, 9))
            .Select(collider => new { collider = collider.name, root = collider.transform.root.name,
                layer = LayerMask.LayerToName(collider.gameObject.layer), trigger = collider.isTrigger,
                piece = collider.GetComponentInParent<Piece>() != null, heightmap = collider.GetComponentInParent<Heightmap>() != null,
                character = collider.GetComponentInParent<Character>() != null,
                min = collider.bounds.min.ToString(), max = collider.bounds.max.ToString() })
            .GroupBy(c => c.root + ":" + c.collider + ":" + c.layer).Select(g => g.First()).ToArray();
    }

    internal static object YardProbe()
    {
        ChapterRuntime c = Lab();
        return new
        {
            camp = c.Camp.ToString(), yard = c.Yard.ToString(),
            pieces = Physics.OverlapSphere(c.Yard + Vector3.up, 3f)
                .Select(collider => collider.GetComponentInParent<Piece>()).Where(piece => piece != null).Distinct()
                .Select(piece => new
                {
                    prefab = Utils.GetPrefabName(piece.gameObject),
                    at = piece.transform.position.ToString(),
                    tag = piece.GetComponent<ZNetView>()?.GetZDO()?.GetString("rb_piece", "")
                }).ToArray()
        };
    }

    internal static object Contribute(string resource)
    {
        Lab().Contribute("bunkhouse", resource);
        return Snapshot();
    }

    internal static object Blocked()
    {
        ChapterRuntime c = Lab();
        // Paid wood and held wood are recorded before the obstacle exists. This lets the check
        // below prove that nothing was debited.
        int paid = ConstructionRules.Paid(c.State, "Wood");
        int held = Player.m_localPlayer.GetInventory().CountItems("$item_wood");
        GameObject obstacle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), BunkhouseConstruction.Anchor(c.State.B04) + new Vector3(4, 1, 0), Quaternion.identity);
        try
        {
            // Applies the new obstacle's transform to the physics scene, so this frame's overlap
            // checks can see it.
            Physics.SyncTransforms();
            c.Contribute("bunkhouse", "Wood");
            // Passes only when both counts are unchanged and the stored problem text names another
            // building piece.
            if (paid != ConstructionRules.Paid(c.State, "Wood")
                || held != Player.m_localPlayer.GetInventory().CountItems("$item_wood")
                || c.State.B04.Problem?.Contains("another building piece") != true)
                throw new InvalidOperationException("Occupied plot did not reject before debit for the expected reason.");
            return new { fixtureOnly = true, occupiedPlotRejectedBeforeDebit = true };
        }
        finally { ZNetScene.instance.Destroy(obstacle); }
    }

    internal static object Interrupt()
    {
        ChapterRuntime c = Lab();
        ConstructionState b = c.State.B04;
        // Moves the first placed piece back to a single-entry pending list and clears completion.
        // An empty placed set makes First throw.
        string interrupted = b.Placed.First();
        b.Placed.Remove(interrupted);
        b.Pending = new() { interrupted };
        b.Completed = false;
        c.Save(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        // The proof is built from the saved counts before the quit request is issued.
        object proof = new { fixtureOnly = true, pending = interrupted, placed = b.Placed.Count, nativePieces = BunkhouseConstruction.Existing().Count };
        Application.Quit();
        return proof;
    }

    internal static object TurnIn()
    {
        ChapterRuntime c = Lab();
        // First throws when no loaded NPC carries the rpg_quartermaster profile.
        NpcComponent quartermaster = UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None)
            .First(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", "") == "rpg_quartermaster");
        Player.m_localPlayer.transform.position = quartermaster.transform.position + Vector3.forward * 2;
        object effects = Effects();
        // Argument slots are context, quest, item list, effects and the out error at index 4. The
        // rewards are read afterwards from the effects object's Give field.
        object[] args = { TravBridge.Context(), ChapterRuntime.GetQuest("rb_02_roof"), new List<ItemRecord>(), effects, null };
        bool ok = (bool)AccessTools.Method(Service, "TurnInInternal")!.Invoke(null, args);
        List<ItemRecord> give = (List<ItemRecord>)AccessTools.Field(effects.GetType(), "Give").GetValue(effects);
        if (!ok) throw new InvalidOperationException($"Turn-in refused: {args[4]}");
        int coins = give.Where(r => r.Prefab == "Coins").Sum(r => r.Stack);
        // Every reward record is granted through Add, so coins count toward the inventory as well.
        foreach (ItemRecord item in give) Add(item.Prefab, item.Stack);
        object[] again = { TravBridge.Context(), ChapterRuntime.GetQuest("rb_02_roof"), new List<ItemRecord>(), Effects(), null };
        // A second turn-in with fresh effects must return false, and the first must have paid
        // exactly 10 coins.
        bool duplicate = (bool)AccessTools.Method(Service, "TurnInInternal")!.Invoke(null, again);
        if (duplicate || coins != 10) throw new InvalidOperationException("Reward claim was not exactly once.");
        StoryService.Save(); Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        return new { fixtureOnly = true, coins, repeated = duplicate,
            worldDone = StoryRules.Done(c.State.Story, "rb_02_roof"), charterUnlocked = StoryRules.Unlocked(c.State.Story, "rb_03_charter") };
    }

    internal static object Fuel()
    {
        Lab();
        // Indexing "hearth" throws when no live hearth ZDO exists. A hearth that already has fuel
        // is reported unchanged.
        GameObject hearth = ZNetScene.instance.FindInstance(BunkhouseConstruction.Existing()["hearth"].m_uid);
        Fireplace fire = hearth.GetComponent<Fireplace>();
        float fuel = fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0) return new { fixtureOnly = true, existingFuel = fuel, fixtureFirewoodConsumed = 0 };
        Add("Wood", 3);
        int before = Player.m_localPlayer.GetInventory().CountItems("$item_wood");
        // Three interactions must consume exactly the three added Wood.
        for (int i = 0; i < 3; i++) fire.Interact(Player.m_localPlayer, false, false);
        int consumed = before - Player.m_localPlayer.GetInventory().CountItems("$item_wood");
        if (consumed != 3) throw new InvalidOperationException("Native hearth interaction did not consume three fixture firewood.");
        Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
        return new { fixtureOnly = true, existingFuel = fuel, fixtureFirewoodConsumed = consumed };
    }

    internal static object Snapshot()
    {
        ChapterRuntime chapter = Lab();
        ConstructionState state = chapter.State.B04;
        var existing = BunkhouseConstruction.Existing();
        GameObject[] objects = existing.Values.Select(z => ZNetScene.instance.FindInstance(z.m_uid)).Where(g => g != null).ToArray();
        // UpdateSupport is invoked four times on every loaded piece before HaveSupport is read
        // below, giving values that depend on neighbouring pieces several passes to settle.
        foreach (WearNTear wear in objects.Select(g => g.GetComponent<WearNTear>()).Where(w => w != null))
            for (int i = 0; i < 4; i++) AccessTools.Method(typeof(WearNTear), "UpdateSupport")!.Invoke(wear, null);
        Fireplace hearth = objects.FirstOrDefault(g => g.GetComponent<Fireplace>() != null)?.GetComponent<Fireplace>();
        // Ground is sampled 8 units along −z from the anchor. approachGap is Y − 1 − ground, so Y
        // 31 over ground 29.5 gives 0.5.
        ZoneSystem.instance.GetGroundHeight(BunkhouseConstruction.Anchor(state) + new Vector3(0, 0, -8), out float ground);
        return new
        {
            fixtureOnly = true, health = Player.m_localPlayer.GetHealth(), dead = Player.m_localPlayer.IsDead(),
            completed = state.Completed, placed = state.Placed.Count, nativePieces = existing.Count,
            pending = state.Pending.Count, problem = state.Problem,
            paid = ConstructionRules.Resources.ToDictionary(r => r, r => ConstructionRules.Paid(chapter.State, r)),
            inventory = ConstructionRules.Resources.ToDictionary(r => r, r => Player.m_localPlayer.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(r).GetComponent<ItemDrop>().m_itemData.m_shared.m_name)),
            phases = BunkhouseConstruction.Plan.pieces.GroupBy(p => p.stage).ToDictionary(g => g.Key, g => g.Count(p => state.Placed.Contains(p.id))),
            unsupported = objects.Where(g => g.GetComponent<WearNTear>() != null && !(bool)AccessTools.Method(typeof(WearNTear), "HaveSupport").Invoke(g.GetComponent<WearNTear>(), null)).Select(g => g.GetComponent<ZNetView>().GetZDO().GetString("rb_b04_construction", "")).ToArray(),
            burning = hearth != null && hearth.IsBurning(), smokeBlocked = hearth != null && hearth.m_smokeSpawner.IsBlocked(),
            approachGap = state.Y - 1 - ground,
            beds = objects.Where(g => g.GetComponent<Bed>() != null).Select(g => {
                // Reads cover at the bed's spawn point with a 0.5 threshold, whether it is roofed,
                // and whether the bed lies in a heat area.
                Cover.GetCoverForPoint(g.GetComponent<Bed>().GetSpawnPoint(), out float cover, out bool roof, 0.5f);
                return new { cover, roof, heat = EffectArea.IsPointInsideArea(g.transform.position, EffectArea.Type.Heat) != null };
            }).ToArray(),
            objective = StoryService.WorldObjective("rb_02_roof"),
            anchor = new[] { state.X, state.Y, state.Z }
        };
    }
}
