// Stand-in for the game's terrain (Heightmap, TerrainComp): flat tiles with a real paint mask.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// One zone's ground tile, centred on the zone, with a (m_width + 1)² vertex paint mask.
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    private Color[] m_paintMask;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake() { m_paintMask = null; s_heightmaps.Add(this); }
    private void OnDestroy() => s_heightmaps.Remove(this);

    private Color[] Mask()
    {
        int size = (m_width + 1) * (m_width + 1);
        if (m_paintMask == null || m_paintMask.Length != size)
        {
            m_paintMask = new Color[size];
            for (int i = 0; i < size; i++) m_paintMask[i] = m_paintMaskNothing;
        }
        return m_paintMask;
    }

    // The loaded tile under the point; with a zone system, a missing tile is made on demand.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map && !map.m_isDistantLod && map.IsPointInside(point)) return map;
        ZoneSystem zones = ZoneSystem.instance;
        if (!zones || !zones.IsZoneLoaded(point)) return null;
        var go = new GameObject("Terrain");
        go.transform.position = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
        Heightmap made = go.AddComponent<Heightmap>();
        made.m_width = (int)ZoneSystem.c_ZoneSize;
        // The ground's collider on the terrain layer: a slab whose top is the flat ground height.
        go.layer = LayerMask.NameToLayer("terrain");
        // A box slab stands in for the ground collider, so the ground is one flat surface across
        // the whole tile; the game's Heightmap builds its collider from the tile's height grid
        // instead.
        var ground = go.AddComponent<BoxCollider>();
        ground.size = new Vector3(made.m_width, 1f, made.m_width);
        ground.center = new Vector3(0f, zones.GetGroundHeight(point) - go.transform.position.y - 0.5f, 0f);
        made.Regenerate();
        return made;
    }


    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    // Nearest vertex of the mask grid.
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + m_width / 2f + 0.5f);
        y = Mathf.FloorToInt(local.z / m_scale + m_width / 2f + 0.5f);
    }


    public Color GetPaintMask(int x, int y)
    {
        if (x < 0 || y < 0 || x > m_width || y > m_width) return m_paintMaskNothing;
        return Mask()[y * (m_width + 1) + x];
    }

    // A point is cleared when the vertex at the corner of its cell is painted dirt.
    public bool IsCleared(Vector3 worldPos)
    {
        Vector3 local = worldPos - transform.position;
        int x = Mathf.FloorToInt(local.x / m_scale + m_width / 2f), y = Mathf.FloorToInt(local.z / m_scale + m_width / 2f);
        return GetPaintMask(x, y).r > 0.5f;
    }

    /// <summary>
    /// Both indices are ignored. Every vertex reports the same flat height: the zone system's
    /// ground height, or the tile's own y when there is no zone system. The game's Heightmap reads
    /// each vertex from the tile's height grid instead.
    /// </summary>
    public float GetHeight(int x, int y) => ZoneSystem.instance ? ZoneSystem.instance.m_groundHeight : transform.position.y;

    public TerrainComp GetAndCreateTerrainCompiler() => TerrainComp.ForHeightmap(this, true);

    /// <summary>
    /// Both arguments are ignored and the tile always regenerates at once, where the game's Poke
    /// can put the rebuild off by a short delay.
    /// </summary>
    public void Poke(float delay, bool immediate) => Regenerate();

    // Applies the tile's saved terrain changes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        TerrainComp comp = TerrainComp.ForHeightmap(this, false);
        if (!comp) return;
        Color[] mask = Mask();
        for (int i = 0; i < mask.Length; i++) if (comp.GetModifiedPaint(i, out Color c)) mask[i] = c;
    }
}

// The networked record of one tile's terrain changes (here: the paint), saved into its ZDO.
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_prefab = "_TerrainCompiler".GetStableHashCode();
    private static readonly int s_paintKey = "TCPaint".GetStableHashCode();

    private ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_width = 64;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;
    private int m_operations;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_hmap = null; m_paintMask = null; m_modifiedPaint = null; s_instances.Add(this); }
    private void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp comp in s_instances)
            if (comp && Utils.DistanceXZ(comp.transform.position, pos) < 0.1f) return comp;
        return null;
    }

    // The tile's compiler: a live one, else one bound to the tile's saved record, else (when asked) a new one.
    internal static TerrainComp ForHeightmap(Heightmap hmap, bool create)
    {
        Vector3 at = hmap.transform.position;
        TerrainComp comp = FindTerrainCompiler(at);
        if (comp) return comp.Bind(hmap);
        ZDO saved = null;
        if (ZDOMan.instance != null)
        {
            var nearby = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(0, 0, false), nearby);
            saved = nearby.Find(z => z.GetPrefab() == s_prefab && Utils.DistanceXZ(z.GetPosition(), at) < 0.1f);
        }
        if (saved == null && !create) return null;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = at;
        ZNetView.m_useInitZDO = saved != null;
        ZNetView.m_initZDO = saved;
        try
        {
            ZNetView nview = go.AddComponent<ZNetView>();
            nview.m_type = ZDO.ObjectType.Terrain;
            nview.SetPersistent(true);
            if (nview.GetZDO() != null && saved == null) nview.GetZDO().Type = ZDO.ObjectType.Terrain;
        }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
        comp = go.AddComponent<TerrainComp>();
        return comp.Bind(hmap);
    }

    private TerrainComp Bind(Heightmap hmap)
    {
        if (m_hmap == hmap && m_paintMask != null) return this;
        m_hmap = hmap;
        m_width = hmap.m_width;
        int size = (m_width + 1) * (m_width + 1);
        m_paintMask = new Color[size];
        m_modifiedPaint = new bool[size];
        Load();
        return this;
    }

    public bool IsOwner() => m_nview && m_nview.IsOwner();

    internal bool GetModifiedPaint(int index, out Color color)
    {
        color = default;
        if (m_modifiedPaint == null || index < 0 || index >= m_modifiedPaint.Length || !m_modifiedPaint[index]) return false;
        color = m_paintMask[index];
        return true;
    }

    // Writes the modified vertices (index and colour) into the record.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save(bool force)
    {
        if (m_nview == null || !m_nview.IsValid() || (!force && !m_nview.IsOwner() && m_nview.GetZDO().HasOwner())) return;
        var pkg = new ZPackage();
        int count = 0;
        for (int i = 0; i < m_modifiedPaint.Length; i++) if (m_modifiedPaint[i]) count++;
        pkg.Write(m_width); pkg.Write(count);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            if (!m_modifiedPaint[i]) continue;
            Color c = m_paintMask[i];
            pkg.Write(i); pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a);
        }
        m_operations++;
        m_nview.GetZDO().Set(s_paintKey, pkg.GetArray());
    }

    private void Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(s_paintKey) : null;
        if (data == null) return;
        var pkg = new ZPackage(data);
        if (pkg.ReadInt() != m_width) return;
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            int i = pkg.ReadInt();
            var c = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            if (i < 0 || i >= m_paintMask.Length) continue;
            m_paintMask[i] = c; m_modifiedPaint[i] = true;
        }
    }
}
