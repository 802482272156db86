/*
 * Spawns, tags and places Greenward woodcutter applicants as Vikings for Hire NPCs, and keeps a
 * ledger of hire receipts for them. RequestApplicant checks story progress, rank, distance to the
 * lodge, settings, pending payments and capacity. It then either reports an existing unowned
 * applicant or creates one at the hiring desk through CreateApplicant, which spawns, tags,
 * registers and positions the NPC. ReleaseSimulation hands ownership of a worker's ZDO to a nearby
 * ready player on a dedicated server. HireRules moves each HireTransfer through reserved, applying
 * and committed, or to cancelled, and rejects receipts whose identity fields do not match the
 * stored entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimNpc;

namespace FenraTro
{
    internal static class GuildRecruitment
    {
        internal static void RepairSavedApplicantRoles()
        {
            // Clears the hermit flag only on Greenward workers that have no owner, so saved
            // applicants with that flag set are available again.
            foreach (var z in HiringNetwork.PersistentVikings())
                if (z.GetString("rb_specialist_guild", "") == "greenward" && z.GetBool("vnpc_hermit", false) && z.GetLong("vnpc_owner_id", 0L) == 0)
                    z.Set("vnpc_hermit", false);
        }

        internal static ValheimNpc.VikingNpc Spawn(Vector3 position)
        {
            // Snaps the spawn point to 0.1 above the ground when the ground height is known,
            // otherwise keeps the given height.
            if (ZoneSystem.instance.GetGroundHeight(position, out var ground)) position.y = ground + 0.1f;
            return SpawnAt(position);
        }
        private static ValheimNpc.VikingNpc SpawnAt(Vector3 position)
        {
            var prefab = ZNetScene.instance.GetPrefab("VNPC_Viking");
            // Throws rather than returning null, so callers never get a half-made recruit.
            if (prefab == null) throw new InvalidOperationException("Vikings for Hire's VNPC_Viking prefab is unavailable.");
            var clone = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            var npc = clone.GetComponent<ValheimNpc.VikingNpc>();
            // A clone without a VikingNpc or with an invalid net view is destroyed before
            // throwing, so no orphan object stays in the scene.
            if (npc == null || !npc.NetView.IsValid())
            {
                ZNetScene.instance.Destroy(clone);
                throw new InvalidOperationException("Recruit did not initialize.");
            }
            // Taking ownership lets the ZDO writes that follow in Tag and CreateApplicant come
            // from this peer.
            npc.NetView.ClaimOwnership();
            return npc;
        }
        internal static void Tag(ValheimNpc.VikingNpc npc)
        {
            npc.NetView.GetZDO().Set("rb_specialist_guild", "greenward");
            npc.NetView.GetZDO().Set("vnpc_name", "Greenward Woodcutter");
            // Emit the stable identity.
            ChapterRuntime.Call(npc, "EnsureUid");
        }

        /// <summary>Keep a special worker simulated while a valid player is in
        /// range.</summary>
        internal static void ReleaseSimulation(ValheimNpc.VikingNpc npc, long peer = 0, long previous = 0)
        {
            // Does nothing unless this is a dedicated server that currently owns a valid worker
            // view; every other case returns at once.
            if (ZNet.instance != null && ZNet.instance.IsDedicated() && npc?.NetView?.IsValid() == true && npc.NetView.IsOwner()) { }
            else return;
            // A previous owner is given the worker back first, as long as it is not this server's
            // own session and its peer is ready; nothing else is checked in that case.
            if (previous != 0 && previous != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(previous)?.IsReady() == true)
            {
                var zdo = npc.NetView.GetZDO();
                zdo.SetOwner(previous);
                ZDOMan.instance.ForceSendZDO(previous, zdo.m_uid);
                return;
            }
            // Picks the nearest ready peer, limited to the given peer when one is passed, whose
            // character ZDO is owned by that same peer, has a player ID and is not dead.
            var owner = ZNet.instance.GetPeers().Where(p => p.IsReady() && (peer == 0 || p.m_uid == peer))
                .Select(p => new { Peer = p, Zdo = ZDOMan.instance.GetZDO(p.m_characterID) })
                .Where(p => p.Zdo != null && p.Zdo.GetOwner() == p.Peer.m_uid && p.Zdo.GetLong(ZDOVars.s_playerID, 0) != 0 && !p.Zdo.GetBool(ZDOVars.s_dead))
                .OrderBy(p => Vector3.Distance(p.Zdo.GetPosition(), npc.transform.position)).FirstOrDefault();
            // Ownership moves only when that player is within 32 units; otherwise the server keeps
            // the worker.
            if (owner != null && Vector3.Distance(owner.Zdo.GetPosition(), npc.transform.position) <= 32f)
            {
                var zdo = npc.NetView.GetZDO();
                zdo.SetOwner(owner.Peer.m_uid);
                ZDOMan.instance.ForceSendZDO(owner.Peer.m_uid, zdo.m_uid);
            }
        }
        internal static ZDO[] LocalVikings(IEnumerable<ZDO> records, Vector3 position)
        {
            var prefab = "VNPC_Viking".GetStableHashCode();
            // Keeps Vikings within 128 units, compared as squared distances, sorted nearest first;
            // a record 100 units away gives 10000, which is within 16384.
            return records.Where(z => z.GetPrefab() == prefab && (position - z.GetPosition()).sqrMagnitude <= 128f * 128f)
                .OrderBy(z => (position - z.GetPosition()).sqrMagnitude).ToArray();
        }
        internal static void PlaceStarter(Vector3 point)
        {
            var all = new List<ZDO>();
            int cursor = 0;
            // Loops until the iterative scan reports it is done, so the list holds every
            // VNPC_Viking ZDO.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VNPC_Viking", all, ref cursor)) { }
            var starters = all.Where(z => z.GetString("rb_specialist_guild", "") == "greenward").ToArray();
            VikingNpc loaded = null;
            // An existing starter is reused only when it is the single Greenward record, is loaded
            // in the scene, and is free of hire, hostility, trade, downed state, owner and
            // residency.
            if (starters.Length == 1 && ZNetScene.instance.FindInstance(starters[0].m_uid)?.GetComponent<VikingNpc>() is { } candidate
                && !candidate.IsHired() && !candidate.IsHostile() && !candidate.IsTrader() && !candidate.IsDowned()
                && candidate.GetOwnerId() == 0 && !(bool)ChapterRuntime.Call(candidate, "IsNpcResident")) loaded = candidate;
            // If any Greenward record exists but none can be reused, returns without placing
            // anything or raising an error.
            if (starters.Length != 0 && loaded == null) return;
            // An unusable desk throws here, before either a new spawn or a move.
            var problem = GreenwardConstruction.CheckHiringDesk(point); if (problem != null) throw new InvalidOperationException(problem);
            if (loaded == null) { CreateApplicant(point, true); return; }
            // Moves both the transform and the ZDO position so the new place holds on this peer
            // and in the saved record.
            loaded.NetView.ClaimOwnership(); loaded.transform.position = point; loaded.NetView.GetZDO().SetPosition(point);
            ChapterRuntime.Call(loaded, "SetAnchor", point); loaded.NetView.GetZDO().Set("rb_b05_starter", true);
            loaded.NetView.GetZDO().Set("vnpc_hermit", false); loaded.NetView.GetZDO().Set("rb_b05_hiring_desk", point);
            ReleaseSimulation(loaded);
        }
        /// <summary>
        /// Returns the registered uid of the new applicant; the starter flag chooses which marker
        /// key is written.
        /// </summary>
        private static long CreateApplicant(Vector3 point, bool starter)
        {
            var npc = SpawnAt(point);
            long uid;
            try
            {
                Tag(npc);
                ChapterRuntime.Call(npc, "InitAppearance");
                var zdo = npc.NetView.GetZDO();
                zdo.Set("vnpc_trader", false); zdo.Set("vnpc_hermit", false); zdo.Set(starter ? "rb_b05_starter" : "rb_b05_applicant", true);
                zdo.Set("rb_b05_hiring_desk", point);
                uid = HiringNetwork.Uid(npc);
                // A zero uid counts as failure, so the catch below removes the spawned NPC.
                if (uid == 0) throw new InvalidOperationException("The guild could not register this applicant.");
                npc.transform.position = point; zdo.SetPosition(point); ChapterRuntime.Call(npc, "SetAnchor", point);
                ReleaseSimulation(npc);
                return uid;
            }
            catch { ZNetScene.instance.Destroy(npc.gameObject); throw; }
        }
        /// <summary>
        /// Returns a message for the player on every path; only the last path spawns and saves, and
        /// each check above it can return early.
        /// </summary>
        internal static string RequestApplicant(object ctx, Vector3 position, long owner)
        {
            var runtime = ChapterRuntime.Current; var construction = runtime.State.B05;
            if (construction?.Completed != true || !construction.ServiceMoved || !construction.RecruitReviewed)
                return "Complete Where the Axes Gather and wait for Yrsa to open the lodge.";
            if (!HiringNetwork.HasRank(StoryService.Data(ctx).Factions)) return "Earn your Greenward Apprentice charter from Yrsa first.";
            var front = GreenwardConstruction.HiringApron(construction);
            // The player must be within 12 units of the hiring apron.
            if (Vector3.Distance(position, front) > 12f) return "Visit the Greenward lodge to request a woodcutter.";
            if (!VikingModules.Settlement || !VikingModules.CanHire) return "Settlement hiring is disabled.";
            var book = runtime.State.Hires;
            // A character with a reserved or applying transfer cannot ask for another applicant
            // until it settles.
            if (book.Transfers.Values.Any(t => t.Character == owner && HireRules.Pending(t))) return "Finish your current hiring payment before requesting another applicant.";
            var workers = HiringNetwork.PersistentVikings();
            if (!HiringNetwork.Capacity(book, owner, 0L, workers)) return "Your hired-worker limit has been reached.";
            // Unowned Greenward workers that are not leaving, trading or hostile, ordered by
            // distance to the apron, so the nearest is tried first.
            var unowned = workers.Where(z => z.GetString("rb_specialist_guild", "") == "greenward" && z.GetLong("vnpc_owner_id", 0) == 0 && !z.GetBool("vnpc_leave_now") && !z.GetBool("vnpc_trader") && z.GetLong("vnpc_hostile_to", 0) == 0)
                .OrderBy(z => (z.GetPosition() - front).sqrMagnitude).ToArray();
            // The nearest worker that is not downed is reported instead of spawning a new one.
            if (unowned.FirstOrDefault(z => !z.GetBool("vnpc_downed")) is { } applicant)
            {
                if (book.Transfers.Values.Any(t => HireRules.Pending(t) && t.Worker == applicant.GetLong("vnpc_uid"))) return "A hire is in progress. Ask again after the payment settles.";
                var where = applicant.GetPosition(); string place = null;
                // Distances pick the wording: within 2.5 of the desk counts as beside the bench,
                // and within 3 of the apron counts as on the apron; anything else gives map
                // coordinates.
                if (Vector3.Distance(where, GreenwardConstruction.HiringDesk(construction)) <= 2.5f) place = "beside the repair bench inside the lodge";
                else if (Vector3.Distance(where, front) <= 3f) place = "on the hiring apron";
                if (place != null) return "A Greenward Woodcutter is " + place + ". Speak with them to hire for " + HiringPolicy.Price + " Coins.";
                return "A Greenward Woodcutter is already available at map X " + Mathf.RoundToInt(where.x) + ", Z " + Mathf.RoundToInt(where.z) + ".";
            }
            // If only downed workers are left and one is within 12 units of the apron, the player
            // must revive it rather than get a new one.
            if (unowned.Any(z => (z.GetPosition() - front).sqrMagnitude <= 12f * 12f)) return "The woodcutter at the lodge needs reviving. Interact with them before hiring.";
            var day = EnvMan.instance.GetDay();
            // Checks whether the last applicant the guild sent now has an owner, which allows a
            // replacement at once.
            var lastEmployed = workers.Any(z => z.GetLong("vnpc_uid") == book.LastApplicant && z.GetLong("vnpc_owner_id") != 0);
            if (!HireRules.ReplacementDue(book, day, lastEmployed)) return "The last applicant is missing. The guild can send a replacement next game day.";
            var point = GreenwardConstruction.HiringDesk(construction);
            var problem = GreenwardConstruction.CheckHiringDesk(point); if (problem != null) return problem;
            // Records the new applicant and the day, then saves both the story state and the world
            // so the spawn and the ledger stay in step.
            book.LastApplicant = CreateApplicant(point, false); book.LastApplicantDay = day; runtime.Save(); ZNet.instance.Save(true, false, false);
            return "A Greenward Woodcutter is waiting beside the repair bench inside the lodge. Speak with them to hire for " + HiringPolicy.Price + " Coins.";
        }
    }

    public sealed class HireBook
    {
        /// <summary>
        /// A new random 32-digit hex GUID for each new book.
        /// </summary>
        public string Epoch = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Keyed by receipt id; each entry keeps its Id equal to its key.
        /// </summary>
        public Dictionary<string, HireTransfer> Transfers = new Dictionary<string, HireTransfer>();
        public long LastApplicant;
        public int LastApplicantDay;
    }
    public sealed class HireTransfer
    {
        public string Id, Player, Name;
        public long Character, Worker;
        public int Price = HiringPolicy.LegacyPrice;
        /// <summary>
        /// Moves through reserved, applying, committed or cancelled in HireRules.
        /// </summary>
        public string Status = "reserved";
    }
    public static class HireRules
    {
        /// <summary>
        /// Cap on stored receipts; Reserve and Cancel throw once the ledger holds 4096.
        /// </summary>
        public const int ReceiptLimit = 4096;
        public static bool Pending(HireTransfer t) { return t.Status == "reserved" || t.Status == "applying"; }
        /// <summary>
        /// Example: last applicant sent on day 5, not employed and with no committed transfer,
        /// gives false on day 5 and true on day 6.
        /// </summary>
        public static bool ReplacementDue(HireBook book, int day, bool lastApplicantEmployed)
        {
            return book.LastApplicant == 0 || lastApplicantEmployed || day > book.LastApplicantDay
                || book.Transfers.Values.Any(t => t.Worker == book.LastApplicant && t.Status == "committed");
        }
        private static void Identity(string id, string player, long character, long worker)
        {
            // The id must be a 32-digit hex GUID, and player, character and worker must all be
            // set.
            if (!Guid.TryParseExact(id, "N", out _) || string.IsNullOrEmpty(player) || character == 0 || worker == 0)
                throw new InvalidOperationException("Invalid hiring identity.");
        }
        /// <summary>
        /// Returns null for an unknown id, but throws if a known id is reused with a different
        /// player, character or worker, or with a price the policy does not accept.
        /// </summary>
        public static HireTransfer Find(HireBook book, string id, string player, long character, long worker)
        {
            Identity(id, player, character, worker);
            if (!book.Transfers.TryGetValue(id, out var t)) return null;
            if (t.Player != player || t.Character != character || t.Worker != worker || !HiringPolicy.RecordedPrice(t.Price)) throw new InvalidOperationException("Hiring receipt does not match its character or worker.");
            return t;
        }
        public static HireTransfer Reserve(HireBook book, string id, string player, long character, long worker, string name)
        {
            // Reserving an id that is already stored returns that entry unchanged, so a repeated
            // request does not create a second reservation.
            var existing = Find(book, id, player, character, worker); if (existing != null) return existing;
            if (book.Transfers.Count >= ReceiptLimit) throw new InvalidOperationException("The hiring ledger needs archival review.");
            // A worker or character can be in at most one pending transfer at a time.
            if (book.Transfers.Values.Any(t => Pending(t) && (t.Worker == worker || t.Character == character))) throw new InvalidOperationException("This worker or character already has a pending hire.");
            book.Transfers.Add(id, new HireTransfer { Id = id, Player = player, Character = character, Worker = worker, Price = HiringPolicy.Price, Name = name });
            return book.Transfers[id];
        }
        public static HireTransfer Cancel(HireBook book, string id, string player, long character, long worker)
        {
            var t = Find(book, id, player, character, worker);
            // Applying transfers cannot be cancelled; reserved ones become cancelled; committed or
            // cancelled ones come back unchanged.
            if (t != null) { if (t.Status == "applying") throw new InvalidOperationException("A hiring payment is being applied and cannot be cancelled."); if (t.Status == "reserved") t.Status = "cancelled"; return t; }
            if (book.Transfers.Count >= ReceiptLimit) throw new InvalidOperationException("The hiring ledger needs archival review.");
            // An unknown id is stored as cancelled, so a later Reserve with that id gets the
            // cancelled entry back rather than a new reservation.
            book.Transfers.Add(id, new HireTransfer { Id = id, Player = player, Character = character, Worker = worker, Price = HiringPolicy.Price, Status = "cancelled" }); return book.Transfers[id];
        }
        public static void Applying(HireBook book, HireTransfer transfer)
        {
            Stored(book, transfer);
            if (!Pending(transfer)) throw new InvalidOperationException("This hiring reservation is closed.");
            transfer.Status = "applying";
        }
        /// <summary>
        /// Returns true on the first commit and false when the transfer is already committed, so a
        /// repeat call is harmless.
        /// </summary>
        public static bool Commit(HireBook book, HireTransfer transfer, long worker, long owner, string savedReceipt)
        {
            Stored(book, transfer);
            if (worker != transfer.Worker || owner != transfer.Character || savedReceipt != transfer.Id) throw new InvalidOperationException("The saved worker does not match the paid hiring receipt.");
            if (transfer.Status == "committed") return false;
            // Commit needs the applying step first; a reserved or cancelled transfer throws here.
            if (transfer.Status != "applying") throw new InvalidOperationException("Worker ownership must be saved before completing a hire.");
            transfer.Status = "committed"; return true;
        }
        private static void Stored(HireBook book, HireTransfer transfer)
        { if (transfer == null || !book.Transfers.TryGetValue(transfer.Id, out var stored) || stored != transfer || !HiringPolicy.RecordedPrice(transfer.Price)) throw new InvalidOperationException("Unknown hiring receipt."); }
    }
}
