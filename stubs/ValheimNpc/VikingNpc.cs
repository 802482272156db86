// Stand-in for the hireable-workers mod's Viking NPC (ValheimNpc): hiring, jobs, roles, wages, beds, work routes, chests and guard duty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimNpc
{
    public enum VikingJob { None = 0, Woodcutting = 1, Mining = 2, Guard = 3, Hunter = 4, Medic = 5 }
    public enum VikingMode { Home = 0, Follow = 1, Stay = 2, Settlement = 3, Inn = 4 }
    public enum VikingOrder { Follow, Stay, Settle, GuardPoint }
    public enum CombatRole { Fighter = 0, Archer = 1, Medic = 2 }

    public class VikingNpc : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "VNPC_Viking";
        public static readonly List<VikingNpc> All = new List<VikingNpc>();

        internal static readonly int OwnerIdKey = "vnpc_owner_id".GetStableHashCode();
        internal static readonly int OwnerNameKey = "vnpc_owner_name".GetStableHashCode();
        internal static readonly int TraderKey = "vnpc_trader".GetStableHashCode();
        internal static readonly int HermitKey = "vnpc_hermit".GetStableHashCode();
        internal static readonly int ResidentKey = "vnpc_resident".GetStableHashCode();
        internal static readonly int NameKey = "vnpc_name".GetStableHashCode();
        internal static readonly int UidKey = "vnpc_uid".GetStableHashCode();
        internal static readonly int JobsKey = "vnpc_jobs".GetStableHashCode();
        internal static readonly int JobKey = "vnpc_job".GetStableHashCode();
        internal static readonly int WorkerKey = "vnpc_worker".GetStableHashCode();
        internal static readonly int HiredAtKey = "vnpc_hired_at".GetStableHashCode();
        internal static readonly int FeeKey = "vnpc_fee".GetStableHashCode();
        internal static readonly int PromiseKey = "vnpc_promise_due".GetStableHashCode();
        internal static readonly int PaidDayKey = "vnpc_paid_day".GetStableHashCode();
        internal static readonly int HostileToKey = "vnpc_hostile_to".GetStableHashCode();
        internal static readonly int DownedKey = "vnpc_downed".GetStableHashCode();
        internal static readonly int PassiveKey = "vnpc_passive".GetStableHashCode();
        internal static readonly int LeaveNowKey = "vnpc_leave_now".GetStableHashCode();
        internal static readonly int ModeKey = "vnpc_mode".GetStableHashCode();
        internal static readonly int CombatRoleKey = "vnpc_combat_role".GetStableHashCode();
        internal static readonly int LevelKey = "vnpc_level".GetStableHashCode();
        internal static readonly int LoyaltyKey = "vnpc_loyalty".GetStableHashCode();
        internal static readonly int AppearanceKey = "vnpc_appearance".GetStableHashCode();
        internal static readonly int HasBaseKey = "vnpc_has_base".GetStableHashCode();
        internal static readonly int BaseKey = "vnpc_base".GetStableHashCode();
        internal static readonly int BaseUserKey = "vnpc_base_user".GetStableHashCode();
        internal static readonly int BaseIdKey = "vnpc_base_id".GetStableHashCode();
        internal static readonly int BaseNameKey = "vnpc_base_name".GetStableHashCode();
        internal static readonly int HomeKey = "vnpc_home".GetStableHashCode();
        internal static readonly int BedUserKey = "vnpc_bed_user".GetStableHashCode();
        internal static readonly int BedIdKey = "vnpc_bed_id".GetStableHashCode();
        internal static readonly int BedClaimUserKey = "vnpc_bed_claim_user".GetStableHashCode();
        internal static readonly int BedClaimIdKey = "vnpc_bed_claim_id".GetStableHashCode();
        internal static readonly int BedClaimNameKey = "vnpc_bed_claim_name".GetStableHashCode();
        internal static readonly int GuardAssignKey = "vnpc_guard_assign".GetStableHashCode();
        internal static readonly int GuardPostKey = "vnpc_guard_post".GetStableHashCode();

        private const float WalkSpeed = 2.5f;
        private const float DefaultRadius = 40f;
        private const float WageInterval = 10f;
        private const int DepositLoad = 20;
        private static readonly string[] Names = { "Asgeir", "Bjorn", "Dagny", "Eirik", "Freydis", "Gunnar", "Halla", "Ingrid", "Leif", "Ragna", "Sigrun", "Ulf" };
        private static readonly HashSet<string> TimberItems = new HashSet<string> { "Wood", "FineWood", "RoundLog", "ElderBark", "Blackwood", "YggdrasilWood", "Resin", "BeechSeeds", "BirchSeeds", "PineCone", "FirCone", "Acorn", "Feathers" };
        private static readonly HashSet<string> OreItems = new HashSet<string> { "Stone", "Flint", "CopperOre", "TinOre", "CopperScrap", "IronScrap", "SilverOre", "BlackMetalScrap", "Obsidian" };
        private static readonly Dictionary<string, string> Saplings = new Dictionary<string, string> { ["BeechSeeds"] = "Beech_Sapling", ["PineCone"] = "PineTree_Sapling", ["FirCone"] = "FirTree_Sapling", ["BirchSeeds"] = "Birch_Sapling", ["Acorn"] = "Oak_Sapling" };
        private static readonly Dictionary<Container, HashSet<VikingJob>> s_chestLabels = new Dictionary<Container, HashSet<VikingJob>>();
        private static readonly FieldInfo TargetField = FieldOf(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo LastHitField = FieldOf(typeof(global::Character), "m_lastHit");

        private static FieldInfo FieldOf(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }

        internal enum TaskKind { Hit, Loot, Deposit, Plant, Patrol }

        public sealed class WorkTask
        {
            public MonoBehaviour Target;
            public VikingJob Job;
            internal TaskKind Kind;
            internal Vector3 Point;
            internal string Item;
            internal float Reach = 1.5f;
            internal float Started = Time.time;
        }

        private ZNetView m_nview;
        private Humanoid m_character;
        private MonsterAI m_ai;
        private Container m_backpack;
        private WorkTask m_task;
        private VikingJob m_activeJob;
        private VikingJob m_searchJob;
        private Vector3? m_depositCenter;
        private ItemDrop m_lootTarget;
        private float m_lootSince;
        private object m_approachKey;
        private float m_approachStuck;
        private float m_approachBest = float.MaxValue;
        private Vector3 m_approachBestPos;
        private float m_nextSearch;
        private float m_hitAt;
        private float m_wageAt;
        private float m_fleeUntil;
        private float m_helpCallAt;
        private float m_leaveCheckAt;
        private float m_tavernUntil;
        private float m_portalAt;
        private float m_lastHealth = -1f;
        private int m_steerFrame = -10;
        private bool m_assault;
        private bool m_defending;
        private bool m_sleeping;
        private bool m_failed;
        private int m_patrolIndex;
        private Bed m_bed;

        public ZNetView NetView => m_nview;
        public Humanoid Character => m_character;
        private ZDO Zdo => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        private Inventory Bag => m_backpack ? m_backpack.GetInventory() : null;
        private long Uid => Zdo?.GetLong(UidKey, 0L) ?? 0L;
        internal int Arrears => WageArrears();

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Humanoid>();
            m_ai = GetComponent<MonsterAI>();
            m_backpack = GetComponentInChildren<Container>();
            if (Zdo == null) return;
            All.Add(this);
            if (m_nview.IsOwner()) InitAppearance();
            m_wageAt = Time.time + WageInterval;
        }

        private void OnDestroy() => All.Remove(this);

        private void Update()
        {
            if (m_failed || Zdo == null || !m_nview.IsOwner()) return;
            try
            {
                float dt = Time.deltaTime;
                UpdateWages();
                UpdatePromise();
                if (IsDowned()) { StopWork(); return; }
                WatchHealth();
                if (Time.time >= m_leaveCheckAt)
                {
                    m_leaveCheckAt = Time.time + 5f;
                    if (ShouldLeaveWorld()) { ZNetScene.instance.Destroy(gameObject); return; }
                }
                UpdateTavernSchedule();
                UpdateRaid();
                UpdateHostility();
                UpdateOrders();
            }
            catch (Exception e)
            {
                // One failing worker stops working instead of failing every frame.
                m_failed = true;
                Plugin.Log("Viking " + GetDisplayName() + " stopped: " + e);
            }
        }

        // ---- identity and state -------------------------------------------------------------

        public bool IsHired() => GetOwnerId() != 0L;
        public long GetOwnerId() => Zdo?.GetLong(OwnerIdKey, 0L) ?? 0L;
        public bool IsOwnedBy(Player player) => player && IsHired() && GetOwnerId() == player.GetPlayerID();
        public bool IsTrader() => Zdo?.GetBool(TraderKey, false) ?? false;
        public bool IsHostile() => (Zdo?.GetLong(HostileToKey, 0L) ?? 0L) != 0L;
        public bool IsDowned() => Zdo?.GetBool(DownedKey, false) ?? false;
        public bool IsPassive() => Zdo?.GetBool(PassiveKey, false) ?? false;
        public bool IsWorker() => IsHired() && (Zdo?.GetBool(WorkerKey, false) ?? false);
        public bool IsCompanion() => IsHired() && !IsWorker();
        public bool IsSleeping() => m_sleeping;
        public bool IsResting() => m_sleeping || (GetMode() == VikingMode.Inn && Time.time < m_tavernUntil);
        public bool IsFleeing() => Time.time < m_fleeUntil;
        public bool IsBusy() => m_task != null || IsFleeing();
        public bool IsWorking() => IsWorker() && !m_sleeping && !IsDowned() && GetMode() != VikingMode.Stay && GetJobs().Count > 0 && !IsBedTime();
        public bool WantsMovementControl() => m_task != null || IsFleeing() || IsCompanion() || GetMode() == VikingMode.Stay;
        public bool IsDefending() => m_defending;
        public bool IsAssaulting() => m_assault;
        public bool IsAboard() => false;
        public bool IsPortalPending() => m_portalAt > Time.time;
        public VikingMode GetMode() => (VikingMode)(Zdo?.GetInt(ModeKey, 0) ?? 0);
        public string GetDisplayName() => Zdo == null ? "Viking" : NameOf(Zdo);
        public List<VikingJob> GetJobs() => Zdo == null ? new List<VikingJob>() : JobsOf(Zdo);
        public VikingJob GetJob() { var jobs = GetJobs(); return jobs.Count > 0 ? jobs[0] : VikingJob.None; }
        public bool HasJob(VikingJob job) => GetJobs().Contains(job);

        public CombatRole GetCombatRole() =>
            HasJob(VikingJob.Medic) ? CombatRole.Medic : (CombatRole)(Zdo?.GetInt(CombatRoleKey, 0) ?? 0);

        public ZDOID GetSettlementId()
        {
            var z = Zdo;
            return z == null || !z.GetBool(HasBaseKey, false) ? ZDOID.None
                : new ZDOID(z.GetLong(BaseUserKey, 0L), (uint)z.GetLong(BaseIdKey, 0L));
        }

        private ZDOID GetBedId()
        {
            var z = Zdo;
            return z == null ? ZDOID.None : new ZDOID(z.GetLong(BedUserKey, 0L), (uint)z.GetLong(BedIdKey, 0L));
        }

        private Vector3 WorkCenter
        {
            get
            {
                var z = Zdo;
                if (z == null) return transform.position;
                if (z.GetBool(HasBaseKey, false)) return z.GetVec3(BaseKey, transform.position);
                var home = z.GetVec3(HomeKey, Vector3.zero);
                return home != Vector3.zero ? home : transform.position;
            }
        }

        private float MyRadius
        {
            get
            {
                var banner = Banner();
                return banner ? banner.m_radius : DefaultRadius;
            }
        }

        private static float GuardLeash => 12f;

        private SettlementBanner Banner()
        {
            var id = GetSettlementId();
            if (id.IsNone() || !ZNetScene.instance) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go ? go.GetComponent<SettlementBanner>() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasBase() => Zdo?.GetBool(HasBaseKey, false) ?? false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasDestination() => HasBase() || (Zdo?.GetVec3(HomeKey, Vector3.zero) ?? Vector3.zero) != Vector3.zero;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsHermit() => Zdo?.GetBool(HermitKey, false) ?? false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsNpcResident() => Zdo?.GetBool(ResidentKey, false) ?? false;

        private void EnsureUid()
        {
            var z = Zdo;
            if (z == null || z.GetLong(UidKey, 0L) != 0L) return;
            long uid;
            do uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue; while (uid == 0L);
            z.Set(UidKey, uid);
        }

        private void InitAppearance()
        {
            var z = Zdo;
            if (z == null) return;
            EnsureUid();
            var random = new System.Random((int)(z.GetLong(UidKey, 0L) ^ (z.GetLong(UidKey, 0L) >> 32)));
            if (z.GetInt(AppearanceKey, 0) == 0) z.Set(AppearanceKey, random.Next(1, int.MaxValue));
            if (string.IsNullOrEmpty(z.GetString(NameKey, ""))) z.Set(NameKey, Names[random.Next(Names.Length)]);
        }

        private void SetAnchor(Vector3 point)
        {
            var z = Zdo;
            if (z == null) return;
            z.Set(HomeKey, point);
            StopWork();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShouldLeaveWorld() => !IsHired() && !IsNpcResident() && (Zdo?.GetBool(LeaveNowKey, false) ?? false);

        internal static string NameOf(ZDO zdo)
        {
            string name = zdo.GetString(NameKey, "");
            return string.IsNullOrEmpty(name) ? "Viking" : name;
        }

        internal static List<VikingJob> JobsOf(ZDO zdo) => ParseJobs(zdo.GetString(JobsKey, ""), zdo.GetInt(JobKey, 0));

        internal static List<VikingJob> ParseJobList(string raw) => ParseJobs(raw, 0);

        // "1,3" or "Woodcutting,Guard"; an empty list falls back to the single legacy job number.
        private static List<VikingJob> ParseJobs(string raw, int legacy)
        {
            var jobs = new List<VikingJob>();
            foreach (var part in (raw ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (Enum.TryParse(part, true, out VikingJob job) && job != VikingJob.None &&
                    Enum.IsDefined(typeof(VikingJob), job) && !jobs.Contains(job))
                    jobs.Add(job);
            if (jobs.Count == 0 && string.IsNullOrEmpty(raw) && legacy != 0 && Enum.IsDefined(typeof(VikingJob), legacy))
                jobs.Add((VikingJob)legacy);
            return jobs;
        }

        private static string JobsText(IEnumerable<VikingJob> jobs) =>
            string.Join(",", (jobs ?? Enumerable.Empty<VikingJob>()).Where(j => j != VikingJob.None).Distinct().Select(j => ((int)j).ToString()));

        internal static string JobIcon(VikingJob job)
        {
            switch (job)
            {
                case VikingJob.Woodcutting: return "Wood";
                case VikingJob.Mining: return "Stone";
                case VikingJob.Guard: return "ShieldWood";
                case VikingJob.Hunter: return "Bow";
                case VikingJob.Medic: return "MeadHealthMinor";
                default: return null;
            }
        }

        internal static List<ZDO> SavedVikings()
        {
            var found = new List<ZDO>();
            if (ZDOMan.instance == null) return found;
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, found, ref index)) { }
            return found;
        }

        public static bool TryGet(global::Character character, out VikingNpc npc)
        {
            npc = character ? character.GetComponent<VikingNpc>() : null;
            return npc;
        }

        public static int CountHired(Player player)
        {
            if (!player) return 0;
            long id = player.GetPlayerID();
            return SavedVikings().Count(z => z.GetLong(OwnerIdKey, 0L) == id && !z.GetBool(TraderKey, false));
        }

        public static bool AreEnemies(global::Character a, global::Character b) => a && b && a != b && (HostileTo(a, b) || HostileTo(b, a) || BaseAI.IsEnemy(a, b));

        // A Viking hostile to a player is the enemy of that player and of the Vikings in their service.
        private static bool HostileTo(global::Character a, global::Character b)
        {
            long foe = TryGet(a, out var npc) ? npc.Zdo?.GetLong(HostileToKey, 0L) ?? 0L : 0L;
            return foe != 0L && (b is Player player ? player.GetPlayerID() == foe : TryGet(b, out var other) && other.GetOwnerId() == foe);
        }

        // ---- hiring, roles and jobs ------------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetHireCost() => Plugin.HireCost;

        // Good standing lowers the fee and bad standing raises it, two percent a point, at most a fifth.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetHireCostFor(Player player) =>
            Mathf.Max(0, Mathf.RoundToInt(GetHireCost() * (1f - Mathf.Clamp(Reputation.Get(player), -10, 10) * 0.02f)));

        public void Hire(Player player, bool promise)
        {
            if (!player || Zdo == null || IsHired()) return;
            if (!VikingModules.CanHire || IsHermit() || IsHostile() || IsTrader() || IsDowned() || IsNpcResident())
            { player.Message(MessageHud.MessageType.Center, GetDisplayName() + " is not looking for work."); return; }
            if (Reputation.Get(player) < 0)
            { player.Message(MessageHud.MessageType.Center, "No Viking will work for you until your name is cleared."); return; }
            if (CountHired(player) >= Plugin.MaxHired)
            { player.Message(MessageHud.MessageType.Center, "You already employ " + Plugin.MaxHired + " Vikings."); return; }
            int cost = GetHireCostFor(player);
            var inventory = player.GetInventory();
            if (!promise)
            {
                if (inventory.CountItems("$item_coins") < cost)
                { player.Message(MessageHud.MessageType.Center, "Hiring costs " + cost + " Coins."); return; }
                inventory.RemoveItem("$item_coins", cost);
            }
            m_nview.ClaimOwnership();
            long due = promise && ZNet.instance ? ZNet.instance.GetTime().AddHours(1).Ticks : 0L;
            RPC_Hire(ZDOMan.GetSessionID(), player.GetPlayerID(), player.GetPlayerName(), promise ? 0 : cost, due);
            if (!IsOwnedBy(player))
            {
                if (!promise) GiveCoins(inventory, cost);
                player.Message(MessageHud.MessageType.Center, GetDisplayName() + " did not take the job.");
                return;
            }
            player.Message(MessageHud.MessageType.Center, GetDisplayName() + " is now in your service" + (promise ? "; pay " + cost + " Coins within the hour." : "."));
        }

        private void RPC_Hire(long sender, long playerId, string playerName, int paid, long promiseDue)
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || playerId == 0L || IsHired() || IsHostile() || IsTrader() || IsHermit()) return;
            Employ(z, playerId, playerName, true);
            z.Set(FeeKey, paid);
            z.Set(PromiseKey, promiseDue);
        }

        private void Employ(ZDO z, long playerId, string playerName, bool worker)
        {
            EnsureUid();
            z.Set(OwnerIdKey, playerId);
            z.Set(OwnerNameKey, playerName ?? "");
            z.Set(HiredAtKey, Math.Max(1L, ZNet.instance ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks));
            z.Set(PaidDayKey, Math.Max(0, Today() - 1)); // paid through yesterday: the hiring day's wage falls due
            z.Set(WorkerKey, worker);
            z.Set(HermitKey, false);
            z.Set(LeaveNowKey, false);
            z.Set(ModeKey, (int)RestingMode(worker));
            m_wageAt = Time.time + WageInterval;
            StopWork();
        }

        private VikingMode RestingMode(bool worker) =>
            !worker ? VikingMode.Follow : HasBase() ? VikingMode.Settlement : VikingMode.Home;

        // A free Viking joins the player as a companion without a fee.
        private void JoinPlayer(Player player)
        {
            var z = Zdo;
            if (!player || z == null || IsHired() || IsHostile() || IsDowned()) return;
            m_nview.ClaimOwnership();
            Employ(z, player.GetPlayerID(), player.GetPlayerName(), false);
        }

        // The employer hands a hired Viking to another player.
        private void HandTo(Player player)
        {
            var z = Zdo;
            if (!player || z == null || !IsHired() || IsOwnedBy(player)) return;
            m_nview.ClaimOwnership();
            z.Set(OwnerIdKey, player.GetPlayerID());
            z.Set(OwnerNameKey, player.GetPlayerName());
        }

        // A trader accepts a player's invitation and joins them as a worker.
        private void RPC_TraderInvite(long sender, long playerId, string playerName)
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || playerId == 0L || !IsTrader() || IsHired()) return;
            z.Set(TraderKey, false);
            Employ(z, playerId, playerName, true);
        }

        public void SetJobs(Player player, List<VikingJob> jobs)
        {
            if (!IsOwnedBy(player)) return;
            m_nview.ClaimOwnership();
            RPC_SetJobs(ZDOMan.GetSessionID(), player.GetPlayerID(), JobsText(jobs));
        }

        private void RPC_SetJobs(long sender, long playerId, string raw)
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || !IsHired() || GetOwnerId() != playerId) return;
            var jobs = ParseJobs(raw, 0);
            z.Set(JobsKey, JobsText(jobs));
            z.Set(JobKey, jobs.Count > 0 ? (int)jobs[0] : 0);
            if (jobs.Count > 0)
            {
                z.Set(WorkerKey, true);
                if (GetMode() == VikingMode.Follow) z.Set(ModeKey, (int)RestingMode(true));
            }
            if (!jobs.Contains(m_activeJob)) StopWork();
        }

        public void SetRole(Player player, bool worker)
        {
            if (!IsOwnedBy(player)) return;
            m_nview.ClaimOwnership();
            RPC_SetRole(ZDOMan.GetSessionID(), player.GetPlayerID(), worker);
        }

        private void RPC_SetRole(long sender, long playerId, bool worker)
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || !IsHired() || GetOwnerId() != playerId) return;
            z.Set(WorkerKey, worker);
            z.Set(ModeKey, (int)RestingMode(worker));
            StopWork();
        }

        public void IssueOrder(Player player, VikingOrder order, Vector3 point, ZDOID target, bool quiet)
        {
            var z = Zdo;
            if (z == null || !IsOwnedBy(player)) return;
            m_nview.ClaimOwnership();
            switch (order)
            {
                case VikingOrder.Follow: z.Set(ZDOVars.s_patrol, false); z.Set(ModeKey, (int)VikingMode.Follow); break;
                case VikingOrder.Stay: z.Set(ZDOVars.s_patrol, false); z.Set(HomeKey, transform.position); z.Set(ModeKey, (int)VikingMode.Stay); break;
                case VikingOrder.Settle: z.Set(ZDOVars.s_patrol, false); z.Set(ModeKey, (int)RestingMode(IsWorker())); break;
                case VikingOrder.GuardPoint:
                    z.Set(ZDOVars.s_patrol, true);
                    z.Set(ZDOVars.s_patrolPoint, point);
                    z.Set(ModeKey, (int)VikingMode.Stay);
                    break;
            }
            StopWork();
            if (!quiet) player.Message(MessageHud.MessageType.Center, GetDisplayName() + ": " + order);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || Zdo == null) return false;
            if (IsDowned())
            {
                m_nview.ClaimOwnership();
                Zdo.Set(DownedKey, false);
                if (m_character) m_character.Heal(m_character.GetHealth() > 0f ? 0f : 10f, true);
                player.Message(MessageHud.MessageType.Center, GetDisplayName() + " is back on their feet.");
                return true;
            }
            if (!IsHired()) { Hire(player, alt); return true; }
            if (!IsOwnedBy(player)) return false;
            if (!alt && PayPromise(player)) return true;
            if (alt) SetRole(player, !IsWorker());
            player.Message(MessageHud.MessageType.Center, GetDisplayName() + ": " + Status());
            return true;
        }

        public string GetHoverText()
        {
            if (Zdo == null) return "";
            string text = GetDisplayName();
            if (IsDowned()) return text + "\n[<color=yellow><b>$KEY_Use</b></color>] Help up";
            if (!IsHired())
                return text + "\n[<color=yellow><b>$KEY_Use</b></color>] Hire (" + GetHireCostFor(Player.m_localPlayer) + " Coins)" +
                       "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Hire on promise";
            return text + "\n" + Status();
        }

        public string GetHoverName() => GetDisplayName();

        // The employer hands a tool or goods to the Viking's backpack; a melee weapon is held in its hand.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            bool held = m_character && item != null && item.IsWeapon() && !IsTool(item) && item.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile;
            var into = held ? m_character.GetInventory() : Bag;
            if (!(user is Player player) || item == null || into == null || !IsOwnedBy(player) || !into.CanAddItem(item, item.m_stack)) return false;
            var given = item.Clone();
            if (!user.GetInventory().RemoveItem(item)) return false;
            into.AddItem(given);
            if (held) m_character.EquipItem(given);
            player.Message(MessageHud.MessageType.Center, GetDisplayName() + " takes " + item.m_shared.m_name + ".");
            return true;
        }

        private string Status()
        {
            string role = IsWorker() ? "Worker" + (GetJobs().Count > 0 ? " (" + string.Join(", ", GetJobs()) + ")" : "") : "Companion";
            string state = IsSleeping() ? "sleeping" : IsWorking() ? "working" : IsFleeing() ? "fleeing" : m_ai && m_ai.GetTargetCreature() ? "fighting" : "idle";
            int arrears = WageArrears();
            return role + ", " + state + (arrears > 0 ? ", owed " + arrears * Plugin.Wage + " Coins" : "");
        }

        // ---- settlement, home and bed ----------------------------------------------------------

        // The worker menu's settlement and bed buttons: the employer picks a banner or a bed.
        public void SetBase(Player player, SettlementBanner banner)
        {
            var view = banner ? banner.GetComponent<ZNetView>() : null;
            if (!IsOwnedBy(player) || !view || !view.IsValid()) return;
            m_nview.ClaimOwnership();
            RPC_SetBase(ZDOMan.GetSessionID(), player.GetPlayerID(), view.GetZDO().m_uid, banner.transform.position, "Settlement");
        }

        public void SetBed(Player player, Bed bed)
        {
            var view = bed ? bed.GetComponent<ZNetView>() : null;
            if (!IsOwnedBy(player) || !view || !view.IsValid()) return;
            m_nview.ClaimOwnership();
            RPC_SetBed(ZDOMan.GetSessionID(), player.GetPlayerID(), view.GetZDO().m_uid, bed.GetSpawnPoint(), bed.m_spawnPoint ? bed.m_spawnPoint.rotation : bed.transform.rotation);
        }

        private void RPC_SetBase(long sender, long playerId, ZDOID banner, Vector3 point, string name)
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || !IsHired() || GetOwnerId() != playerId) return;
            z.Set(HasBaseKey, !banner.IsNone());
            z.Set(BaseKey, point);
            z.Set(BaseUserKey, banner.UserID);
            z.Set(BaseIdKey, (long)banner.ID);
            z.Set(BaseNameKey, name ?? "");
            if (z.GetVec3(HomeKey, Vector3.zero) == Vector3.zero) z.Set(HomeKey, point);
            if (IsWorker()) z.Set(ModeKey, (int)RestingMode(true));
            StopWork();
        }

        private void RPC_SetBed(long sender, long playerId, ZDOID bedId, Vector3 spawnPoint, Quaternion rotation)
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || !IsHired() || GetOwnerId() != playerId) return;
            var old = GetBedId();
            if (!old.IsNone() && old != bedId) Unclaim(ZDOMan.instance?.GetZDO(old));
            z.Set(BedUserKey, bedId.UserID);
            z.Set(BedIdKey, (long)bedId.ID);
            z.Set(HomeKey, spawnPoint);
            m_bed = null;
            Claim(ZDOMan.instance?.GetZDO(bedId));
        }

        private void RelinkBed(Bed bed)
        {
            var view = bed ? bed.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || view.GetZDO().m_uid != GetBedId()) return;
            m_bed = bed;
            Claim(view.GetZDO());
        }

        private void Claim(ZDO bed)
        {
            var z = Zdo;
            if (bed == null || z == null) return;
            bed.Set(BedClaimUserKey, z.m_uid.UserID);
            bed.Set(BedClaimIdKey, (long)(ulong)z.m_uid.ID);
            bed.Set(BedClaimNameKey, GetDisplayName());
        }

        private void Unclaim(ZDO bed)
        {
            var z = Zdo;
            if (bed == null || z == null || bed.GetLong(BedClaimIdKey, 0L) != (long)(ulong)z.m_uid.ID) return;
            bed.Set(BedClaimUserKey, 0L);
            bed.Set(BedClaimIdKey, 0L);
            bed.Set(BedClaimNameKey, "");
        }

        // ---- wages ----------------------------------------------------------------------------

        private static int Today() => EnvMan.instance ? EnvMan.instance.GetDay() : 0;

        private bool PaysWage() => IsHired() && !IsTrader() && Plugin.Wage > 0;

        private int WageArrears()
        {
            var z = Zdo;
            if (z == null || !PaysWage()) return 0;
            int today = Today();
            return Math.Max(0, today - z.GetInt(PaidDayKey, today));
        }

        private static List<Container> TreasuryChests(Vector3 center, float radius) =>
            UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c && !c.GetComponentInParent<VikingNpc>() && ChestTags.Mode(ChestTags.RuleZdo(c)) == ChestMode.Treasury &&
                            Vector3.Distance(c.transform.position, center) <= radius)
                .OrderBy(c => Vector3.Distance(c.transform.position, center)).ToList();

        private List<Container> MyTreasury() => HasBase() ? TreasuryChests(WorkCenter, MyRadius) : new List<Container>();

        private Player NearEmployer()
        {
            long owner = GetOwnerId();
            var employer = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetPlayerID() == owner);
            return employer && Vector3.Distance(employer.transform.position, transform.position) <= 30f ? employer : null;
        }

        // Takes up to want Coins from the settlement treasury, then from a companion's employer nearby.
        private int TakeWage(int want)
        {
            if (want <= 0) return 0;
            int taken = 0;
            foreach (var chest in MyTreasury())
            {
                if (taken >= want) break;
                var inventory = chest.GetInventory();
                int n = Math.Min(want - taken, inventory.CountItems("$item_coins"));
                if (n <= 0) continue;
                inventory.RemoveItem("$item_coins", n);
                taken += n;
            }
            var employer = taken < want && IsCompanion() ? NearEmployer() : null;
            if (employer)
            {
                var inventory = employer.GetInventory();
                int n = Math.Min(want - taken, inventory.CountItems("$item_coins"));
                if (n > 0) { inventory.RemoveItem("$item_coins", n); taken += n; }
            }
            return taken;
        }

        private void UpdateWages()
        {
            var z = Zdo;
            if (z == null || !m_nview.IsOwner() || Time.time < m_wageAt) return;
            m_wageAt = Time.time + WageInterval;
            int rate = Plugin.Wage, arrears = WageArrears();
            if (!PaysWage() || arrears <= 0 || rate <= 0) return;
            int paidDays = TakeWage(arrears * rate) / rate;
            if (paidDays > 0) z.Set(PaidDayKey, z.GetInt(PaidDayKey, Today()) + paidDays);
        }

        // The employer pays a promised fee when it has the coins.
        private bool PayPromise(Player player)
        {
            int cost = GetHireCostFor(player);
            var inventory = player.GetInventory();
            if (Zdo.GetLong(PromiseKey, 0L) == 0L || inventory.CountItems("$item_coins") < cost) return false;
            inventory.RemoveItem("$item_coins", cost);
            m_nview.ClaimOwnership();
            Zdo.Set(PromiseKey, 0L);
            Zdo.Set(FeeKey, cost);
            player.Message(MessageHud.MessageType.Center, GetDisplayName() + " is paid " + cost + " Coins.");
            return true;
        }

        // A promise left unpaid past its hour ends the hire: the Viking turns on its employer and keeps what it holds.
        private void UpdatePromise()
        {
            var z = Zdo;
            long due = z.GetLong(PromiseKey, 0L), employer = GetOwnerId();
            if (due == 0L || employer == 0L || !ZNet.instance || ZNet.instance.GetTime().Ticks < due) return;
            z.Set(PromiseKey, 0L);
            z.Set(OwnerIdKey, 0L);
            z.Set(OwnerNameKey, "");
            z.Set(HostileToKey, employer);
            StopWork();
            Plugin.Log(GetDisplayName() + " was never paid and turns on its employer.");
        }

        private static void GiveCoins(Inventory inventory, int amount)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop || amount <= 0) return;
            var coins = drop.m_itemData.Clone();
            coins.m_dropPrefab = prefab;
            coins.m_stack = amount;
            inventory.AddItem(coins);
        }

        // ---- chests ---------------------------------------------------------------------------

        private static void ForgetChestLabels() => s_chestLabels.Clear();

        // The jobs a chest is labelled for, or null when it is not a job chest.
        private static HashSet<VikingJob> ChestJobs(Container chest)
        {
            if (!chest) return null;
            if (s_chestLabels.TryGetValue(chest, out var cached)) return cached;
            var record = ChestTags.RuleZdo(chest);
            var jobs = ChestTags.Mode(record) == ChestMode.Jobs ? new HashSet<VikingJob>(ChestTags.Jobs(record)) : null;
            if (s_chestLabels.Count > 512) s_chestLabels.Clear();
            s_chestLabels[chest] = jobs;
            return jobs;
        }

        private static bool ChestSuits(Container chest, ItemDrop.ItemData item)
        {
            if (!chest || item == null) return false;
            switch (ChestTags.Mode(ChestTags.RuleZdo(chest)))
            {
                case ChestMode.Treasury: return item.m_shared.m_name == "$item_coins";
                case ChestMode.Ignore: return false;
                case ChestMode.Jobs:
                    var jobs = ChestJobs(chest);
                    return jobs != null && jobs.Contains(JobOf(PrefabOf(item)));
                default: return true;
            }
        }

        private static string PrefabOf(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : "";

        private static VikingJob JobOf(string prefab) =>
            TimberItems.Contains(prefab) ? VikingJob.Woodcutting : OreItems.Contains(prefab) ? VikingJob.Mining : VikingJob.None;

        public Container ChestForInner(ItemDrop.ItemData item, List<Container> chests) =>
            item == null || chests == null ? null
                : chests.FirstOrDefault(c => c && ChestSuits(c, item) && c.GetInventory().CanAddItem(item, 1));

        // Moves every stack called name from the backpack into the chest, as far as it has room.
        private void PutItemIntoChestInner(Container chest, string name)
        {
            var bag = Bag;
            if (!chest || bag == null) return;
            var target = chest.GetInventory();
            foreach (var item in bag.GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
            {
                int low = 0, high = item.m_stack;
                while (low < high)
                {
                    int mid = (low + high + 1) / 2;
                    if (target.CanAddItem(item, mid)) low = mid; else high = mid - 1;
                }
                if (low <= 0) break;
                var moved = item.Clone();
                moved.m_stack = low;
                if (!target.AddItem(moved)) break;
                bag.RemoveItem(name, low);
            }
        }

        // ---- work -----------------------------------------------------------------------------

        private void UpdateOrders()
        {
            float dt = Time.deltaTime;
            if (!IsHired()) { StopWork(); return; }
            // Asleep, a worker notices danger only when it is hurt (WatchHealth).
            var threat = m_sleeping ? null : FindWorkerThreat();
            if (threat && IsTimidWorker())
            {
                m_fleeUntil = Time.time + 5f;
                StopWork();
            }
            if (IsFleeing()) { Flee(threat, dt); return; }
            // In a fight the AI leads.
            if (m_ai && m_ai.GetTargetCreature()) return;
            if (IsBedTime())
            {
                StopWork();
                // It lies down once within the arrival radius of the anchor NeedsTravel gives.
                m_sleeping = !NeedsTravel(out var anchor, out float arrive) || Approach(anchor, anchor, arrive, dt, HomeKey, 1.5f);
                return;
            }
            m_sleeping = false;
            var mode = GetMode();
            if (mode == VikingMode.Follow) { FollowEmployer(dt); return; }
            if (mode == VikingMode.Stay)
            {
                var z = Zdo;
                var post = z.GetBool(ZDOVars.s_patrol, false) ? z.GetVec3(ZDOVars.s_patrolPoint, transform.position) : z.GetVec3(HomeKey, transform.position);
                Approach(post, post, 1f, dt, ModeKey, 1.5f);
                return;
            }
            if (!IsWorker()) return;
            if (IsOnGuardDuty())
            {
                var points = AssignedGuardPoints();
                if (points.Count > 0) { UpdateAssignedPatrol(points); return; }
            }
            if (m_task == null && Time.time >= m_nextSearch)
            {
                m_nextSearch = Time.time + 2f;
                m_task = (Load() >= DepositLoad ? FindDepositTask() : null) ?? NextJobTask() ?? (Load() > 0 ? FindDepositTask() : null);
                if (m_task == null && NeedsTravel(out _, out _)) m_task = new WorkTask { Kind = TaskKind.Patrol, Point = WorkCenter, Reach = 3f };
            }
            if (m_task != null) DriveWork();
        }

        private int Load() => Bag?.GetAllItems().Where(i => !IsTool(i)).Sum(i => i.m_stack) ?? 0;

        private static bool IsTool(ItemDrop.ItemData item) =>
            item?.m_shared != null && (item.m_shared.m_damages.m_chop > 0f || item.m_shared.m_damages.m_pickaxe > 0f);

        private void FollowEmployer(float dt)
        {
            var employer = Player.GetPlayer(GetOwnerId());
            if (employer && Utils.DistanceXZ(employer.transform.position, transform.position) > 3f)
                Approach(employer.transform.position, employer.transform.position, 3f, Time.deltaTime, employer, 2f);
        }

        private WorkTask NextJobTask()
        {
            var jobs = GetJobs();
            if (jobs.Count == 0) { m_activeJob = VikingJob.None; return null; }
            int start = Math.Max(0, jobs.IndexOf(m_activeJob) + 1);
            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[(start + i) % jobs.Count];
                var task = FindTaskFor(job);
                if (task == null) continue;
                m_activeJob = job;
                return task;
            }
            m_activeJob = VikingJob.None;
            return null;
        }

        public WorkTask FindTaskFor(VikingJob job)
        {
            m_searchJob = job;
            switch (job)
            {
                case VikingJob.Woodcutting:
                    return FindLootTask(job) ?? FindHitTask(true, WorkCenter, MyRadius) ?? FindFreePlantTask() ?? FindFarHitTask();
                case VikingJob.Mining:
                    return FindLootTask(job) ?? FindHitTask(false, WorkCenter, MyRadius) ?? FindFarHitTask();
                default:
                    return null;
            }
        }

        public WorkTask FindHitTask(bool woodcutter, Vector3 center, float radius)
        {
            if (ToolDamage(woodcutter) <= 0f) return null;
            IEnumerable<MonoBehaviour> candidates = woodcutter
                ? UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).Cast<MonoBehaviour>()
                    .Concat(UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
                : UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Cast<MonoBehaviour>()
                    .Concat(UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
            MonoBehaviour best = null;
            float bestDistance = float.MaxValue;
            foreach (var target in candidates)
            {
                if (!target || Utils.DistanceXZ(target.transform.position, center) > radius) continue;
                float distance = Utils.DistanceXZ(target.transform.position, transform.position);
                if (distance >= bestDistance || OutputAtResourceLimit(target)) continue;
                best = target;
                bestDistance = distance;
            }
            return best ? new WorkTask { Target = best, Job = woodcutter ? VikingJob.Woodcutting : VikingJob.Mining, Kind = TaskKind.Hit, Reach = 1.8f } : null;
        }

        public WorkTask FindFarHitTask() =>
            m_searchJob == VikingJob.Woodcutting || m_searchJob == VikingJob.Mining
                ? FindHitTask(m_searchJob == VikingJob.Woodcutting, WorkCenter, MyRadius * 2f) : null;

        // Too much of the worker's output already lies around the target: leave it for now.
        public bool OutputAtResourceLimit(MonoBehaviour target)
        {
            if (!target) return true;
            int lying = 0;
            foreach (var hit in Physics.OverlapSphere(target.transform.position, 8f, LayerMask.GetMask("item")))
            {
                var drop = hit ? hit.GetComponentInParent<ItemDrop>() : null;
                if (drop && JobOf(Utils.GetPrefabName(drop.gameObject)) != VikingJob.None) lying += Math.Max(1, drop.m_itemData?.m_stack ?? 1);
            }
            return lying >= 50;
        }

        private WorkTask FindLootTask(VikingJob job)
        {
            var bag = Bag;
            if (bag == null) return null;
            var center = WorkCenter;
            float radius = MyRadius;
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (!drop || Utils.DistanceXZ(drop.transform.position, center) > radius ||
                    JobOf(Utils.GetPrefabName(drop.gameObject)) != job || !IsLootable(drop)) continue;
                float distance = Utils.DistanceXZ(drop.transform.position, transform.position);
                if (distance >= bestDistance) continue;
                best = drop;
                bestDistance = distance;
            }
            if (!best) return null;
            if (m_lootTarget != best) { m_lootTarget = best; m_lootSince = Time.time; }
            return new WorkTask { Target = best, Job = job, Kind = TaskKind.Loot, Reach = 1.2f };
        }

        public bool IsLootable(ItemDrop drop)
        {
            var bag = Bag;
            if (!drop || bag == null || drop.m_itemData == null) return false;
            var view = drop.GetComponent<ZNetView>();
            return (!view || view.IsValid()) && JobOf(Utils.GetPrefabName(drop.gameObject)) != VikingJob.None &&
                   bag.CanAddItem(drop.m_itemData, 1);
        }

        public WorkTask FindFreePlantTask()
        {
            var bag = Bag;
            if (bag == null || m_searchJob != VikingJob.Woodcutting) return null;
            var seed = bag.GetAllItems().FirstOrDefault(i => Saplings.ContainsKey(PrefabOf(i)));
            if (seed == null || !ZNetScene.instance || !ZNetScene.instance.GetPrefab(Saplings[PrefabOf(seed)])) return null;
            var center = WorkCenter;
            float radius = Mathf.Min(MyRadius, 20f);
            for (int ring = 1; ring * 4f <= radius; ring++)
                for (int step = 0; step < 8; step++)
                {
                    float angle = step * Mathf.PI / 4f + ring;
                    var point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * 4f;
                    if (ZoneSystem.instance) point.y = ZoneSystem.instance.GetGroundHeight(point);
                    if (SpotClearForSapling(point))
                        return new WorkTask { Kind = TaskKind.Plant, Job = VikingJob.Woodcutting, Point = point, Item = PrefabOf(seed), Reach = 1.2f };
                }
            return null;
        }

        // A sapling needs two metres free of trees, pieces and other saplings.
        public bool SpotClearForSapling(Vector3 point)
        {
            foreach (var hit in Physics.OverlapSphere(point, 2f))
                if (hit && (hit.GetComponentInParent<TreeBase>() || hit.GetComponentInParent<Piece>() || hit.GetComponentInParent<Plant>()))
                    return false;
            return true;
        }

        private WorkTask FindDepositTask()
        {
            var bag = Bag;
            if (bag == null) return null;
            var items = bag.GetAllItems().Where(i => !IsTool(i)).ToList();
            if (items.Count == 0) return null;
            var center = m_depositCenter ?? WorkCenter;
            float radius = MyRadius;
            var chests = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c && c != m_backpack && !c.GetComponentInParent<VikingNpc>() && Utils.DistanceXZ(c.transform.position, center) <= radius)
                .OrderBy(c => Utils.DistanceXZ(c.transform.position, transform.position)).ToList();
            foreach (var item in items)
            {
                var chest = ChestForInner(item, chests);
                if (chest) return new WorkTask { Kind = TaskKind.Deposit, Target = chest, Job = m_activeJob, Reach = 1.8f };
            }
            return null;
        }

        public void DriveWork()
        {
            var task = m_task;
            if (task == null) return;
            float dt = Time.deltaTime;
            bool needsTarget = task.Kind != TaskKind.Plant && task.Kind != TaskKind.Patrol;
            if ((needsTarget && !task.Target) || Time.time - task.Started > 120f) { StopWork(); return; }
            var point = needsTarget ? task.Target.transform.position : task.Point;
            object key = task.Kind == TaskKind.Loot ? (object)m_lootTarget : task;
            if (!Approach(point, point, task.Reach, dt, key, 1.5f))
            {
                if (IsStuck()) StopWork();
                return;
            }
            switch (task.Kind)
            {
                case TaskKind.Hit: HitTarget(task); break;
                case TaskKind.Loot: PickUp(task.Target as ItemDrop); StopWork(); break;
                case TaskKind.Deposit: Deposit(task.Target as Container); StopWork(); break;
                case TaskKind.Plant: PlantSapling(task); StopWork(); break;
                default: StopWork(); break;
            }
        }

        private float ToolDamage(bool woodcutter)
        {
            float best = 0f;
            var items = (m_character ? m_character.GetInventory()?.GetAllItems() : null) ?? new List<ItemDrop.ItemData>();
            if (Bag != null) items = items.Concat(Bag.GetAllItems()).ToList();
            foreach (var item in items)
            {
                if (item?.m_shared == null || (item.m_shared.m_useDurability && item.m_durability <= 0f)) continue;
                best = Mathf.Max(best, woodcutter ? item.m_shared.m_damages.m_chop : item.m_shared.m_damages.m_pickaxe);
            }
            return best;
        }

        private void HitTarget(WorkTask task)
        {
            if (Time.time < m_hitAt) return;
            m_hitAt = Time.time + 1.5f;
            var destructible = task.Target.GetComponent<IDestructible>();
            float damage = ToolDamage(task.Job == VikingJob.Woodcutting);
            if (destructible == null || damage <= 0f) { StopWork(); return; }
            var hit = new HitData();
            hit.SetAttacker(m_character);
            if (task.Job == VikingJob.Woodcutting) hit.m_damage.m_chop = damage; else hit.m_damage.m_pickaxe = damage;
            destructible.Damage(hit);
        }

        private void PickUp(ItemDrop drop)
        {
            var bag = Bag;
            if (!drop || bag == null || !IsLootable(drop)) return;
            var item = drop.m_itemData.Clone();
            if (!item.m_dropPrefab && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(drop.gameObject));
            if (!bag.AddItem(item)) return;
            m_lootTarget = null;
            if (ZNetScene.instance) ZNetScene.instance.Destroy(drop.gameObject);
        }

        private void Deposit(Container chest)
        {
            var bag = Bag;
            if (!chest || bag == null) return;
            foreach (var name in bag.GetAllItems().Where(i => !IsTool(i) && ChestSuits(chest, i)).Select(i => i.m_shared.m_name).Distinct().ToList())
                PutItemIntoChestInner(chest, name);
        }

        private void PlantSapling(WorkTask task)
        {
            var bag = Bag;
            if (bag == null || !Saplings.TryGetValue(task.Item ?? "", out var sapling) || !SpotClearForSapling(task.Point)) return;
            var seed = bag.GetAllItems().FirstOrDefault(i => PrefabOf(i) == task.Item);
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(sapling) : null;
            if (seed == null || !prefab) return;
            bag.RemoveItem(seed.m_shared.m_name, 1);
            UnityEngine.Object.Instantiate(prefab, task.Point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        private void StopWork()
        {
            m_task = null;
            m_activeJob = VikingJob.None;
            m_approachKey = null;
        }

        // ---- movement -------------------------------------------------------------------------

        // Walks toward surface; true once within reach of it and within height of target.
        private bool Approach(Vector3 target, Vector3 surface, float reach, float dt, object key, float height)
        {
            var position = transform.position;
            float remaining = Utils.DistanceXZ(position, surface);
            if (!Equals(key, m_approachKey))
            {
                m_approachKey = key;
                m_approachBest = remaining;
                m_approachBestPos = position;
                m_approachStuck = 0f;
            }
            if (Arrived(position, target, surface, reach, height)) { if (m_ai) m_ai.StopMoving(); return true; }
            m_steerFrame = Time.frameCount;
            if (m_ai && m_character) m_ai.MoveTo(dt, surface, reach * 0.5f, false);
            else Step(surface, dt);
            if (remaining < m_approachBest - 0.25f) { m_approachBest = remaining; m_approachBestPos = position; m_approachStuck = 0f; }
            else m_approachStuck += dt;
            return false;
        }

        private static bool Arrived(Vector3 position, Vector3 target, Vector3 surface, float reach, float height) =>
            Utils.DistanceXZ(position, surface) <= reach && Mathf.Abs(position.y - target.y) <= height + reach;

        // Without a body and AI the Viking glides.
        private void Step(Vector3 goal, float dt)
        {
            var position = transform.position;
            var flat = goal - position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized);
            transform.position = Vector3.MoveTowards(position, goal, WalkSpeed * Mathf.Max(0f, dt));
        }

        private void Flee(global::Character threat, float dt)
        {
            if (!threat) return;
            var away = transform.position + (transform.position - threat.transform.position).normalized * 8f;
            m_steerFrame = Time.frameCount;
            if (m_ai && m_character) m_ai.MoveTo(dt, away, 0.5f, true);
            else Step(away, dt);
        }

        // True while the Viking walks itself; its AI then leaves movement alone.
        internal bool Steering => m_steerFrame >= Time.frameCount - 1;

        // A Viking at work, asleep or holding a post does not wander.
        internal bool HoldsStill => m_sleeping || m_task != null || (IsHired() && GetMode() == VikingMode.Stay);

        internal Vector3? IdleCenter
        {
            get
            {
                var z = Zdo;
                if (z == null) return null;
                if (IsCompanion() && GetMode() == VikingMode.Follow)
                {
                    var employer = Player.GetPlayer(GetOwnerId());
                    if (employer) return employer.transform.position;
                }
                if (IsWorker() && HasDestination()) return WorkCenter;
                var home = z.GetVec3(HomeKey, Vector3.zero);
                return home != Vector3.zero ? home : (Vector3?)null;
            }
        }

        private bool ApproachReachUp(WorkTask task, Vector3 point, float dt) => Approach(point, point, 1.2f, dt, task, 2.5f);

        private bool IsStuck() => m_approachStuck > 5f && Vector3.Distance(transform.position, m_approachBestPos) < 1f;

        public bool NeedsTravel(out Vector3 anchor, out float arrive)
        {
            anchor = transform.position;
            arrive = 1f;
            var z = Zdo;
            if (z == null) return false;
            if (IsBedTime())
            {
                var home = z.GetVec3(HomeKey, Vector3.zero);
                if (home == Vector3.zero) return false;
                anchor = home;
                arrive = 1f;
            }
            else if (IsWorker() && HasDestination())
            {
                anchor = WorkCenter;
                arrive = MyRadius;
            }
            else return false;
            return Utils.DistanceXZ(transform.position, anchor) > arrive;
        }

        // ---- rest -----------------------------------------------------------------------------

        // Workers go to bed between ten at night and six in the morning.
        private bool IsBedTime()
        {
            if (!IsWorker() || !EnvMan.instance) return false;
            float fraction = EnvMan.instance.GetDayFraction();
            return fraction < 0.25f || fraction > 0.9f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SleepThroughDanger() => false;

        private void UpdateTavernSchedule()
        {
            if (GetMode() != VikingMode.Inn) { m_tavernUntil = 0f; return; }
            if (m_tavernUntil <= 0f) { m_tavernUntil = Time.time + 120f; return; }
            if (Time.time < m_tavernUntil) return;
            m_tavernUntil = 0f;
            Zdo?.Set(ModeKey, (int)RestingMode(IsWorker()));
        }

        private void WatchHealth()
        {
            if (!m_character) return;
            float health = m_character.GetHealth();
            if (m_sleeping && m_lastHealth > 0f && health < m_lastHealth)
                OnDamagedWhileSleeping(m_lastHealth - health, (LastHitField?.GetValue(m_character) as HitData)?.GetAttacker());
            m_lastHealth = health;
        }

        private void OnDamagedWhileSleeping(float damage, global::Character attacker)
        {
            if (damage <= 0f || SleepThroughDanger()) return;
            m_sleeping = false;
            if (IsTimidWorker()) m_fleeUntil = Time.time + 5f;
            else if (attacker) AimAiAt(attacker);
        }

        // ---- danger and guard duty ------------------------------------------------------------

        private bool IsTimidWorker() => IsWorker() && !HasJob(VikingJob.Guard) && !HasJob(VikingJob.Hunter);

        // The creatures that scare a worker; a hostile Viking is not one of them.
        private global::Character FindWorkerThreat()
        {
            if (!m_character) return null;
            global::Character nearest = null;
            float best = 8f;
            foreach (var other in global::Character.GetAllCharacters())
            {
                if (!other || other == m_character || other.IsDead() || other.IsPlayer() || other.IsTamed() || !BaseAI.IsEnemy(m_character, other)) continue;
                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance >= best) continue;
                nearest = other;
                best = distance;
            }
            return nearest;
        }

        // An unhired Viking hostile to a player goes after the nearest of that player's people it senses.
        private void UpdateHostility()
        {
            if (IsHired() || !IsHostile() || !m_ai || !m_character || m_ai.GetTargetCreature()) return;
            global::Character nearest = null;
            float best = float.MaxValue;
            foreach (var other in global::Character.GetAllCharacters())
            {
                if (!other || other.IsDead() || !HostileTo(m_character, other) || !m_ai.CanSenseTarget(other)) continue;
                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance >= best) continue;
                nearest = other;
                best = distance;
            }
            if (nearest) AimAiAt(nearest);
        }

        private bool IsOnGuardDuty() => IsWorker() && HasJob(VikingJob.Guard) && !IsDowned() && !m_sleeping;

        internal bool PostedAt(Vector3 point) =>
            Zdo != null && Zdo.GetInt(GuardAssignKey, 0) < 0 && Utils.DistanceXZ(Zdo.GetVec3(GuardPostKey, Vector3.zero), point) < 0.5f;

        internal void PostAt(Vector3 point)
        {
            m_nview.ClaimOwnership();
            Zdo.Set(GuardAssignKey, -1);
            Zdo.Set(GuardPostKey, point);
            StopWork();
        }

        internal void Unpost()
        {
            m_nview.ClaimOwnership();
            Zdo.Set(GuardAssignKey, 0);
            StopWork();
        }

        // A posted guard holds its one post; a free guard walks every post around its settlement.
        private List<Vector3> AssignedGuardPoints()
        {
            var z = Zdo;
            var points = new List<Vector3>();
            if (z == null) return points;
            if (z.GetInt(GuardAssignKey, 0) < 0) { points.Add(z.GetVec3(GuardPostKey, transform.position)); return points; }
            if (!HasBase()) return points;
            var center = WorkCenter;
            float radius = MyRadius;
            points.AddRange(GuardMarker.Instances.Where(m => m && Utils.DistanceXZ(m.transform.position, center) <= radius)
                .OrderBy(m => Mathf.Atan2(m.transform.position.z - center.z, m.transform.position.x - center.x)).Select(m => m.Stand));
            return points;
        }

        private bool GuardLeashed() => IsOnGuardDuty() && AssignedGuardPoints().Count > 0;

        private float DistanceToGuardLine(Vector3 point)
        {
            var points = AssignedGuardPoints();
            if (points.Count == 0) return Utils.DistanceXZ(point, WorkCenter);
            if (points.Count == 1) return Utils.DistanceXZ(point, points[0]);
            float best = float.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 a = points[i], b = points[(i + 1) % points.Count];
                var ab = new Vector2(b.x - a.x, b.z - a.z);
                var ap = new Vector2(point.x - a.x, point.z - a.z);
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (ap - ab * t).magnitude);
            }
            return best;
        }

        private static string GuardAtPost(Vector3 post)
        {
            foreach (var npc in All)
                if (npc && npc.Zdo != null && npc.IsOnGuardDuty() && npc.AssignedGuardPoints().Any(p => Utils.DistanceXZ(p, post) <= 2f))
                    return npc.GetDisplayName();
            return null;
        }

        internal static string GuardNameAt(Vector3 post) => GuardAtPost(post);

        private void UpdateAssignedPatrol(List<Vector3> points)
        {
            if (points == null || points.Count == 0) return;
            var point = points[m_patrolIndex % points.Count];
            if (m_task == null || m_task.Kind != TaskKind.Patrol || (m_task.Point - point).sqrMagnitude > 0.01f)
                m_task = new WorkTask { Kind = TaskKind.Patrol, Job = VikingJob.Guard, Point = point, Reach = 0.75f };
            float dt = Time.deltaTime;
            bool arrived = point.y - transform.position.y > 0.65f ? ApproachReachUp(m_task, point, dt) : Approach(point, point, 0.75f, dt, m_task, 1f);
            if (arrived && points.Count > 1) { m_patrolIndex = (m_patrolIndex + 1) % points.Count; m_task = null; }
        }

        private void UpdateRaid()
        {
            var events = RandEventSystem.instance;
            var raid = events ? events.GetCurrentRandomEvent() : null;
            bool near = raid != null && HasBase() && Utils.DistanceXZ(raid.m_pos, WorkCenter) <= raid.m_eventRange + MyRadius;
            m_defending = near && IsOnGuardDuty();
            if (!m_defending) { m_assault = false; return; }
            var target = NearestRaider(raid);
            if (target) AimAiAt(target);
        }

        private global::Character NearestRaider(RandomEvent raid)
        {
            if (raid == null || !m_character) return null;
            global::Character nearest = null;
            float best = 80f;
            foreach (var other in global::Character.GetAllCharacters())
            {
                if (!other || other.IsDead() || other.IsPlayer() || other.IsTamed() || !AreEnemies(m_character, other) ||
                    Utils.DistanceXZ(other.transform.position, raid.m_pos) > raid.m_eventRange) continue;
                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance >= best) continue;
                nearest = other;
                best = distance;
            }
            return nearest;
        }

        private void AimAiAt(global::Character target)
        {
            // SetTarget also marks where the target was last seen, so a target beyond the senses is still chased.
            if (m_ai) m_ai.SetTarget(target);
        }

        private void DropTarget()
        {
            if (m_ai && TargetField != null) TargetField.SetValue(m_ai, null);
            m_assault = false;
        }

        // Sends the employer's guards within forty metres after an attacker.
        private void CallGuards(global::Character attacker)
        {
            if (!attacker) return;
            Plugin.Log(GetDisplayName() + " calls the guards against " + attacker.GetHoverName() + ".");
            long owner = GetOwnerId();
            foreach (var guard in All)
                if (guard && guard != this && guard.GetOwnerId() == owner && guard.IsOnGuardDuty() && !guard.IsPassive() &&
                    Vector3.Distance(guard.transform.position, transform.position) <= 40f)
                    guard.AimAiAt(attacker);
        }
    }

    // The Viking's creature AI: it senses, fights and idles like any creature and leaves walking to the Viking at work.
    public class VikingAI : MonsterAI
    {
        private VikingNpc m_npc;

        private VikingNpc Npc => m_npc ? m_npc : m_npc = GetComponent<VikingNpc>();

        public override bool UpdateAI(float dt) => Npc && (Npc.Steering || Npc.IsSleeping()) || base.UpdateAI(dt);

        protected override void IdleMovement(float dt)
        {
            var npc = Npc;
            if (npc && npc.HoldsStill) { StopMoving(); return; }
            if (npc && npc.IdleCenter is Vector3 center) m_spawnPoint = center;
            base.IdleMovement(dt);
        }
    }

    // A player at zero health lies downed until revived or until they die.
    internal static class PlayerDowned
    {
        private static Player s_downedPlayer;

        public static bool LocalDowned
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => s_downedPlayer && s_downedPlayer == Player.m_localPlayer && !s_downedPlayer.IsDead();
        }

        public static bool IsDowned(Player player) => player && s_downedPlayer == player;

        public static void Down(Player player)
        {
            if (player && !player.IsDead()) s_downedPlayer = player;
        }

        public static void Revive(Player player)
        {
            if (!player || s_downedPlayer != player) return;
            s_downedPlayer = null;
            if (player.GetHealth() <= 0f) player.SetHealth(1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Die(Player player)
        {
            if (s_downedPlayer == player) s_downedPlayer = null;
            if (player && !player.IsDead()) player.SetHealth(0f);
        }
    }
}
