/*
 * Tallies Wood, Stone, Resin and Coal held in communal reserve chests near the town and builds a
 * status report. Refresh runs at most every 8 seconds. It gathers chests of the reserve prefab
 * lying within Radius of the camp, the bunkhouse plot or the open square, decodes each chest's
 * saved inventory using the prefab's grid size, and sums the matching items. The first time all
 * four totals reach their targets, it sets a one-time flag on the chapter state and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenraTro;

internal static class CommunalStores
{
    internal const string Id = "RB_CommunalReserveChest";
    internal const int Radius = 60;
    static readonly string[] Materials = { "Wood", "Stone", "Resin", "Coal" };
    /// <summary>
    /// Targets run parallel to Materials by index: Wood 2000, Stone 500, Resin 100, Coal 50.
    /// </summary>
    static readonly int[] Targets = { 2000, 500, 100, 50 };
    static float next;
    internal static string Report { get; private set; }
    internal static void Reset() { Report = null; next = 0; }
    internal static void Refresh(ChapterRuntime chapter)
    {
        if (Time.unscaledTime < next) return; next = Time.unscaledTime + 8f;
        var town = chapter.State;
        // The primary anchor prefers the open square, then the bunkhouse plot, then the camp. The
        // camp is always searched as well.
        var anchor = town.Square?.Open == true ? TownSquare.Centre(town.Square) : town.B04?.HasPlot == true ? BunkhouseConstruction.Anchor(town.B04) : chapter.Camp;
        var anchors = new List<Vector3> { anchor, chapter.Camp };
        if (town.B04?.HasPlot == true) anchors.Add(BunkhouseConstruction.Anchor(town.B04));
        var found = new Dictionary<ZDOID, ZDO>();
        // Several anchors can share a zone, so each zone is scanned once.
        foreach (var sector in anchors.Select(ZoneSystem.GetZone).Distinct())
        {
            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(1, 0, true), objects, null);
            foreach (var zdo in objects)
                if (zdo.GetPrefab() == Id.GetStableHashCode() && anchors.Any(at => Utils.DistanceXZ(at, zdo.GetPosition()) <= Radius))
                    switch (zdo.GetInt("vnpc_tag_mode", 0))
                    {
                        // Only tag modes 0 and 2 count. Keying by uid prevents a chest from being
                        // counted twice.
                        case 0: case 2: found[zdo.m_uid] = zdo; break;
                    }
        }
        var totals = new long[Materials.Length];
        var prefab = ZNetScene.instance.GetPrefab(Id)?.GetComponent<Container>();
        // The prefab's container supplies the inventory width and height, and ObjectDB supplies
        // item names, so the tally waits until both exist.
        if (!prefab || !ObjectDB.instance) { Report = "Waiting for the reserve chest catalog."; return; }
        foreach (var zdo in found.Values)
        {
            var bytes = zdo.GetByteArray(ZDOVars.s_items);
            if (bytes == null || bytes.Length == 0) continue;
            var inventory = new Inventory("Operating stores", null, prefab.m_width, prefab.m_height);
            // One unreadable chest stops the whole tally, so a partial total is never reported.
            try { inventory.Load(new ZPackage(bytes)); } catch (Exception) { Report = "A reserve chest could not be read. Check the chest before recording the target."; return; }
            for (var i = 0; i < Materials.Length; i++)
            {
                var item = ObjectDB.instance.GetItemPrefab(Materials[i]).GetComponent<ItemDrop>();
                // Items are matched by their shared display name, taken from each material's item
                // prefab.
                totals[i] += inventory.CountItems(item.m_itemData.m_shared.m_name, -1, true);
            }
        }
        // The flag is set only once. Later withdrawals lower the shown totals but do not clear it.
        if (!town.ReservesFirstStocked && totals.Select((value, index) => value >= Targets[index]).All(met => met))
        {
            town.ReservesFirstStocked = true;
            // If the save fails, the flag is reverted and the exception propagates.
            try { chapter.Save(); } catch { town.ReservesFirstStocked = false; throw; }
        }
        var rows = Materials.Select((name, i) => $"{name}   {totals[i]} / {Targets[i]}");
        Report = string.Join("\n", rows) + $"\n\n{found.Count} worker-accessible reserve chest(s). Build Communal reserve chest with the hammer within {Radius} m of the landing, bunkhouse or opened square. Store and withdraw actual stacks with E. Shift+E changes assignments. Treasury and Do not touch are excluded." + (town.ReservesFirstStocked ? "\n\nFounding stores stocked once. Current quantities follow withdrawals." : "\n\nThese operating targets are optional. Construction has a separate bill.");
    }
}
