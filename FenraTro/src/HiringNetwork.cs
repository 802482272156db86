/*
 * Runs a two-step paid hire of a guild woodcutter between a guest client and the server. The
 * client keeps a Receipt as JSON in the local player's custom data and moves it through the phases
 * requested, debited and finished, or cancel and review. Each phase is saved with the character
 * before the matching request is sent, and Tick resends it every three seconds until it is
 * cleared. The server's Handle checks each reserve, commit or cancel request against the chapter's
 * HireBook ledger and its epoch. On commit, either the server or the requesting client applies the
 * employment to the recruit's ZDO, and the server records the commit only once that ZDO shows the
 * complete saved hire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using TravsServerNPCs.Shared;
using UnityEngine;
using ValheimNpc;

namespace FenraTro
{
    /// <summary>Validates and atomically completes a guest hire.</summary>
    static class HiringNetwork
    {
        /// <summary>
        /// Set by Register; every client send and every server reply goes through it, so Register
        /// must run before Send or either receive handler is used.
        /// </summary>
        static Jotunn.Entities.CustomRPC rpc;
        /// <summary>
        /// Unscaled-time deadline that limits Tick to one pass every 3 seconds; Reset sets it to
        /// zero so the next Tick runs at once.
        /// </summary>
        static float next;
        /// <summary>
        /// Server-side time of the last accepted package from each sender; ServerReceive drops a
        /// package from the same sender that arrives less than 0.25 s later. Only Reset empties it.
        /// </summary>
        static readonly Dictionary<long, float> received = new Dictionary<long, float>();
        /// <summary>
        /// Non-null only while ApplyApprovedHire is inside its ApplyEmployment call; AuthorizedRpc
        /// reads it so a non-server client may run the hire RPCs for exactly this character and
        /// worker.
        /// </summary>
        static Receipt ownerApproval;
        internal static string Message;
        internal static string ReferralMessage;
        /// <summary>
        /// ZDO keys stamped on the recruit. The first three are written before the hire RPCs run,
        /// and ReceiptKey is written last, only after the single woodcutting job is set, so a
        /// matching ReceiptKey marks a completed application.
        /// </summary>
        const string Intent = "rb_hire_intent";
        const string EpochKey = "rb_hire_epoch";
        const string OwnerKey = "rb_hire_character";
        const string ReceiptKey = "rb_hire_receipt";

        /// <summary>
        /// Client-to-server message sent as JSON. Op is refer, reserve, commit or cancel, and Epoch
        /// stays empty until a reserved answer has supplied the ledger epoch.
        /// </summary>
        sealed class Request { public long World; public long Worker; public string Epoch; public string Id; public string Op; }

        /// <summary>
        /// Server reply. NpcUser and NpcId are the two parts of the recruit's ZDOID, and they stay
        /// zero when the server did not look the recruit up.
        /// </summary>
        sealed class Answer
        {
            public long World;
            public long Character;
            public long Worker;
            public long NpcUser;
            public uint NpcId;
            public string Epoch;
            public string Id;
            public string Status;
            public string Message;
            public string EmployerName;
            public int Price;
        }

        /// <summary>
        /// Persisted client record of one hire. Phase drives which operation Send(Receipt) issues,
        /// and Failure holds the text shown once a cancellation finishes.
        /// </summary>
        sealed class Receipt
        {
            public long World;
            public long Character;
            public long Worker;
            public string Epoch;
            public string Id;
            public string Phase;
            public string Failure;
            public int Price;
        }

        /// <summary>
        /// Calls ZRoutedRpc's GetServerPeerID method through reflection on every use; ClientReceive
        /// compares replies against it.
        /// </summary>
        static long ServerPeer => (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null);
        /// <summary>
        /// The key contains the world UID, so Current never reads a receipt that was stored under a
        /// different world's key.
        /// </summary>
        static string Key => "FenraTro.Hire." + ZNet.instance.GetWorldUID();
        /// <summary>
        /// Returns 0 when the NPC, its view or its ZDO is missing, or when vnpc_uid is unset;
        /// callers treat 0 as "no valid recruit".
        /// </summary>
        internal static long Uid(ValheimNpc.VikingNpc npc) => npc?.NetView?.GetZDO()?.GetLong("vnpc_uid") ?? 0L;

        /// <summary>
        /// A single RPC name serves both directions: packages arriving on the server go to
        /// ServerReceive and packages arriving on a client go to ClientReceive.
        /// </summary>
        internal static void Register() => rpc = NetworkManager.Instance.AddRPC("RB_Hiring_v1", ServerReceive, ClientReceive);

        /// <summary>
        /// Clears only in-memory state; the pending receipt lives in the player's custom data and
        /// survives, so Tick can resume it later.
        /// </summary>
        internal static void Reset()
        {
            next = 0f;
            received.Clear();
            ReferralMessage = null;
            Message = null;
            ownerApproval = null;
        }

        /// <summary>
        /// Returns null when there is no local player, no network instance or no stored receipt,
        /// which callers read as "no hire in flight".
        /// </summary>
        static Receipt Current()
        {
            return Player.m_localPlayer != null && ZNet.instance != null &&
                   Player.m_localPlayer.m_customData.TryGetValue(Key, out var json)
                ? JsonConvert.DeserializeObject<Receipt>(json)
                : null;
        }

        /// <summary>
        /// Reads the reputation value through TravBridge; every caller treats a value below zero as
        /// blocking the hire.
        /// </summary>
        static int Trust(Player player)
        {
            return (int)TravBridge.Call(AccessTools.TypeByName("ValheimNpc.Reputation"), "Get", player);
        }

        /// <summary>
        /// True when any faction is one of the three Greenward ranks; a null list gives false.
        /// </summary>
        internal static bool HasRank(IEnumerable<string> factions)
        {
            return factions != null && factions.Any(f =>
                f == "rb_greenward_apprentice" || f == "rb_greenward_journeyman" || f == "rb_greenward_master");
        }

        /// <summary>
        /// Checks that only the local NPC component can answer; the server's Validate repeats
        /// equivalent checks against ZDO fields.
        /// </summary>
        static bool Eligible(ValheimNpc.VikingNpc npc)
        {
            return npc != null && Plugin.Tagged(npc) && ValheimNpc.VikingModules.CanHire &&
                   ValheimNpc.VikingModules.Settlement && !npc.IsHostile() && !npc.IsTrader() &&
                   !npc.IsDowned() && !(bool)ChapterRuntime.Call(npc, "IsNpcResident");
        }

        /// <summary>
        /// Client-side pre-check that returns a message to show, or null when HiringPolicy.Reject
        /// accepts the facts. The server checks everything again, so this step only saves a wasted
        /// request.
        /// </summary>
        internal static string CheckLocal(ValheimNpc.VikingNpc npc, Player player, bool promise)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
                return "Use your current living character to hire a specialist.";
            // On the host, hiring needs StoryService.Ready; a remote client needs the server to
            // advertise HiringProtocol 1; with no network instance the check fails.
            bool serviceReady = ZNet.instance != null ? ZNet.instance.IsServer() ? StoryService.Ready : StoryNetwork.View?.HiringProtocol == 1 : false;
            if (!serviceReady)
                return "Waiting for the server's guild hiring service. Both sides need the updated companion.";
            // Only one hire may be in flight per character: any stored receipt, including one
            // stuck in the "review" phase, blocks a new one.
            if (Current() != null) return "Your previous hire is still being completed. " + Message;
            // A remote client reads its faction list from QuestClient's State property through
            // reflection, while the host asks TravBridge.HasRank directly.
            PlayerStateView view = (PlayerStateView)AccessTools.Property(AccessTools.TypeByName("TravsServerNPCs.Client.QuestClient"), "State").GetValue(null);
            // Authenticated is fixed to true here; the server's Validate fills it from the request
            // context instead.
            var facts = new HireFacts
            {
                Authenticated = true,
                CorrectWorld = Plugin.TestWorld,
                VersionsValid = Plugin.VersionsValid,
                Valid = npc?.NetView?.IsValid() == true && Uid(npc) != 0,
                Eligible = Eligible(npc),
                Hired = npc != null && npc.IsHired(),
                Distance = npc == null ? float.PositiveInfinity : Vector3.Distance(player.transform.position, npc.transform.position),
                Rank = ZNet.instance.IsServer() ? TravBridge.HasRank() : HasRank(view?.Factions),
                HasCapacity = ValheimNpc.VikingNpc.CountHired(player) < Maximum(),
                Trusted = Trust(player) >= 0,
                Promise = promise,
                Coins = player.GetInventory().CountItems("$item_coins")
            };
            return HiringPolicy.Reject(facts);
        }

        internal static void Begin(ValheimNpc.VikingNpc npc, Player player, bool promise)
        {
            string rejection = CheckLocal(npc, player, promise);
            if (rejection != null) { Say(rejection); return; }
            // The price quoted at request time is stored so Receive can compare it with the price
            // in each server answer.
            var r = new Receipt
            { World = ZNet.instance.GetWorldUID(), Character = player.GetPlayerID(), Worker = Uid(npc), Id = Guid.NewGuid().ToString("N"), Phase = "requested", Price = HiringPolicy.Price };
            // The receipt is stored and saved before anything is sent, so a crash after sending
            // still leaves a record that Tick resends. If the save fails, the receipt stays in
            // custom data and Tick retries the save first.
            Store(r);
            if (!ContributionNetwork.SaveCharacter()) { Say("Character save failed. No Coins have been spent; hiring will resume after saving works."); return; }
            Say("Checking the Greenward hire…");
            Send(r);
        }

        internal static void Tick()
        {
            // Outside the test world, in-memory state is wiped on every frame and no receipt is
            // processed.
            if (ZNet.instance == null || !Plugin.TestWorld) { Reset(); return; }
            if (Player.m_localPlayer == null || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 3f;
            try
            {
                var r = Current();
                if (r == null) return;
                // A receipt whose world or character differs from the current ones throws; the
                // catch shows the message and nothing is sent.
                if (r.World != ZNet.instance.GetWorldUID() || r.Character != Player.m_localPlayer.GetPlayerID())
                    throw new InvalidOperationException("Hiring payment belongs to another character/world. Use the matched save.");
                // The "review" phase ends processing: nothing is sent and no further fee is
                // requested.
                if (r.Phase == "review") { Message = "Hiring payment needs matched-save review; no second fee will be charged."; return; }
                if (!ContributionNetwork.SaveCharacter()) { Message = "Hiring is paused until the character saves successfully."; return; }
                // A finished receipt is only removed; any other phase resends the operation that
                // matches its phase.
                if (r.Phase == "finished") Clear(r); else Send(r);
            }
            catch (Exception exception)
            {
                Say("Hiring is paused: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Writes only to the in-memory custom data; the receipt reaches disk when
        /// ContributionNetwork.SaveCharacter next succeeds.
        /// </summary>
        static void Store(Receipt receipt) => Player.m_localPlayer.m_customData[Key] = JsonConvert.SerializeObject(receipt);
        /// <summary>
        /// If the save after removal fails, the receipt is written back, so the next Tick tries the
        /// clear again instead of losing track of it.
        /// </summary>
        static void Clear(Receipt receipt) { Player.m_localPlayer.m_customData.Remove(Key); if (!ContributionNetwork.SaveCharacter()) Store(receipt); }
        static void Say(string text) { Message = text; Plugin.Say(Player.m_localPlayer, text); }

        /// <summary>Asks the server-owned lodge to refer an applicant; no Coins are spent here.</summary>
        internal static void RequestApplicant()
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || !Plugin.TestWorld || !Plugin.VersionsValid) return;
            ReferralMessage = "Asking the lodge for a woodcutter…";
            // Referral requests carry Worker 0 and no Epoch, which sends them to Handle's refer
            // branch. No receipt is stored, so a lost reply is never retried.
            Send(new Request { Op = "refer", World = ZNet.instance.GetWorldUID(), Id = Guid.NewGuid().ToString("N") });
        }

        /// <summary>
        /// Maps phase to operation: debited becomes commit, cancel becomes cancel, and anything
        /// else, in practice requested, becomes reserve. For example, a receipt in cancel resends
        /// cancel every Tick until a cancelled answer marks it finished.
        /// </summary>
        static void Send(Receipt receipt) => Send(new Request
        {
            World = receipt.World,
            Worker = receipt.Worker,
            Epoch = receipt.Epoch,
            Id = receipt.Id,
            Op = receipt.Phase == "debited" ? "commit" : receipt.Phase == "cancel" ? "cancel" : "reserve"
        });

        static void Send(Request request)
        {
            // The host handles its own request in process and passes the answer straight to
            // Receive, skipping the RPC and its size and rate checks.
            if (ZNet.instance.IsServer()) Receive(Handle(TravBridge.Context(), request));
            else
            {
                var pkg = new ZPackage(); pkg.Write(JsonConvert.SerializeObject(request));
                rpc.SendPackage(ServerPeer, pkg);
            }
        }

        static IEnumerator ServerReceive(long sender, ZPackage pkg)
        {
            // The sender's timestamp is updated only after a package passes these checks, so
            // dropped packages do not extend the 0.25 s window.
            if (!StoryService.Ready || pkg.Size() > 2048 || (received.TryGetValue(sender, out float last) && Time.unscaledTime - last < 0.25f)) yield break;
            received[sender] = Time.unscaledTime;
            Answer answer = null;
            // TravBridge resolves the sender to a request context. A null answer from Handle, or
            // an exception here, means no reply is sent at all.
            try { answer = Handle(TravBridge.Call(TravBridge.Host, "Resolve", sender), JsonConvert.DeserializeObject<Request>(pkg.ReadString())); }
            catch (Exception error) { Plugin.Instance.LogWarning("Hiring request rejected: " + error.GetBaseException().Message); }
            if (answer != null)
            {
                var reply = new ZPackage(); reply.Write(JsonConvert.SerializeObject(answer));
                rpc.SendPackage(sender, reply);
            }
        }

        static IEnumerator ClientReceive(long sender, ZPackage pkg)
        {
            // Only packages from the server peer of at most 4096 bytes are processed; the host
            // ignores this path because it receives answers directly.
            if (ZNet.instance == null || ZNet.instance.IsServer() || sender != ServerPeer || pkg.Size() > 4096) yield break;
            // Receive can throw, for example when coin removal is not exact; the catch shows the
            // error while the stored receipt keeps its phase.
            try { Receive(JsonConvert.DeserializeObject<Answer>(pkg.ReadString())); }
            catch (Exception error) { Say("Hiring is paused: " + error.GetBaseException().Message); }
        }

        /// <summary>
        /// Returns the requester's character name only when the requesting peer currently controls
        /// a living character with the given player ID. On a non-dedicated host the local player is
        /// checked; every other sender is checked through its character ZDO, which that sender must
        /// own.
        /// </summary>
        static string CharacterName(object ctx, long owner)
        {
            long sender = StoryService.Field<long>(ctx, "Peer");
            if (sender == ZNet.GetUID() && !ZNet.instance.IsDedicated())
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.GetPlayerID() != owner || player.IsDead()) throw new InvalidOperationException("Use your current living character to hire.");
                return player.GetPlayerName();
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO z = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (z == null || z.GetOwner() != sender || z.GetLong(ZDOVars.s_playerID, 0L) != owner || z.GetBool(ZDOVars.s_dead, false))
                throw new InvalidOperationException("Wait for your living character to connect beside the recruit.");
            return z.GetString(ZDOVars.s_playerName, peer.m_playerName);
        }

        /// <summary>
        /// Reads the ValheimNpc MaxHiredPerPlayer config entry through reflection on every call, so
        /// a changed setting takes effect at once.
        /// </summary>
        static int Maximum() => ((ConfigEntry<int>)AccessTools.Field(typeof(ValheimNpc.Plugin), "MaxHiredPerPlayer").GetValue(null)).Value;

        internal static List<ZDO> PersistentVikings()
        {
            var instances = new List<ZDO>();
            int index = 0;
            // The iterative call fills the list in chunks and returns true once every VNPC_Viking
            // ZDO has been collected; the empty loop body repeats it until then.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VNPC_Viking", instances, ref index)) { }
            return instances;
        }

        internal static bool Capacity(HireBook book, long owner, long except, List<ZDO> persisted = null)
        {
            if (persisted == null) persisted = PersistentVikings();
            // Keys the owner's saved non-trader vikings by uid, or by ZDO id when the uid is 0,
            // leaving out the worker being hired. Keying by uid lets a worker that is both saved
            // and pending count only once.
            var uids = new HashSet<string>(persisted.Where(z => z.GetLong("vnpc_owner_id") == owner && !z.GetBool("vnpc_trader") && (except == 0 || z.GetLong("vnpc_uid") != except)).Select(z => z.GetLong("vnpc_uid") == 0 ? "zdo:" + z.m_uid : "uid:" + z.GetLong("vnpc_uid")));
            // Adds pending ledger transfers for this owner. Example: with a maximum of 3, two
            // saved hires plus one pending transfer for a third worker give 3 keys, so the result
            // is false.
            uids.UnionWith(book.Transfers.Values.Where(t => HireRules.Pending(t) && t.Character == owner && t.Worker != except).Select(t => "uid:" + t.Worker));
            return uids.Count < Maximum();
        }

        static ZDO RecruitRecord(long uid)
        {
            // Exactly one Greenward ZDO may carry the uid; none, duplicates or an invalid record
            // throw, and the catch in Handle keeps any existing transfer in waiting.
            ZDO[] records = PersistentVikings().Where(z => z.GetLong("vnpc_uid") == uid && z.GetString("rb_specialist_guild", "") == "greenward").ToArray();
            if (records.Length != 1 || !records[0].IsValid())
                throw new InvalidOperationException("The saved guild recruit is unavailable. Keep any pending payment for review.");
            return records[0];
        }

        static void ObjectIdentity(Answer answer, ZDO zdo)
        {
            // Copies the ZDOID parts into the answer so the client can find or request the
            // recruit's object.
            answer.NpcUser = zdo.m_uid.UserID;
            answer.NpcId = zdo.m_uid.ID;
        }

        /// <summary>
        /// Server-side version of CheckLocal built from ZDO fields and the request context. When
        /// recovering is true, the recruit already carries this payment's intent with an owner, so
        /// the hired and capacity checks are skipped to let the commit finish.
        /// </summary>
        static void Validate(object ctx, Request request, Vector3 position, long owner, ZDO recruit, bool recovering)
        {
            bool owned = recruit.GetLong("vnpc_owner_id") != 0;
            // Only an owned recruit with a non-zero faction counts as ordinarily owned and is
            // ineligible.
            bool ordinaryOwned = owned && recruit.GetInt("vnpc_faction") != 0;
            bool eligible = VikingModules.CanHire && VikingModules.Settlement && !ordinaryOwned &&
                recruit.GetLong("vnpc_hostile_to", 0L) == 0 && !recruit.GetBool("vnpc_trader") && !recruit.GetBool("vnpc_downed");
            string rejection = HiringPolicy.Reject(new HireFacts
            {
                Authenticated = StoryService.Valid(ctx),
                CorrectWorld = Plugin.TestWorld,
                VersionsValid = Plugin.VersionsValid,
                Valid = recruit.GetLong("vnpc_uid") == request.Worker,
                Eligible = eligible,
                Hired = !recovering && owned,
                Distance = Vector3.Distance(position, recruit.GetPosition()),
                Rank = HasRank(StoryService.Data(ctx).Factions),
                HasCapacity = recovering || Capacity(ChapterRuntime.Current.State.Hires, owner, request.Worker),
                Trusted = Trust(Player.GetPlayer(owner)) >= 0,
                Coins = HiringPolicy.Price
            });
            if (rejection != null) throw new InvalidOperationException(rejection);
        }

        static Answer Handle(object ctx, Request request)
        {
            // Requests that fail authentication, name another world, use an Id that is not a
            // "N"-format GUID, or lack a position return null, so no reply is sent.
            if (!StoryService.Valid(ctx) || request == null || request.World != ZNet.instance.GetWorldUID() || !Guid.TryParseExact(request.Id, "N", out _) ||
                !StoryService.Position(ctx, out Vector3 position, out long owner)) return null;
            // Referrals never touch the ledger or spend Coins; a failed referral is logged and
            // turned into a generic answer.
            if (request.Op == "refer" && request.Worker == 0)
            {
                string message;
                try { message = GuildRecruitment.RequestApplicant(ctx, position, owner); }
                catch (Exception error)
                {
                    Plugin.Instance.LogWarning("Lodge referral: " + error.GetBaseException().Message);
                    message = "The lodge could not finish the referral. Check the lodge and ask again.";
                }
                return new Answer { World = request.World, Character = owner, Id = request.Id, Status = "referral", Message = message };
            }
            if (request.Worker == 0) return null;
            var chapter = ChapterRuntime.Current;
            HireBook book = chapter.State.Hires;
            string employer = StoryService.Key(ctx);
            // Starts as rejected with the current ledger epoch; the catch later decides between
            // rejected and waiting.
            var answer = new Answer { World = request.World, Character = owner, Worker = request.Worker, Epoch = book.Epoch, Id = request.Id, Price = HiringPolicy.Price, Status = "rejected" };
            try
            {
                if (request.Op != "reserve" && request.Op != "commit" && request.Op != "cancel") throw new InvalidOperationException("Unknown hiring operation.");
                // An empty epoch is accepted, as on a first reserve; any other epoch must equal
                // the ledger's, otherwise the ledger has been replaced since the reservation.
                if (!string.IsNullOrEmpty(request.Epoch) && request.Epoch != book.Epoch)
                    throw new InvalidOperationException("Hiring ledger changed. Retain the matched character/world saves for recovery.");
                // Looking up by request Id makes retries idempotent: a repeated reserve returns
                // the existing transfer instead of reserving the worker again.
                HireTransfer transfer = HireRules.Find(book, request.Id, employer, owner, request.Worker);
                if (transfer == null && request.Op == "commit") throw new InvalidOperationException("No saved reservation exists for this payment. Keep the matched character save for review.");
                // A cancel with no reservation still goes through HireRules.Cancel and is saved,
                // so a cancel sent after a lost reserve reply still gets a status.
                if (transfer == null && request.Op == "cancel") { transfer = HireRules.Cancel(book, request.Id, employer, owner, request.Worker); chapter.Save(); }
                else if (transfer == null)
                {
                    // A new reservation checks, in order, the living character, the single recruit
                    // record and the policy, and is saved only after all three pass.
                    string name = CharacterName(ctx, owner);
                    ZDO recruit = RecruitRecord(request.Worker);
                    Validate(ctx, request, position, owner, recruit, false);
                    transfer = HireRules.Reserve(book, request.Id, employer, owner, request.Worker, name);
                    ObjectIdentity(answer, recruit);
                    chapter.Save();
                }
                answer.Price = transfer.Price;
                if (request.Op == "cancel") { transfer = HireRules.Cancel(book, request.Id, employer, owner, request.Worker); chapter.Save(); }
                // Commit acts only while the transfer is pending; a repeated commit after it is
                // committed skips to reporting the stored status.
                if (request.Op == "commit" && HireRules.Pending(transfer))
                {
                    // Commit needs the exact epoch; an empty epoch passes the earlier check but is
                    // refused here.
                    if (request.Epoch != book.Epoch) throw new InvalidOperationException("Missing hiring reservation epoch.");
                    CharacterName(ctx, owner); // verify the currently matched character has not vanished before paying
                    ZDO recruit = RecruitRecord(transfer.Worker);
                    // Employment is applied unless the transfer is already applying and the
                    // recruit's ZDO already shows the complete saved hire.
                    if (transfer.Status != "applying" || !SavedHire(recruit, transfer, book.Epoch))
                    {
                        ObjectIdentity(answer, recruit);
                        bool owned = MatchesIntent(recruit, transfer.Id, book.Epoch, owner);
                        long employerId = recruit.GetLong("vnpc_owner_id");
                        // Any existing owner on the recruit must be this character and carry this
                        // transfer's intent stamps; anything else refuses payment.
                        if (employerId != 0 && (!owned || employerId != owner)) throw new InvalidOperationException("The worker's ownership disagrees with this payment. Keep the matched saves for review.");
                        Validate(ctx, request, position, owner, recruit, owned && employerId != 0);
                        // The move to applying is saved before the NPC is changed, so a retry
                        // after a crash reaches this branch again rather than reserving anew.
                        if (transfer.Status != "applying") { HireRules.Applying(book, transfer); chapter.Save(); }
                        long sender = StoryService.Field<long>(ctx, "Peer");
                        ZNetPeer target = ZNet.instance.GetPeer(sender);
                        // When the requesting peer is ready, it receives ZDO ownership and a
                        // forced send and applies the hire itself through the owner-apply answer;
                        // its next commit retry then checks SavedHire.
                        if (target?.IsReady() == true)
                        {
                            if (recruit.GetOwner() != sender) recruit.SetOwner(sender);
                            ZDOMan.instance.ForceSendZDO(sender, recruit.m_uid);
                            answer.Status = "owner-apply";
                            answer.EmployerName = transfer.Name;
                            answer.Message = "Finalizing the paid hire with the woodcutter.";
                            return answer;
                        }
                        // Otherwise the server applies the hire itself, which needs the recruit's
                        // instance loaded near a player.
                        var worker = ZNetScene.instance.FindInstance(recruit.m_uid)?.GetComponent<ValheimNpc.VikingNpc>();
                        if (worker == null || !Plugin.Tagged(worker) || Uid(worker) != transfer.Worker) throw new InvalidOperationException("Wait beside the saved woodcutter to finish the hire.");
                        // The previous ZDO owner is recorded so ReleaseSimulation in the finally
                        // block gets it back even when ApplyEmployment throws.
                        long previous = recruit.GetOwner();
                        Own(worker);
                        try { ApplyEmployment(worker, transfer.Id, book.Epoch, owner, transfer.Name); }
                        finally { GuildRecruitment.ReleaseSimulation(worker, sender, previous); }
                    }
                    // The commit goes ahead only when the ZDO shows every saved-hire field; until
                    // then the client keeps retrying.
                    if (!SavedHire(recruit, transfer, book.Epoch)) throw new InvalidOperationException("Waiting for the saved worker and payment to match.");
                    ObjectIdentity(answer, recruit);
                    // The world is saved before HireRules.Commit runs, and the audit entry is
                    // written only when Commit returns true.
                    ContributionNetwork.SaveWorld();
                    if (HireRules.Commit(book, transfer, recruit.GetLong("vnpc_uid"), recruit.GetLong("vnpc_owner_id"), recruit.GetString(ReceiptKey, "")))
                        Plugin.Audit("guest-hire", new { worker = transfer.Worker, character = owner, price = transfer.Price, receipt = transfer.Id });
                }
                chapter.Save();
                answer.Status = transfer.Status;
                // Fills in the recruit identity when this pass did not set it, such as a retried
                // reserve that found its existing transfer.
                if (answer.NpcUser == 0 && (transfer.Status == "reserved" || transfer.Status == "committed"))
                {
                    ZDO recruit = PersistentVikings().SingleOrDefault(z => z.GetLong("vnpc_uid") == transfer.Worker && z.GetString("rb_specialist_guild", "") == "greenward");
                    if (recruit != null) ObjectIdentity(answer, recruit);
                }
                answer.Message = transfer.Status == "committed" ? $"Greenward woodcutter hired for {transfer.Price} Coins. Assign a home, provide an axe and fund wages." : transfer.Status == "cancelled" ? "Hire cancelled; no Coins were spent." : "Recruit reserved; completing your saved payment.";
            }
            catch (Exception exception)
            {
                answer.Message = exception.GetBaseException().Message;
                // With a ledger entry under this Id the status is waiting, and the client keeps
                // its receipt and retries; only requests with no entry are rejected and audited.
                answer.Status = book.Transfers.ContainsKey(request.Id) ? "waiting" : "rejected";
                if (answer.Status == "rejected") Plugin.Audit("hire-denied", new { worker = request.Worker, character = owner, operation = request.Op, reason = answer.Message });
            }
            return answer;
        }

        static bool MatchesIntent(ZDO zdo, string id, string epoch, long character)
        {
            // Compares the three intent stamps; missing values default to empty strings and 0.
            return zdo.GetString(Intent, "") == id && zdo.GetString(EpochKey, "") == epoch && zdo.GetLong(OwnerKey, 0L) == character;
        }

        static bool SavedHire(ZDO zdo, HireTransfer transfer, string epoch)
        {
            // Requires the intent stamps, the receipt key, the owner, a hire time, a paid day of
            // at least 0, the worker flag and a jobs value equal to the exact string checked here.
            return zdo != null && MatchesIntent(zdo, transfer.Id, epoch, transfer.Character) &&
                   zdo.GetString(ReceiptKey, "") == transfer.Id && zdo.GetLong("vnpc_owner_id") == transfer.Character &&
                   zdo.GetLong("vnpc_hired_at") > 0 && zdo.GetInt("vnpc_paid_day", -1) >= 0 && zdo.GetBool("vnpc_worker") &&
                   zdo.GetString("vnpc_jobs", "") == "1";
        }

        /// <summary>
        /// Applies a hire idempotently on the NPC's owning machine: it stamps the intent, runs the
        /// hire and job RPCs under a permit, checks the result and writes ReceiptKey last. Each
        /// failure throws a waiting message for the caller to retry.
        /// </summary>
        static void ApplyEmployment(ValheimNpc.VikingNpc worker, string id, string epoch, long character, string name)
        {
            ZDO zdo = worker.NetView.GetZDO();
            if (!worker.NetView.IsOwner()) throw new InvalidOperationException("Waiting for the woodcutter to synchronize.");
            if (worker.IsHired() && (!MatchesIntent(zdo, id, epoch, character) || worker.GetOwnerId() != character))
                throw new InvalidOperationException("This worker belongs to a different employment record.");
            // An NPC that is already hired under this intent and receipt returns without sending
            // the RPCs again.
            if (MatchesIntent(zdo, id, epoch, character) && zdo.GetString(ReceiptKey, "") == id && worker.IsHired()) return;
            zdo.Set(Intent, id);
            zdo.Set(EpochKey, epoch);
            zdo.Set(OwnerKey, character);
            // The permit lets AuthorizedRpc accept the hire and job RPCs issued inside the lambda,
            // and only for this character.
            Permit(worker, character, () =>
            {
                if (!worker.IsHired()) ChapterRuntime.Call(worker, "RPC_Hire", ZDOMan.GetSessionID(), character, name, 0, 0L);
                if (!worker.IsHired() || worker.GetOwnerId() != character) throw new InvalidOperationException("The woodcutter has not accepted the hire yet.");
                // Jobs are set only when woodcutting is missing or other jobs exist, so the NPC
                // always ends with exactly one job.
                if (!worker.HasJob(VikingJob.Woodcutting) || worker.GetJobs().Count != 1)
                    ChapterRuntime.Call(worker, "RPC_SetJobs", ZDOMan.GetSessionID(), character, ((int)VikingJob.Woodcutting).ToString());
            });
            if (!worker.IsWorker() || !worker.HasJob(VikingJob.Woodcutting) || worker.GetJobs().Count != 1) throw new InvalidOperationException("Waiting for the woodcutting assignment.");
            // Written only after the job check passes, so SavedHire can be true only for a fully
            // applied hire.
            zdo.Set(ReceiptKey, id);
        }

        static void ApplyApprovedHire(Answer answer, Receipt receipt)
        {
            Player player = Player.m_localPlayer;
            // Runs only on a non-server client holding a debited receipt whose epoch and character
            // match the answer, and only when the answer carries the recruit identity and the
            // employer name.
            if (ZNet.instance.IsServer() || player == null || player.IsDead() || receipt.Phase != "debited" || receipt.Epoch != answer.Epoch || receipt.Character != player.GetPlayerID() ||
                answer.NpcUser == 0 || answer.NpcId == 0 || string.IsNullOrEmpty(answer.EmployerName)) return;
            var instance = ZNetScene.instance.FindInstance(new ZDOID(answer.NpcUser, answer.NpcId));
            VikingNpc worker = instance?.GetComponent<ValheimNpc.VikingNpc>();
            // While the recruit is not loaded, not owned here or does not match, the ZDO is
            // requested and the method returns; Tick's next commit retry gives another chance.
            if (worker == null || Uid(worker) != receipt.Worker || !Plugin.Tagged(worker) || !worker.NetView.IsOwner()) { ZDOMan.instance.RequestZDO(new ZDOID(answer.NpcUser, answer.NpcId)); return; }
            if (!worker.IsHired() && !Eligible(worker)) return;
            // Scoped with finally, so the client-side RPC authorization lasts only for this one
            // ApplyEmployment call.
            ownerApproval = receipt;
            try { ApplyEmployment(worker, receipt.Id, receipt.Epoch, receipt.Character, answer.EmployerName); }
            finally { ownerApproval = null; }
        }

        static void Own(ValheimNpc.VikingNpc worker)
        {
            // Throws with a waiting message when the claim has not taken effect yet, so Handle
            // answers waiting and the commit is retried.
            worker.NetView.ClaimOwnership();
            if (!worker.NetView.IsOwner()) throw new InvalidOperationException("Waiting for the server to own this recruit. Your saved payment will not be repeated.");
        }

        static void Permit(ValheimNpc.VikingNpc worker, long owner, Action mutation)
        {
            // The finally block removes the permit even when the mutation throws, so an
            // authorization never outlives the call.
            Plugin.Permits.Add(worker, owner);
            try { mutation(); }
            finally { Plugin.Permits.Remove(worker); }
        }

        internal static bool AuthorizedRpc(ValheimNpc.VikingNpc worker, long sender, long owner)
        {
            // Needs a locally issued RPC on a worker owned here with a matching permit. The server
            // needs nothing more; a client also needs the current ownerApproval to name this owner
            // and worker and to be played by that owner.
            return ZNet.instance != null && Plugin.TestWorld && Plugin.VersionsValid && sender == ZDOMan.GetSessionID() &&
                worker.NetView.IsOwner() && Plugin.Permits.TryGetValue(worker, out long permitted) && permitted == owner &&
                (ZNet.instance.IsServer() || (ownerApproval != null && ownerApproval.Character == owner && ownerApproval.Worker == Uid(worker) &&
                    Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == owner));
        }

        internal static bool Employer(ValheimNpc.VikingNpc worker, long sender, long owner)
        {
            // The worker must already be hired by the claimed owner; every other check depends on
            // who sent the request.
            if (ZNet.instance == null || !Plugin.TestWorld || !Plugin.VersionsValid || worker == null || worker.NetView?.IsValid() != true || !worker.IsHired() || owner == 0 || worker.GetOwnerId() != owner) return false;
            // A local request must come from the living local player whose ID is the owner.
            if (sender == ZDOMan.GetSessionID()) return Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetPlayerID() == owner;
            if (ZNet.instance.IsServer())
            {
                ZNetPeer p = ZNet.instance.GetPeer(sender);
                ZDO z = p == null || !p.IsReady() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                // On the server, a remote sender must be ready and own a living character ZDO with
                // the owner's player ID.
                return z != null && z.GetOwner() == sender && z.GetLong(ZDOVars.s_playerID, 0L) == owner && !z.GetBool(ZDOVars.s_dead, false);
            }
            // Elsewhere the sender must own the ZNetView ZDO of some living player with the
            // owner's ID.
            return Player.GetAllPlayers().Any(p => p != null && !p.IsDead() && p.GetPlayerID() == owner && p.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() == sender);
        }

        internal static bool WorkOrder(ValheimNpc.VikingNpc worker, Player player, bool supported)
        {
            // Only the local player who employs the worker may give orders; unsupported jobs are
            // refused with an explanation.
            if (player == null || player != Player.m_localPlayer || !Employer(worker, ZDOMan.GetSessionID(), player.GetPlayerID())) return false;
            if (!supported) { Say("Greenward specialists can woodcut or take a work break; other guild jobs require their own specialists."); return false; }
            return true;
        }

        static void Receive(Answer answer)
        {
            if (answer == null) return;
            // Referral answers are shown only for this world and character, and never touch the
            // receipt.
            if (answer.Status == "referral" && answer.Worker == 0)
            {
                if (ZNet.instance != null && answer.World == ZNet.instance.GetWorldUID() && Player.m_localPlayer?.GetPlayerID() == answer.Character)
                {
                    ReferralMessage = answer.Message;
                    Plugin.Say(Player.m_localPlayer, answer.Message);
                }
                return;
            }
            var receipt = Current();
            // Answers for any other receipt or with an unrecorded price are ignored silently, so
            // late or duplicate replies change nothing.
            if (receipt == null || answer.World != receipt.World || answer.Character != receipt.Character ||
                answer.Worker != receipt.Worker || answer.Id != receipt.Id || !HiringPolicy.RecordedPrice(answer.Price)) return;
            // Once the receipt holds an epoch, an answer with another epoch stops processing; the
            // receipt keeps its phase.
            if (!string.IsNullOrEmpty(receipt.Epoch) && receipt.Epoch != answer.Epoch)
            {
                Say("Hiring ledger changed. Keep the matched character/world saves for recovery.");
                return;
            }
            if (answer.NpcUser != 0 && answer.NpcId != 0)
            {
                var target = new ZDOID(answer.NpcUser, answer.NpcId);
                // Requests the recruit's ZDO early so it is present by the time owner-apply or
                // commit needs it.
                if (ZDOMan.instance.GetZDO(target) == null) ZDOMan.instance.RequestZDO(target);
            }
            // A commit before payment or a cancel after payment contradicts the saved receipt, so
            // the receipt moves to the "review" phase and no further requests are sent.
            if ((answer.Status == "committed" && receipt.Phase != "debited" && receipt.Phase != "finished") || (answer.Status == "cancelled" && receipt.Phase == "debited"))
            {
                receipt.Phase = "review";
                Store(receipt);
                ContributionNetwork.SaveCharacter();
                Say("Character and worker payment records disagree. No second fee will be charged; keep matched saves for review.");
                return;
            }
            // A price change before payment cancels the request; after payment it moves to the
            // "review" phase. Example: a receipt at 100 with a reserved answer at 120 while still
            // requested becomes cancel.
            if (answer.Price != receipt.Price && (answer.Status == "reserved" || answer.Status == "owner-apply" || answer.Status == "committed"))
            {
                if (answer.Status == "reserved" && receipt.Phase == "requested")
                {
                    receipt.Failure = "The hiring quote changed. Speak to the applicant for a new quote.";
                    receipt.Epoch = answer.Epoch;
                    receipt.Phase = "cancel";
                    Store(receipt);
                    if (ContributionNetwork.SaveCharacter()) Send(receipt);
                }
                else
                {
                    receipt.Phase = "review";
                    Store(receipt);
                    ContributionNetwork.SaveCharacter();
                    Say("The recorded fee disagrees with the paid receipt. Keep the matched saves for review.");
                }
                return;
            }
            if (answer.Status == "owner-apply")
            {
                ApplyApprovedHire(answer, receipt);
                return;
            }
            // This is the only place Coins leave the inventory; it runs once, because the phase
            // moves past requested right after.
            if (answer.Status == "reserved" && receipt.Phase == "requested")
            {
                // A reserved answer must carry a "N"-format GUID epoch; otherwise it is ignored
                // and the next Tick resends reserve.
                if (!Guid.TryParseExact(answer.Epoch, "N", out _)) return;
                receipt.Epoch = answer.Epoch;
                Player player = Player.m_localPlayer;
                Inventory inventory = player.GetInventory();
                int coins = inventory.CountItems("$item_coins");
                // Conditions are checked again at payment time, because coins, life or reputation
                // may have changed since the request.
                if (player.IsDead() || coins < receipt.Price || Trust(player) < 0)
                {
                    receipt.Failure = player.IsDead() ? "Your character died before payment" : coins < receipt.Price ? $"You need {receipt.Price} Coins" : "Resolve your outstanding reputation problems";
                    receipt.Phase = "cancel";
                    Store(receipt);
                    if (ContributionNetwork.SaveCharacter()) Send(receipt);

                    return;
                }
                // The receipt moves to debited right after removal, so no later path charges the
                // fee a second time.
                inventory.RemoveItem("$item_coins", receipt.Price);
                receipt.Phase = "debited";
                Store(receipt);
                // Removal must be exact: with 150 coins and a price of 100, exactly 50 must
                // remain, or the receipt moves to the "review" phase.
                if (inventory.CountItems("$item_coins") != coins - receipt.Price)
                {
                    receipt.Phase = "review";
                    Store(receipt);
                    ContributionNetwork.SaveCharacter();
                    throw new InvalidOperationException("Coin removal was not exact. Retain the matched character save for review.");
                }
                // Commit is sent only after the debited receipt is saved; otherwise Tick resumes
                // it after a successful save.
                if (!ContributionNetwork.SaveCharacter()) { Say("Payment is held until your character saves successfully. No second fee will be charged."); return; }
                Send(receipt);
                return;
            }
            // A rejection before payment becomes a cancel, so the server closes its side and no
            // Coins are spent.
            if (answer.Status == "rejected" && receipt.Phase == "requested")
            {
                receipt.Failure = answer.Message;
                receipt.Phase = "cancel";
                Store(receipt);
                Say(answer.Message + " Closing the unspent request…");
                if (ContributionNetwork.SaveCharacter()) Send(receipt);
                return;
            }
            if (answer.Status == "committed" || answer.Status == "cancelled")
            {
                // A finished receipt is cleared only after a successful save; otherwise Tick
                // clears it later.
                receipt.Phase = "finished";
                Store(receipt);
                if (ContributionNetwork.SaveCharacter()) Clear(receipt);
                Say(answer.Status == "cancelled" && !string.IsNullOrEmpty(receipt.Failure) ? receipt.Failure + " No Coins were spent." : answer.Message);
                return;
            }
            // Other statuses, such as waiting or reserved after payment, only show the message and
            // leave the receipt for Tick to resend.
            Say(answer.Message);
        }
    }
}
