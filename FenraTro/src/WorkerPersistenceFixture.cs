/*
 * Plants one marked, hired worker with known evidence, checks that evidence after a reload, and
 * removes it again. Every entry point first calls Lab, which throws unless the chapter runtime is
 * hosting, the story service is ready and one specific world is loaded. Start spawns the worker
 * and saves both the world and the runtime. Status, run after the reload, throws if any stored
 * number has drifted. Cleanup destroys the worker and drops its evidence entry.
 */
using HarmonyLib;
using System;
using System.Linq;
using ValheimNpc;
using UnityEngine;

namespace FenraTro
{
    internal static class WorkerPersistenceFixture
    {
        private static ChapterRuntime Lab()
        {
            if (!ChapterRuntime.Host || !StoryService.Ready || ZNet.instance.GetWorldName() != "RPGTestB04Construction")
                throw new InvalidOperationException("Worker persistence fixture requires the isolated construction copy.");
            return ChapterRuntime.Current;
        }
        /// <summary>
        /// Single throws when there are zero marked workers or more than one, so Status and Cleanup
        /// need exactly one fixture in the world.
        /// </summary>
        private static VikingNpc Worker() => VikingNpc.All.Single(n => n != null && n.NetView.IsValid() && n.NetView.GetZDO().GetBool("rb_evidence_fixture", false));
        internal static object Start()
        {
            ChapterRuntime runtime = Lab();
            // Refuses to create a second marked worker, which would make Worker's Single lookup
            // throw.
            if (VikingNpc.All.Any(n => n != null && n.NetView.IsValid() && n.NetView.GetZDO().GetBool("rb_evidence_fixture", false)))
                throw new InvalidOperationException("Preserve the existing persistence fixture.");
            VikingNpc worker = Diagnostics.Spawn(runtime.Camp + new Vector3(0f, 0f, -10f));
            ChapterRuntime.Call(worker, "InitAppearance");
            worker.NetView.GetZDO().Set((int)AccessTools.Field(typeof(VikingNpc), "TraderKey").GetValue(null), false);
            worker.NetView.GetZDO().Set("rb_evidence_fixture", true);
            ChapterRuntime.Call(worker, "RPC_Hire", ZDOMan.GetSessionID(), Player.m_localPlayer.GetPlayerID(),
                Player.m_localPlayer.GetPlayerName(), 0, 0L);
            WorkerEvidence evidence = runtime.Evidence(worker);
            evidence.Qualified = true;
            evidence.ProducedBudget = 12;
            // Status later expects DepositedWood 10 and ProducedBudget 2 after this credit of 10
            // against the starting budget of 12.
            ChapterRules.CreditDeposit(evidence, 10);
            evidence.PaidDays = 1;
            ZNet.instance.Save(true, false, false);
            runtime.Save();
            return Status();
        }
        internal static object Status()
        {
            ChapterRuntime runtime = Lab();
            VikingNpc worker = Worker();
            WorkerEvidence evidence = runtime.Evidence(worker);
            if (evidence.DepositedWood != 10 || evidence.PaidDays != 1 || evidence.ProducedBudget != 2 || !evidence.Qualified)
                throw new InvalidOperationException("Persistent worker evidence changed across reload.");
            return new { fixtureOnly = true, syntheticEvidence = true, transportId = worker.NetView.GetZDO().m_uid.ToString(),
                workerUid = evidence.WorkerUid, key = ChapterRules.WorkerKey(evidence.WorkerUid, evidence.Owner),
                DepositedWood = evidence.DepositedWood, PaidDays = evidence.PaidDays, ProducedBudget = evidence.ProducedBudget };
        }
        internal static object Cleanup()
        {
            ChapterRuntime runtime = Lab();
            VikingNpc worker = Worker();
            WorkerEvidence evidence = runtime.Evidence(worker);
            // The key is computed while the worker still exists, because its evidence fields are
            // what identify the entry removed below.
            string key = ChapterRules.WorkerKey(evidence.WorkerUid, evidence.Owner);
            ZNetScene.instance.Destroy(worker.gameObject);
            ZNet.instance.Save(true, false, false);
            runtime.State.Workers.Remove(key);
            runtime.Save();
            return new { fixtureOnly = true, removedWorkerAndSyntheticEvidence = true };
        }
    }
}
