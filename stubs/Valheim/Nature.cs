// Stand-in for the game's world resources: Destructible (and the TreeLog/MineRock/MineRock5 built on it), DropOnDestroyed, TreeBase, Plant, SmokeSpawner, EffectArea.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Breakable resources take a hit and add up its damage types, with chop counting only against
/// trees and pickaxe only against everything else. The result lowers a health value kept in the
/// object's ZDO, or in a local field when there is no ZDO, and the object breaks at zero or below.
/// On breaking, effects play, drops are instantiated around it, and it is removed through ZNetScene
/// when it has a ZDO. Plants replace themselves with a grown prefab once a seed-derived grow time
/// has passed. EffectArea finds areas from a static list of live instances.
/// </summary>
internal static class WorldDrops
{
    internal static ZDO Zdo(ZNetView view) => view != null && view.IsValid() ? view.GetZDO() : null;

    internal static void Remove(GameObject go, ZNetView view)
    {
        if (ZNetScene.instance != null && Zdo(view) != null) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
    }

    internal static void Drop(DropTable table, Vector3 center, float spread)
    {
        if (table == null || table.IsEmpty()) return;
        foreach (var prefab in table.GetDropList())
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * spread;
            var go = UnityEngine.Object.Instantiate(prefab, center + new Vector3(offset.x, 0.3f, offset.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var item = go.GetComponent<ItemDrop>();
            if (item != null) ItemDrop.OnCreateNew(item, false);
        }
    }

    internal static float HitDamage(HitData hit, DestructibleType type) =>
        hit.m_damage.m_damage + (type == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe) +
        hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_spirit;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public void OnDestroyed() => WorldDrops.Drop(m_dropWhenDestroyed, transform.position + Vector3.up * m_spawnYOffset, 0.5f);
}

// The common base of breakable natural things: trees logs and rocks are Destructibles too.
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;

    protected ZNetView m_nview;
    protected bool m_destroyed;
    private float m_localHealth = -1f;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public float GetHealth() => WorldDrops.Zdo(m_nview)?.GetFloat(ZDOVars.s_health, m_health) ?? (m_localHealth < 0f ? m_health : m_localHealth);

    /// <summary>
    /// Damage is applied here on whichever peer calls it, with no ownership check, while the game's
    /// Destructible sends the hit as an RPC to the owner of the ZDO, which applies it.
    /// </summary>
    public virtual void Damage(HitData hit)
    {
        if (hit == null || m_destroyed || hit.m_toolTier < m_minToolTier) return;
        float damage = WorldDrops.HitDamage(hit, m_destructibleType);
        if (damage <= 0f) return;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        m_localHealth = health;
        WorldDrops.Zdo(m_nview)?.Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Break(hit);
    }

    public void DestroyNow() => Break(null);

    protected virtual void Break(HitData hit)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        WorldDrops.Remove(gameObject, m_nview);
    }

    // Mine rocks: drops spread around the rock, then the rock goes.
    protected void BreakInto(DropTable drops, float spread, bool remove)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        WorldDrops.Drop(drops, transform.position, spread);
        m_onDestroyed?.Invoke();
        if (remove) WorldDrops.Remove(gameObject, m_nview);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_trunk;
    public GameObject m_stubPrefab, m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();

    private ZNetView m_nview;
    private bool m_destroyed;
    private float m_localHealth = -1f;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public float GetHealth() => WorldDrops.Zdo(m_nview)?.GetFloat(ZDOVars.s_health, m_health) ?? (m_localHealth < 0f ? m_health : m_localHealth);

    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed || hit.m_toolTier < m_minToolTier) return;
        float damage = WorldDrops.HitDamage(hit, DestructibleType.Tree);
        if (damage <= 0f) return;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        m_localHealth = health;
        WorldDrops.Zdo(m_nview)?.Set(ZDOVars.s_health, health);
        if (health <= 0f) Fall(hit);
    }

    private void Fall(HitData hit)
    {
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        WorldDrops.Drop(m_dropWhenDestroyed, transform.position, 0.5f);
        if (m_logPrefab != null)
        {
            // The trunk topples the way the blow went and the log comes to rest on the ground, as far out as it stood high.
            var at = m_logSpawnPoint != null ? m_logSpawnPoint : m_trunk != null ? m_trunk.transform : transform;
            var fall = hit?.m_dir ?? Vector3.zero; fall.y = 0f;
            fall = fall.sqrMagnitude > 0.01f ? fall.normalized : transform.forward;
            var rest = transform.position + fall * Mathf.Max(0f, at.position.y - transform.position.y);
            if (ZoneSystem.instance) rest.y = ZoneSystem.instance.GetGroundHeight(rest) + 0.3f;
            Instantiate(m_logPrefab, rest, Quaternion.LookRotation(fall));
        }
        if (m_stubPrefab != null) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        WorldDrops.Remove(gameObject, m_nview);
    }
}

public class TreeLog : Destructible
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public float m_spawnDistance = 2f;

    public TreeLog() { m_health = 60f; m_destructibleType = DestructibleType.Tree; }

    protected override void Break(HitData hit) => Destroy(hit, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData, bool breakIntoPieces)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (m_dropWhenDestroyed != null && !m_dropWhenDestroyed.IsEmpty())
        {
            var drops = m_dropWhenDestroyed.GetDropList();
            for (int i = 0; i < drops.Count; i++)
            {
                float along = drops.Count > 1 ? (i / (float)(drops.Count - 1) - 0.5f) * m_spawnDistance : 0f;
                var pos = transform.position + transform.up * along + Vector3.up * 0.3f;
                var go = Instantiate(drops[i], pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var item = go.GetComponent<ItemDrop>();
                if (item != null) ItemDrop.OnCreateNew(item, false);
            }
        }
        if (m_subLogPrefab != null)
            foreach (var point in m_subLogPoints.Where(p => p != null))
                Instantiate(m_subLogPrefab, point.position, point.rotation);
        m_onDestroyed?.Invoke();
        WorldDrops.Remove(gameObject, m_nview);
    }
}

public class MineRock : Destructible, Hoverable
{
    public string m_name = "";
    public bool m_removeWhenDestroyed = true;
    public DropTable m_dropItems = new DropTable();

    public MineRock() { m_health = 2f; }

    protected override void Break(HitData hit) => BreakInto(m_dropItems, 1f, m_removeWhenDestroyed);

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class MineRock5 : Destructible, Hoverable
{
    public string m_name = "";
    public DropTable m_dropItems = new DropTable();

    public MineRock5() { m_health = 2f; }

    protected override void Break(HitData hit) => BreakInto(m_dropItems, 1.5f, true);

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growTime = 10f, m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f, m_maxScale = 1f;
    public EffectList m_growEffect = new EffectList();

    private ZNetView m_nview;
    private float m_nextCheck;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InitZDO();
    }

    protected virtual void Start() => InitZDO();

    private void InitZDO()
    {
        var zdo = WorldDrops.Zdo(m_nview);
        if (zdo == null) return;
        if (zdo.GetLong(ZDOVars.s_plantTime, 0L) == 0L) zdo.Set(ZDOVars.s_plantTime, (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.UtcNow).Ticks);
        if (zdo.GetInt(ZDOVars.s_seed, 0) == 0) zdo.Set(ZDOVars.s_seed, UnityEngine.Random.Range(1, int.MaxValue));
    }

    public double TimeSincePlanted()
    {
        var zdo = WorldDrops.Zdo(m_nview);
        if (zdo == null || ZNet.instance == null) return 0.0;
        return (ZNet.instance.GetTime() - new DateTime(zdo.GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
    }

    public float GetGrowTime()
    {
        var zdo = WorldDrops.Zdo(m_nview);
        var random = new System.Random(zdo?.GetInt(ZDOVars.s_seed, 1) ?? 1);
        return Mathf.Lerp(m_growTime, Mathf.Max(m_growTime, m_growTimeMax), (float)random.NextDouble());
    }

    /// <summary>
    /// Growth in this stub depends only on elapsed time, while the game's Plant also checks biome,
    /// cultivated ground, free space and open sky before it grows.
    /// </summary>
    protected virtual void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 10f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefabs.Length == 0) return;
        if (TimeSincePlanted() >= GetGrowTime()) Grow();
    }

    public void Grow()
    {
        var prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return;
        m_growEffect?.Create(transform.position, transform.rotation);
        var grown = Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = Vector3.one * UnityEngine.Random.Range(m_minScale, m_maxScale);
        WorldDrops.Remove(gameObject, m_nview);
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class SmokeSpawner : MonoBehaviour
{
    public float m_testRadius = 0.5f;
    public LayerMask m_testMask;

    public bool IsBlocked()
    {
        int mask = m_testMask.value != 0 ? m_testMask.value : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return Physics.OverlapSphere(transform.position, m_testRadius, mask).Any(c => !c.isTrigger && c.GetComponentInParent<SmokeSpawner>() != this);
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 3f;

    protected virtual void Awake() { if (!s_allAreas.Contains(this)) s_allAreas.Add(this); }
    protected virtual void OnDestroy() => s_allAreas.Remove(this);

    public bool Contains(Vector3 point, float radius)
    {
        var collider = GetComponent<Collider>();
        if (collider != null) return collider.bounds.SqrDistance(point) <= radius * radius;
        return Vector3.Distance(transform.position, point) <= m_radius + radius;
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(a => a && a.isActiveAndEnabled && (a.m_type & type) != 0 && a.Contains(p, radius));

}
