/*
 * Repaints the terrain under construction footprints to dirt and keeps the grass over those
 * footprints refreshed. HouseCells and SquareCells yield one-unit world cells, and Clear groups
 * those cells by heightmap before writing dirt into each terrain compiler's private paint mask.
 * ConstructionGroundCover attaches to a recognised first foundation pole when its WearNTear starts
 * on a non-dedicated instance. It records the footprint centre and schedules a grass reset around
 * it. Each later regeneration of a nearby, non-distant heightmap schedules that reset again
 * through the shared Loaded set.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FenraTro;

internal static class ConstructionGround
{
    /// <summary>
    /// These private TerrainComp members are resolved once and then used reflectively by Clear.
    /// </summary>
    private static readonly FieldInfo Paint = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
    private static readonly FieldInfo Modified = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
    private static readonly MethodInfo SavePaint = AccessTools.Method(typeof(TerrainComp), "Save");

    internal static IEnumerable<Vector2Int> HouseCells(Vector3 origin, ConstructionPlan plan)
    {
        HashSet<Vector2Int> cells = new();
        foreach (ConstructionPart part in plan.pieces)
        {
            // Only stage-1 floors, stairs and parts whose id ends in "_ramp" mark ground.
            bool floor = part.stage == 1 && (part.prefab == "wood_floor" || part.prefab == "stone_floor_2x2"
                || part.prefab == "wood_stair" || part.id.EndsWith("_ramp", StringComparison.Ordinal));
            if (!floor) continue;
            // Each part covers a 2×2 block. With origin.x + part.x = 10, the west edge is
            // ceil(8.5) = 9, giving cells 9 and 10. The HashSet drops overlapping cells.
            int west = Mathf.CeilToInt(origin.x + part.x - 1.5f);
            int south = Mathf.CeilToInt(origin.z + part.z - 1.5f);
            for (int z = south; z < south + 2; z++)
                for (int x = west; x < west + 2; x++) cells.Add(new(x, z));
        }
        return cells;
    }

    internal static IEnumerable<Vector2Int> SquareCells(Vector3 centre)
    {
        int west = Mathf.RoundToInt(centre.x);
        int south = Mathf.RoundToInt(centre.z);
        // Yields a 2·HalfSize square around the rounded centre, plus a lane reaching LaneDepth
        // further along −z. The lane is limited to x in [−LaneHalf, LaneHalf).
        for (int z = -(TownSquare.HalfSize + TownSquare.LaneDepth); z < TownSquare.HalfSize; z++)
            for (int x = -TownSquare.HalfSize; x < TownSquare.HalfSize; x++)
                if (z >= -TownSquare.HalfSize || x >= -TownSquare.LaneHalf && x < TownSquare.LaneHalf) yield return new(west + x, south + z);
    }

    internal static void Clear(Vector3 anchor, IEnumerable<Vector2Int> cells)
    {
        Dictionary<Heightmap, List<Vector2Int>> areas = new();
        foreach (Vector2Int cell in cells)
        {
            // Each cell is probed at its centre, at anchor height.
            Vector3 probe = new(cell.x + 0.5f, anchor.y, cell.y + 0.5f);
            Heightmap map = Heightmap.FindHeightmap(probe);
            if (!map) throw new InvalidOperationException("Wait for the building footprint to load.");
            if (map.IsCleared(probe)) continue;
            map.WorldToVertexMask(probe - new Vector3(0.5f, 0, 0.5f), out int x, out int z);
            // The bound allows x == m_width because each mask row holds m_width + 1 vertices.
            if (x < 0 || z < 0 || x > map.m_width || z > map.m_width)
                throw new InvalidOperationException("Wait for the terrain tile edge to load.");
            if (!areas.TryGetValue(map, out List<Vector2Int> list)) areas.Add(map, list = new List<Vector2Int>());
            list.Add(new(x, z));
        }
        Dictionary<Heightmap, TerrainComp> compilers = new();
        // All cells are validated and every compiler's ownership is confirmed before any paint is
        // written. A throw therefore leaves the terrain unpainted.
        foreach (Heightmap map in areas.Keys)
        {
            TerrainComp compiler = map.GetAndCreateTerrainCompiler();
            compiler.GetComponent<ZNetView>().ClaimOwnership();
            if (!compiler.IsOwner())
                throw new InvalidOperationException("Wait for the terrain owner before clearing the building footprint.");
            compilers.Add(map, compiler);
        }
        foreach (KeyValuePair<Heightmap, List<Vector2Int>> item in areas)
        {
            Heightmap map = item.Key;
            TerrainComp compiler = compilers[map];
            Color[] paint = (Color[])Paint.GetValue(compiler);
            bool[] modified = (bool[])Modified.GetValue(compiler);
            foreach (Vector2Int vertex in item.Value)
            {
                // The index is row-major with m_width + 1 vertices per row. Only the colour
                // changes to dirt, and the existing alpha is kept.
                int index = vertex.y * (map.m_width + 1) + vertex.x;
                Color value = Heightmap.m_paintMaskDirt;
                value.a = map.GetPaintMask(vertex.x, vertex.y).a;
                paint[index] = value;
                modified[index] = true;
            }
            SavePaint.Invoke(compiler, new object[] { false });
            map.Poke(0, false);
        }
        // Existing native grass may already be instantiated. Limit the refresh
        // to the cleared footprint so ordinary grass outside it is preserved.
        if (areas.Count > 0 && ClutterSystem.instance) ClutterSystem.instance.ResetGrass(anchor, 12f);
    }
}

internal sealed class ConstructionGroundCover : MonoBehaviour
{
    private const float Radius = 12f;
    private static readonly HashSet<ConstructionGroundCover> Loaded = new();
    /// <summary>
    /// Compared against the ZDO prefab hash to pick out foundation poles.
    /// </summary>
    private static readonly int Foundation = "wood_pole2".GetStableHashCode();
    private Vector3 centre;
    private bool scheduled;

    private void Schedule()
    {
        // The flag stops duplicate coroutines, and an inactive component cannot start one.
        if (scheduled || !isActiveAndEnabled) return;
        scheduled = true;
        StartCoroutine(Refresh());
    }

    private IEnumerator Refresh()
    {
        // Waits at least one frame, then until ClutterSystem exists. The flag is cleared before
        // the reset, so a later Schedule can run again.
        yield return null;
        while (!ClutterSystem.instance) yield return null;
        scheduled = false;
        ClutterSystem.instance.ResetGrass(centre, Radius);
    }

    private void OnDestroy() => Loaded.Remove(this);

    [HarmonyPatch(typeof(WearNTear), "Start")]
    private static class RegisterPlot
    {
        private static void Postfix(WearNTear __instance, ZNetView ___m_nview)
        {
            ZDO z = ___m_nview ? ___m_nview.GetZDO() : null;
            // Ignores pieces without a ZDO, other prefabs, a missing ZNet and dedicated servers.
            if (z == null || z.GetPrefab() != Foundation || !ZNet.instance || ZNet.instance.IsDedicated()) return;
            Vector3 c;
            if (z.GetString("rb_square_part", "") == "directory_post")
            {
                Vector2Int offset = TownSquare.DirectoryOffset;
                // The square's centre is the post's position minus the directory offset in x and
                // z.
                c = z.GetPosition() - new Vector3(offset.x, 0, offset.y);
            }
            else
            {
                // The plan is chosen by the first-piece tag of each chapter. The centre is then
                // the pole position minus that first part's offset.
                ConstructionPlan plan = z.GetString("rb_b04_construction", "") == "part_000" ? BunkhouseConstruction.Plan
                    : z.GetString("rb_b03_construction", "") == "b03_000" ? TradingPostConstruction.Plan
                    : z.GetString("rb_b05_construction", "") == "b05_000" ? GreenwardConstruction.Plan : null;
                if (plan == null) return;
                ConstructionPart p = plan.pieces[0];
                c = z.GetPosition() - new Vector3(p.x, p.y, p.z);
            }
            ConstructionGroundCover cover = __instance.gameObject.AddComponent<ConstructionGroundCover>();
            cover.centre = c;
            Loaded.Add(cover);
            cover.Schedule();
        }
    }

    [HarmonyPatch(typeof(Heightmap), "Regenerate")]
    private static class RefreshAfterTerrain
    {
        private static void Postfix(Heightmap __instance)
        {
            if (Loaded.Count == 0 || __instance.IsDistantLod) return;
            // The margin is half the tile width plus Radius. With m_width 64 and m_scale 1, that
            // is 32 + 12 = 44.
            float margin = __instance.m_width * __instance.m_scale * 0.5f + Radius;
            Vector3 position = __instance.transform.position;
            foreach (ConstructionGroundCover cover in Loaded)
                if (Mathf.Abs(cover.centre.x - position.x) <= margin
                    && Mathf.Abs(cover.centre.z - position.z) <= margin) cover.Schedule();
        }
    }
}
