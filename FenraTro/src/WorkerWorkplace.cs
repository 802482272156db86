/*
 * Tracks a work order for each paid woodcutter: up to 10 wood harvested, up to 10 delivered, and
 * one paid day, and feeds these into the chapter's stored worker evidence. Qualified chooses which
 * worker ZDOs carry evidence, and For serves orders from that evidence or from the client's story
 * snapshot. Patches on log destruction, new drops, chest deposits and wages update a WorkJournal,
 * which is stored as JSON on the worker's ZDO. On the server, Reconcile applies that journal to
 * the evidence and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimNpc;

namespace FenraTro
{
    /// Gives paid barracks cutters durable delivery and wage journals. The vanilla
    /// cutter, native wallet, funding-root dimension, and persisted wage date
    /// remain authoritative; generated identities live on their native ZDOs.
    internal static class WorkerWorkplace
    {
        private const string JournalKey = "rb_work_journal";
        /// <summary>
        /// Keys written onto each tagged wood drop's ZDO: the order it belongs to, a unique receipt
        /// id, and its unit count capped at 10.
        /// </summary>
        private const string DropOrder = "rb_timber_order";
        private const string DropId = "rb_timber_receipt";
        private const string DropUnits = "rb_timber_units";
        /// <summary>
        /// Next unscaled time at which Tick may scan; one value shared by all workers.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Read by reflection on every access, so the current config value is always used.
        /// </summary>
        internal static int DailyWage => ((BepInEx.Configuration.ConfigEntry<int>)AccessTools.Field(typeof(ValheimNpc.Plugin), "WageCoins").GetValue(null)).Value;

        private static bool Employed(VikingNpc worker) =>
            worker && worker.NetView && worker.NetView.IsValid() && worker.IsHired() && !worker.IsTrader()
                   && worker.HasJob(VikingJob.Woodcutting) && worker.GetOwnerId() != 0L;

        /// <summary>
        /// Returns evidence only for a non-trader with nonzero uid and owner, stored evidence that
        /// is qualified and matches both, and a job list that includes Woodcutting.
        /// </summary>
        private static WorkerEvidence Qualified(ZDO zdo)
        {
            ChapterRuntime runtime = ChapterRuntime.Current;
            if (runtime?.Ready != true || zdo == null || zdo.GetBool("vnpc_trader", false)) return null;
            long uid = zdo.GetLong("vnpc_uid", 0L), owner = zdo.GetLong("vnpc_owner_id", 0L);
            if (uid == 0L || owner == 0L || !runtime.State.Workers.TryGetValue(ChapterRules.WorkerKey(uid, owner), out WorkerEvidence evidence) || !evidence.Qualified || evidence.Owner != owner || evidence.WorkerUid != uid) return null;
            // Jobs are parsed from the ZDO's job list and single-job fields through the NPC's own
            // parser, so the check works from ZDO data alone.
            List<VikingJob> jobs = (List<VikingJob>)AccessTools.Method(typeof(VikingNpc), "ParseJobs")
                .Invoke(null, new object[] { zdo.GetString("vnpc_jobs", ""), zdo.GetInt("vnpc_job", 0) });
            if (!jobs.Contains(VikingJob.Woodcutting)) return null;
            // The first qualifying sight creates the order. It gets a new id, and the current
            // native paid day becomes the start day. Apply later requires PayDay to be after that
            // start day.
            if (String.IsNullOrEmpty(evidence.OrderId))
            {
                evidence.OrderId = Guid.NewGuid().ToString("N");
                evidence.OrderStartDay = zdo.GetInt("vnpc_paid_day", 0);
                runtime.Save();
            }
            return evidence;
        }

        /// <summary>
        /// Harvested is deposited wood plus the remaining produced budget, capped at 10; e.g.
        /// DepositedWood 4 and ProducedBudget 3 give Harvested 7 and Delivered 4. The long sum
        /// keeps the addition from overflowing.
        /// </summary>
        private static WorkOrder Order(WorkerEvidence evidence) => evidence == null ? null : new WorkOrder
        {
            Id = evidence.OrderId, Worker = evidence.WorkerUid, Employer = evidence.Owner,
            Harvested = (int)Math.Min(10L, (long)evidence.DepositedWood + evidence.ProducedBudget),
            Delivered = Math.Min(10, evidence.DepositedWood), Paid = evidence.PaidDays
        };

        internal static WorkOrder[] Nearby(IEnumerable<ZDO> workers)
        {
            List<WorkOrder> result = new List<WorkOrder>();
            foreach (ZDO zdo in workers)
            {
                WorkerEvidence evidence = Qualified(zdo);
                // Orders with 10 delivered and a paid day are complete and skipped. Reconciliation
                // still runs for every other qualifying worker, even after the 32-order result
                // limit is reached.
                if (evidence == null || (evidence.DepositedWood >= 10 && evidence.PaidDays > 0))
                    continue;
                Reconcile(zdo, evidence, Read(zdo));
                if (result.Count < 32) result.Add(Order(evidence));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns null when versions or the test world fail or the worker isn't employed. On a
        /// client, the order is found in the snapshot for the same world, matched by the ZDO's uid
        /// and the current owner.
        /// </summary>
        internal static WorkOrder For(VikingNpc worker) => !Plugin.VersionsValid || !Plugin.TestWorld || !Employed(worker) ? null
            : ZNet.instance.IsServer() ? Order(Qualified(worker.NetView.GetZDO()))
            : StoryNetwork.View is StorySnapshot snapshot && snapshot.World == ZNet.instance.GetWorldUID()
              && snapshot.WorkOrders is WorkOrder[] clients
              ? Array.Find(clients, order => order.Worker == worker.NetView.GetZDO().GetLong("vnpc_uid", 0L)
                                             && order.Employer == worker.GetOwnerId()) : null;

        private static WorkJournal Read(ZDO zdo)
        {
            string raw = zdo.GetString(JournalKey, "");
            // Journals that are empty, longer than 1024 characters, malformed, or holding more
            // than 10 receipts read as null, which Resume treats as a fresh journal.
            if (raw.Length == 0 || raw.Length > 1024) return null;
            try
            {
                WorkJournal value = JsonConvert.DeserializeObject<WorkJournal>(raw);
                return value != null && value.Drops != null && value.Drops.Count <= 10 ? value : null;
            }
            catch (JsonException) { return null; }
        }

        internal static WorkJournal Open(VikingNpc worker, WorkOrder order) => WorkJournal.Resume(order, Read(worker.NetView.GetZDO()));

        internal static void Store(VikingNpc worker, WorkOrder order, WorkJournal journal)
        {
            // Only the ZDO owner writes, and only while the order's employer still owns the
            // worker; on the server the journal is folded into evidence right away.
            if (!worker.NetView.IsOwner() || worker.GetOwnerId() != order.Employer) return;
            worker.NetView.GetZDO().Set(JournalKey, JsonConvert.SerializeObject(journal));
            if (ZNet.instance.IsServer()) Reconcile(worker, journal);
        }

        internal static void Reconcile(VikingNpc worker, WorkJournal journal)
        {
            ZDO zdo = worker.NetView.GetZDO();
            Reconcile(zdo, Qualified(zdo), journal);
        }

        private static void Reconcile(ZDO zdo, WorkerEvidence evidence, WorkJournal journal)
        {
            // Null evidence skips everything, and the runtime is saved only when Apply reports a
            // change.
            if (evidence != null && WorkJournal.Apply(evidence, journal, zdo.GetInt("vnpc_paid_day", 0)))
                ChapterRuntime.Current.Save();
        }

        internal static void Tick()
        {
            // Throttles to one pass every 2 seconds; the time is set before the version check, so
            // disabled worlds also wait.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 2f;
            if (!Plugin.VersionsValid || !Plugin.TestWorld) return;
            foreach (VikingNpc worker in VikingNpc.All)
            {
                WorkOrder order = For(worker);
                if (order == null || (order.Delivered >= 10 && order.Paid > 0)) continue;
                if (ZNet.instance.IsServer())
                    Reconcile(worker, Read(worker.NetView.GetZDO()));
                // Only the worker's owner can Store, so other processes stop here; orders already
                // harvested to 10 also skip the scan.
                if (!worker.NetView.IsOwner() || order.Harvested >= 10) continue;
                WorkJournal journal = Open(worker, order);
                if (journal.Harvested >= 10) continue;
                bool captured = false;
                int itemMask = LayerMask.GetMask("item");
                // Looks for item-layer drops within 24 units tagged with this order. Harvest
                // ignores receipt ids it has already seen, so rescanning the same drop counts it
                // once.
                foreach (Collider hit in Physics.OverlapSphere(worker.transform.position, 24f, itemMask))
                {
                    ItemDrop item = hit.attachedRigidbody?.GetComponent<ItemDrop>();
                    ZDO drop = item ? item.GetComponent<ZNetView>()?.GetZDO() : null;
                    if (drop != null && drop.GetString(DropOrder, "") == order.Id)
                        captured |= journal.Harvest(drop.GetString(DropId, ""), drop.GetInt(DropUnits, 0));
                    if (journal.Harvested == 10) break;
                }
                if (captured) Store(worker, order, journal);
            }
        }

        /// <summary>
        /// Called from WoodProductionPatch's postfix with the wood that dropped during one log
        /// destruction.
        /// </summary>
        internal static void RecordDrops(VikingNpc worker, WorkOrder order, IEnumerable<ItemDrop> newDrops)
        {
            WorkJournal journal = worker.NetView.IsOwner() ? Open(worker, order) : null;
            bool changed = false;
            foreach (ItemDrop item in newDrops)
            {
                ZNetView net = item.GetComponent<ZNetView>();
                // Only valid, owned, nonempty drops are tagged, since only their owner writes
                // their ZDOs.
                if (!net || !net.IsValid() || !net.IsOwner() || item.m_itemData.m_stack <= 0) continue;
                string receipt = Guid.NewGuid().ToString("N");
                ZDO zdo = net.GetZDO();
                zdo.Set(DropOrder, order.Id);
                zdo.Set(DropId, receipt);
                // Drops are tagged even when this process lacks the worker's journal, so the
                // owner's Tick can capture them later; a 15-stack records 10 units.
                zdo.Set(DropUnits, Math.Min(10, item.m_itemData.m_stack));
                if (journal != null) changed |= journal.Harvest(receipt, item.m_itemData.m_stack);
                // Once the journal reaches 10, the remaining drops stay untagged.
                if (journal != null && journal.Harvested == 10) break;
            }
            if (changed) Store(worker, order, journal);
        }
    }

    [HarmonyPatch(typeof(TreeLog), "Destroy")]
    internal static class WoodProductionPatch
    {
        /// <summary>
        /// Worker, order and wood drops collected between Prefix and Postfix of a single
        /// TreeLog.Destroy call.
        /// </summary>
        internal sealed class Capture
        {
            internal VikingNpc Worker;
            internal WorkOrder Order;
            internal readonly List<ItemDrop> Drops = new List<ItemDrop>();
        }
        /// <summary>
        /// Per-thread slot read by NewDrop. Prefix saves the previous value in __state and
        /// Finalizer restores it, so nested Destroy calls keep their drops apart.
        /// </summary>
        [ThreadStatic] private static Capture current;
        private static void Prefix(TreeLog __instance, HitData hitData, out Capture __state)
        {
            __state = current;
            current = null;
            Character attacker = hitData?.GetAttacker();
            if (!attacker || !VikingNpc.TryGet(attacker, out VikingNpc worker)) return;
            WorkOrder order = WorkerWorkplace.For(worker);
            // Capture starts only when the log's view is owned and the order still needs harvest.
            if (order != null && order.Harvested < 10 && __instance.GetComponent<ZNetView>().IsOwner())
                current = new Capture { Worker = worker, Order = order };
        }
        internal static void NewDrop(ItemDrop item, bool cheated)
        {
            // Only drops that are not cheated and whose prefab name is Wood are kept.
            if (current != null && !cheated && item && Utils.GetPrefabName(item.gameObject) == "Wood") current.Drops.Add(item);
        }
        private static void Postfix()
        {
            if (current != null) WorkerWorkplace.RecordDrops(current.Worker, current.Order, current.Drops);
        }
        private static Exception Finalizer(Capture __state, Exception __exception)
        {
            current = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", new Type[] { typeof(ItemDrop), typeof(bool) })]
    internal static class NewTimberPatch
    {
        // Forwards each newly created drop to the capture open on this thread, if there is one.
        private static void Postfix(ItemDrop item, bool cheated) { WoodProductionPatch.NewDrop(item, cheated); }
    }

    [HarmonyPatch(typeof(VikingNpc), "PutItemIntoChestInner")]
    internal static class DepositEvidencePatch
    {
        /// <summary>
        /// Wood counts in the chest and in the worker's bag, taken just before the deposit.
        /// </summary>
        internal sealed class Before { internal WorkOrder Order; internal int Chest; internal int Bag; }
        private static void Prefix(VikingNpc __instance, Container chest, string name, out Before __state)
        {
            __state = null;
            if (!chest || name != "$item_wood" || !__instance.NetView.IsOwner()) return;
            WorkOrder order = WorkerWorkplace.For(__instance);
            if (order != null && order.Delivered < 10)
                __state = new Before { Order = order, Chest = chest.GetInventory().CountItems(name),
                    Bag = ChapterRuntime.Bag(__instance).CountItems(name) };
        }
        private static void Postfix(VikingNpc __instance, Container chest, string name, Before __state)
        {
            if (__state == null) return;
            WorkJournal journal = WorkerWorkplace.Open(__instance, __state.Order);
            // Credits the smaller of bag loss and chest gain, limited to harvest not yet
            // delivered; e.g. bag 8→3 and chest 0→4 credit 4.
            if (journal.Deposit(__state.Bag - ChapterRuntime.Bag(__instance).CountItems(name),
                chest.GetInventory().CountItems(name) - __state.Chest))
                WorkerWorkplace.Store(__instance, __state.Order, journal);
        }
    }

    /// Cap an employer-requested wage to funding they can actually cover, and
    /// retain only vanilla's destination-scoped debit attempt. A full day's
    /// wage is earned once, and only if that exact debit transaction commits.
    [HarmonyPatch(typeof(VikingNpc), "TakeWage")]
    internal static class PayrollEvidencePatch
    {
        internal sealed class Before
        {
            internal WorkOrder Order;
            internal List<Container> Treasury;
            internal int Coins;
            internal int Wage;
            internal int FirstDue;
        }

        private static int Coins(List<Container> chests) => chests.Where(c => c).Sum(c => c.GetInventory().CountItems("$item_coins"));

        /// <summary>
        /// Lowers the request to the coins actually available, in whole daily rates. Those coins
        /// are treasury chests near the work center, within 30 units when there is no base. A
        /// nearby companion's local employer adds their carried coins. E.g. rate 5, request 20 and
        /// funding 13 give 10. Rates of 1 or less and nonpositive requests pass through.
        /// </summary>
        private static int AffordableWage(VikingNpc worker, int requested, int dailyRate)
        {
            if (dailyRate <= 1 || requested <= 0)
                return requested;

            long funding = 0;
            if ((bool)ChapterRuntime.Call(worker, "HasDestination"))
            {
                Vector3 spot = (Vector3)AccessTools.Property(typeof(VikingNpc), "WorkCenter").GetValue(worker);
                float radius = (bool)ChapterRuntime.Call(worker, "HasBase")
                    ? (float)AccessTools.Property(typeof(VikingNpc), "MyRadius").GetValue(worker) : 30f;
                funding = ((List<Container>)ChapterRuntime.Call(null, "TreasuryChests", spot, radius)).Where(c => c && (c.GetComponent<ZNetView>()?.IsValid() ?? false)).Sum(c => (long)c.GetInventory().CountItems("$item_coins"));
            }

            Player employer = Player.m_localPlayer;
            if (funding < requested && worker.IsCompanion() && employer && employer.GetPlayerID() == worker.GetOwnerId()
                && Vector3.Distance(employer.transform.position, worker.transform.position) <= 30f)
                funding += employer.GetInventory().CountItems("$item_coins");

            int affordable = (int)Math.Min(funding, requested);
            return affordable - affordable % dailyRate;
        }

        private static void Prefix(VikingNpc __instance, ref int want, out Before __state)
        {
            __state = null;
            if (!__instance.NetView.IsOwner() || !Plugin.VersionsValid || !Plugin.TestWorld) return;
            int wage = WorkerWorkplace.DailyWage;
            if (__instance.IsHired() && !__instance.IsTrader()) want = AffordableWage(__instance, want, wage);
            WorkOrder order = WorkerWorkplace.For(__instance);
            if (order == null || order.Paid > 0 || want <= 0) return;
            List<Container> treasury = (List<Container>)ChapterRuntime.Call(__instance, "MyTreasury");
            int lastPaid = __instance.NetView.GetZDO().GetInt("vnpc_paid_day", 0), today = (int)ChapterRuntime.Call(null, "Today");
            int arrears = (int)ChapterRuntime.Call(__instance, "WageArrears");
            // A first payment is tracked only with a positive wage, an earlier paid day, today
            // past it, and arrears owed. FirstDue is one day after the later of lastPaid and today
            // minus arrears; e.g. lastPaid 3, today 7 and arrears 2 give 6.
            if (wage > 0 && lastPaid > 0 && today > lastPaid && arrears > 0)
                __state = new Before { Order = order, Treasury = treasury, Coins = Coins(treasury), Wage = wage,
                    FirstDue = Math.Max(lastPaid, today - arrears) + 1 };
        }
        private static void Postfix(VikingNpc __instance, int __result, Before __state)
        {
            // Counts as paid only when both the returned amount and the coins that left the
            // treasury reach one day's wage.
            if (__state == null || Math.Min(__result, __state.Coins - Coins(__state.Treasury)) < __state.Wage) return;
            // PayDay is written once; later payments leave it unchanged.
            WorkJournal journal = WorkerWorkplace.Open(__instance, __state.Order); if (journal.PayDay == 0)
            {
                journal.PayDay = __state.FirstDue; WorkerWorkplace.Store(__instance, __state.Order, journal);
            }
        }
    }

    /// A non-payday service day can advance the native debt coordinate while
    /// vanilla legitimately defers an unsatisfied employer. Record its existing
    /// payday only after the same native UpdateWages call grants/clears debt.
    [HarmonyPatch(typeof(VikingNpc), "UpdateWages")]
    internal static class PaidDatePatch
    {
        private static void Postfix(VikingNpc __instance)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            WorkOrder order = WorkerWorkplace.For(__instance);
            // Reapplies the journal after each wage update, so a stored PayDay becomes PaidDays
            // once the native paid day reaches it.
            if (order != null && order.Paid == 0) WorkerWorkplace.Reconcile(__instance, WorkerWorkplace.Open(__instance, order));
        }
    }

    public sealed class WorkOrder
    {
        public string Id;
        public long Worker, Employer;
        public int Harvested, Delivered, Paid;
    }

    public sealed class WorkJournal
    {
        public string Order;
        public HashSet<string> Drops = new HashSet<string>();
        public int Harvested, Delivered, PayDay;
        public static WorkJournal Resume(WorkOrder order, WorkJournal saved)
        {
            // A saved journal is kept only for the same order id. Counts are raised to at least
            // the order's, then clamped so Harvested stays at most 10 and Delivered at most
            // Harvested.
            WorkJournal journal = saved?.Order == order.Id ? saved : new WorkJournal { Order = order.Id };
            journal.Harvested = Math.Min(10, Math.Max(order.Harvested, journal.Harvested));
            journal.Delivered = Math.Min(journal.Harvested, Math.Max(order.Delivered, journal.Delivered));
            return journal;
        }
        public bool Harvest(string drop, int units)
        {
            // Each receipt id counts once, and units beyond the remaining room are dropped; e.g.
            // Harvested 7 plus a 5-stack gives 10.
            if (Harvested >= 10 || units <= 0 || String.IsNullOrEmpty(drop) || !Drops.Add(drop)) return false;
            Harvested += Math.Min(units, 10 - Harvested); return true;
        }
        public bool Deposit(int bagLoss, int chestGain)
        {
            int moved = Math.Min(Harvested - Delivered, Math.Min(bagLoss, chestGain));
            if (moved <= 0) return false; Delivered += moved; return true;
        }
        public static bool Apply(WorkerEvidence evidence, WorkJournal journal, int nativePaidDay)
        {
            if (!evidence.Qualified || String.IsNullOrEmpty(evidence.OrderId) || journal?.Order != evidence.OrderId
                || journal.Delivered < 0 || journal.Delivered > journal.Harvested || journal.Harvested > 10) return false;
            // New harvest is whatever exceeds produced budget plus deposited wood; new wood moves
            // from budget into deposits. E.g. budget 2, deposited 3, journal 8/5: budget becomes
            // 2+3−2=3 and deposited becomes 5.
            long already = (long)evidence.ProducedBudget + evidence.DepositedWood;
            int budget = (int)Math.Max(0L, journal.Harvested - already), wood = Math.Max(0, journal.Delivered - evidence.DepositedWood);
            // First pay needs no prior paid days, a PayDay after the order's start day, and a
            // native paid day that has reached PayDay.
            bool firstPay = evidence.PaidDays == 0 && journal.PayDay > evidence.OrderStartDay && nativePaidDay >= journal.PayDay;
            if (budget == 0 && wood == 0 && !firstPay) return false;
            evidence.ProducedBudget += budget; evidence.ProducedBudget -= wood; evidence.DepositedWood += wood;
            if (firstPay) evidence.PaidDays = 1; return true;
        }
    }
}
