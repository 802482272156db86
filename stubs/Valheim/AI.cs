// Stand-in for the game's creature AI: BaseAI (senses, movement, idle wandering), MonsterAI (targets, chase, attack, follow), CharacterDrop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f, m_hearRange = 9999f;
    public float m_randomMoveInterval = 5f, m_randomMoveRange = 4f;
    public bool m_aggravatable;
    public EffectList m_alertedEffects = new EffectList();
    public Action<float, Character> m_onDamaged;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Vector3 m_spawnPoint;
    protected bool m_alerted;
    protected Vector3 m_randomMoveTarget;
    protected float m_randomMoveUpdateTimer;
    private float m_lastFindPathTime = -999f;
    private Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    private readonly List<Vector3> m_path = new List<Vector3>();
    private float m_timeSinceHurt = 99999f;
    private bool m_eventCreature;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        if (!s_instances.Contains(this)) s_instances.Add(this);
        InitZDO();
    }

    private bool m_zdoInit;

    protected virtual void Start()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        InitZDO();
    }

    private void InitZDO()
    {
        var zdo = Zdo;
        if (!m_zdoInit && zdo != null)
        {
            m_zdoInit = true;
            Vector3 stored = zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.positiveInfinity);
            if (!float.IsInfinity(stored.x)) m_spawnPoint = stored;
            else zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
            m_alerted = zdo.GetBool("alert", false);
        }
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    protected ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    protected virtual void Update()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || m_character.IsDead()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_timeSinceHurt += Time.deltaTime;
        UpdateAI(Time.deltaTime);
    }


    public virtual bool UpdateAI(float dt)
    {
        IdleMovement(dt);
        return true;
    }

    public virtual Character GetTargetCreature() => null;
    public bool IsAlerted() => m_alerted;
    public bool IsEventCreature() => m_eventCreature;
    public Vector3 GetSpawnPoint() => m_spawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        Zdo?.Set("alert", alert);
        if (alert) m_alertedEffects?.Create(transform.position, Quaternion.identity);
    }

    public void Alert() => SetAlerted(true);

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_onDamaged?.Invoke(damage, attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void IdleMovement(float dt)
    {
        RandomMovement(dt, m_spawnPoint);
    }

    protected void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(offset.x, 0f, offset.y);
            if (snapToGround && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(m_randomMoveTarget, out float h)) m_randomMoveTarget.y = h;
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, false)) StopMoving();
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) return true;
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.05f)) { StopMoving(); return true; }
        if (!FindPath(point)) { StopMoving(); return false; }
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        Vector3 dir = next - transform.position; dir.y = 0f;
        MoveTowards(dir.normalized, run);
        return false;
    }

    /// <summary>
    /// Computes no route. The path is just the target point, rebuilt at most once a second unless
    /// the target moves a metre or more, and it always succeeds. Creatures therefore walk straight
    /// at their goal through any obstacle, whereas the game asks its pathfinding for a route, and
    /// that request can fail.
    /// </summary>
    private bool FindPath(Vector3 target)
    {
        if (Time.time - m_lastFindPathTime < 1f && Vector3.Distance(target, m_lastFindPathTarget) < 1f) return true;
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        m_path.Clear();
        m_path.Add(target);
        return true;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        dir.y = 0f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero);
        if (dir.sqrMagnitude > 1e-6f) m_character.SetLookDir(dir);
    }

    public void LookAt(Vector3 point)
    {
        if (m_character == null) return;
        Vector3 dir = point - m_character.GetEyePoint();
        m_character.SetLookDir(dir);
    }


    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
    }


    /// <summary>
    /// This stub only checks distance: the range is the larger of the view range and the hear range
    /// capped at twice the view range. With the defaults, max(50, min(9999, 100)) gives 100 m. The
    /// game's senses also test view angle and line of sight, and its hearing depends on the
    /// target's noise.
    /// </summary>
    public bool CanSenseTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) < Mathf.Max(m_viewRange, Mathf.Min(m_hearRange, m_viewRange * 2f));

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null; float bestDistance = float.MaxValue;
        foreach (var other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || !IsEnemy(m_character, other) || !CanSenseTarget(other)) continue;
            float d = Vector3.Distance(transform.position, other.transform.position);
            if (d < bestDistance) { best = other; bestDistance = d; }
        }
        return best;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        var fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        string ga = a.GetGroup(), gb = b.GetGroup();
        if (!string.IsNullOrEmpty(ga) && ga == gb) return false;
        if (fa == fb) return false;
        bool friendlyA = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool friendlyB = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (friendlyA && friendlyB) return false;
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            var dverger = fa == Character.Faction.Dverger ? a : b;
            var ai = dverger.GetBaseAI();
            return ai != null && ai.m_aggravatable && ai.IsAlerted();
        }
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return friendlyA || friendlyB;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return friendlyA || friendlyB;
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public bool m_sleeping;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private Character m_targetCreature;
    private GameObject m_follow;
    private Vector3 m_lastKnownTargetPos = Vector3.zero;
    private float m_timeSinceSensedTargetCreature;
    private float m_updateTargetTimer;
    private float m_timeSinceAttacking;

    /// <summary>
    /// This stub only retargets, chases, attacks, follows or wanders. The game's monster AI also
    /// hunts players, circles, flees, sleeps, wakes and eats its consume items, and none of that is
    /// driven here by m_enableHuntPlayer, m_sleeping or m_consumeItems.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        var humanoid = m_character as Humanoid;
        m_updateTargetTimer -= dt;
        m_timeSinceAttacking += dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !m_targetCreature)) m_targetCreature = null;
        if (m_updateTargetTimer <= 0f && !(m_character != null && m_character.m_aiCannotTargetOthers))
        {
            m_updateTargetTimer = m_targetCreature == null ? 2f : 4f;
            var enemy = FindEnemy();
            if (enemy != null && (m_targetCreature == null || Vector3.Distance(transform.position, enemy.transform.position) < Vector3.Distance(transform.position, m_targetCreature.transform.position) - 2f))
                m_targetCreature = enemy;
        }
        if (m_targetCreature != null)
        {
            if (CanSenseTarget(m_targetCreature)) { m_timeSinceSensedTargetCreature = 0f; m_lastKnownTargetPos = m_targetCreature.transform.position; SetAlerted(true); }
            else m_timeSinceSensedTargetCreature += dt;
            if (m_timeSinceSensedTargetCreature > 30f || (m_maxChaseDistance > 0f && Vector3.Distance(m_spawnPoint, transform.position) > m_maxChaseDistance)) { m_targetCreature = null; SetAlerted(false); }
        }
        if (m_targetCreature != null)
        {
            var weapon = humanoid?.GetCurrentWeapon();
            float range = weapon?.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
            float distance = Vector3.Distance(transform.position, m_targetCreature.transform.position);
            if (distance > range + m_targetCreature.GetRadius()) MoveTo(dt, m_lastKnownTargetPos, range * 0.8f, true);
            else
            {
                StopMoving();
                LookAt(m_targetCreature.GetCenterPoint());
                if (humanoid != null && m_timeSinceAttacking >= m_minAttackInterval && humanoid.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f;
            }
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public override Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character attacker) { m_targetCreature = attacker; if (attacker != null) { m_lastKnownTargetPos = attacker.transform.position; SetAlerted(true); } }
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public bool IsSleeping() => m_sleeping;

    protected void Follow(GameObject go, float dt)
    {
        if (go == null) return;
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) StopMoving(); else MoveTo(dt, go.transform.position, 0f, run);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        SetAlerted(true);
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker)) SetTarget(attacker);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;
    private bool m_dropsEnabled = true;

    protected virtual void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }


    private void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Math.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier) amount *= level;
            // Counts the Player components alive in this scene, whereas the game counts the
            // players connected to the server.
            if (drop.m_onePerPlayer) amount = Player.s_players.Count;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                var go = Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0.5f, offset.y), Quaternion.identity);
                var item = go.GetComponent<ItemDrop>();
                if (item != null) ItemDrop.OnCreateNew(item, false);
            }
    }
}
