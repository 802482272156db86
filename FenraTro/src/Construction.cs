/*
 * Moves a player's carried materials into shared town projects or a settlement treasury so that a
 * crash or lost packet never takes or credits them twice. The client keeps a receipt in the
 * character's custom data and moves it through phases (requested, then debited or cancel, then
 * finished, or review), saving the character before each network step. The server keeps a matching
 * transfer in the chapter's contribution book. Begin creates a receipt, Send turns its phase into
 * a reserve, commit or cancel request, Handle applies that request to the ledger, and Receive
 * advances the receipt from the answer. Tick resends the stored receipt every three seconds until
 * it is finished or frozen for review.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TravsServerNPCs.Server;
using UnityEngine;
using ValheimNpc;

namespace FenraTro
{
    internal static class ContributionNetwork
    {
        /// <summary>
        /// Message from client to server; Epoch stays empty until a reservation answer has given
        /// the client one.
        /// </summary>
        private sealed class Request { public long World; public string Epoch; public string Id, Op, Target, Resource; public int Amount; }
        /// <summary>
        /// Server reply; Epoch is the ledger epoch the server currently holds and Character is the
        /// owner the server resolved for the sender.
        /// </summary>
        private sealed class Answer { public long World, Character; public string Epoch, Id, Status, Target, Resource, Message; public int Amount; }
        /// <summary>
        /// Record kept in the character profile; Requested is what the client offered and Amount is
        /// what the server reserved and the client removed.
        /// </summary>
        private sealed class Receipt { public long World, Character; public string Epoch, Id, Phase, Target, Resource, CancelReason; public int Requested, Amount; }
        private static CustomRPC rpc;
        /// <summary>
        /// Unscaled time before which Tick does nothing; setting it to zero makes the next Tick
        /// retry at once.
        /// </summary>
        private static float next;
        /// <summary>
        /// Last request time per sender peer, used to drop requests that arrive less than 0.25 s
        /// apart.
        /// </summary>
        private static readonly Dictionary<long, float> received = new Dictionary<long, float>();
        /// <summary>
        /// Last status text for the player; Tick may overwrite it without printing it.
        /// </summary>
        internal static string Message;
        private static long ServerPeer => (long)AccessTools.Method(typeof(ZRoutedRpc),"GetServerPeerID",null,null).Invoke(ZRoutedRpc.instance,null);
        /// <summary>
        /// The receipt key includes the world UID, so a character holds at most one open receipt
        /// per world.
        /// </summary>
        private static string Key => "FenraTro.Contribution." + ZNet.instance.GetWorldUID();
        internal static void Register() => rpc = NetworkManager.Instance.AddRPC("RB_Contribution_v1", ServerReceive, ClientReceive);
        /// <summary>
        /// Called when no world is loaded; clears the retry timer, the throttle table and the
        /// status text.
        /// </summary>
        internal static void Reset(){ next=0; received.Clear(); Message=null; }
        /// <summary>
        /// Returns the stored receipt for this world, or null when there is none or no player or
        /// network is loaded.
        /// </summary>
        private static Receipt Current()
        {
            if(Player.m_localPlayer==null || ZNet.instance==null) return null;
            string json; return !Player.m_localPlayer.m_customData.TryGetValue(Key,out json)?null:Newtonsoft.Json.JsonConvert.DeserializeObject<Receipt>(json);
        }
        /// <summary>
        /// Offers the smaller of the project cap and the matching items carried; for example, a cap
        /// of 50 with 30 carried requests 30. The receipt is stored and saved before anything is
        /// sent, so Tick can resend it after a crash, and nothing is removed from the inventory
        /// here.
        /// </summary>
        internal static void Begin(string target, string resource)
        {
            if(!Plugin.TestWorld || !Plugin.VersionsValid || Player.m_localPlayer==null || Player.m_localPlayer.IsDead()) return;
            // Only one receipt is allowed at a time; clearing next makes Tick resend the existing
            // one right away.
            if(Current()!=null){ Say("Your previous contribution is still being reconciled. "+Message); next=0; return; }
            // Unless ChapterRuntime.Host is set, the server's story view must report contribution
            // protocol 1.
            if(!ChapterRuntime.Host && StoryNetwork.View?.ContributionProtocol!=1){ Say("Waiting for the server's contribution service. Both sides need the same companion version."); return; }
            int cap=ContributionRules.Cap(target,resource); var def=ObjectDB.instance.GetItemPrefab(resource)?.GetComponent<ItemDrop>();
            if(cap==0||def==null) return;
            int requested=Math.Min(cap,Player.m_localPlayer.GetInventory().CountItems(def.m_itemData.m_shared.m_name,-1,true));
            if(!ContributionRules.ValidAmount(target,resource,requested)){ Say("You do not have the required materials."); return; }
            Receipt receipt=new Receipt{World=ZNet.instance.GetWorldUID(),Character=Player.m_localPlayer.GetPlayerID(),Id=Guid.NewGuid().ToString("N"),Phase="requested",Target=target,Resource=resource,Requested=requested};
            Store(receipt);
            // On a failed save the receipt stays in memory, and Tick keeps retrying the save and
            // then the request.
            if(!SaveCharacter()){ Say("Character save failed; your materials have not been spent. Resolve saving before continuing."); return; }
            Say("Checking the shared project…"); Send(receipt);
        }
        /// <summary>
        /// Retry loop: every three unscaled seconds it resends the stored receipt, so play resumes
        /// from the saved phase. Handle answers a repeated Id with the transfer's current state.
        /// </summary>
        internal static void Tick()
        {
            if(ZNet.instance==null || !Plugin.TestWorld){ Reset(); return; }
            if(Player.m_localPlayer==null || Time.unscaledTime<next) return;
            next=Time.unscaledTime+3f;
            try
            {
                var receipt=Current(); if(receipt==null) return;
                // A receipt from another world or character is never sent; the catch turns it into
                // a review message.
                if(receipt.World!=ZNet.instance.GetWorldUID() || receipt.Character!=Player.m_localPlayer.GetPlayerID()) throw new InvalidOperationException("Contribution belongs to another character/world; use the matched save.");
                // Review is terminal here: the receipt is kept but never sent again.
                if(receipt.Phase=="review"){ Message="Inventory transfer needs matched-save review; no further debit or credit will occur."; return; }
                if(!SaveCharacter()){ Say("Contribution paused because the character could not be saved."); return; }
                // A finished receipt is removed only after that removal saves; if the save fails,
                // the receipt is written back and removal is retried.
                if(receipt.Phase=="finished"){ Player.m_localPlayer.m_customData.Remove(Key); if(!SaveCharacter()) Store(receipt); return; }
                Send(receipt);
            }
            catch(Exception ex){ Message="Contribution needs review: "+ex.GetBaseException().Message; }
        }
        private static void Store(Receipt receipt)=>Player.m_localPlayer.m_customData[Key]=Newtonsoft.Json.JsonConvert.SerializeObject(receipt);
        /// <summary>
        /// Returns true only when the postfix saw a save of the active profile during this call and
        /// that save succeeded. Checking limits the postfix to this window and is cleared even if
        /// saving throws.
        /// </summary>
        internal static bool SaveCharacter()
        {
            ContributionProfileSavePatch.Seen=false; ContributionProfileSavePatch.Ok=false; ContributionProfileSavePatch.Checking=true;
            try{ Game.instance.SavePlayerProfile(false,false); return ContributionProfileSavePatch.Seen&&ContributionProfileSavePatch.Ok; } finally { ContributionProfileSavePatch.Checking=false; }
        }
        private static void Say(string text){ Message=text; Plugin.Say(Player.m_localPlayer,text); }
        /// <summary>
        /// Maps the phase to an operation: debited commits, cancel cancels, and anything else
        /// (requested) reserves. On the server itself, the request is handled at once with the
        /// local context and no network round trip.
        /// </summary>
        private static void Send(Receipt receipt)
        {
            var request=new Request{World=receipt.World,Epoch=receipt.Epoch,Id=receipt.Id,Target=receipt.Target,Resource=receipt.Resource,Amount=receipt.Requested,Op=receipt.Phase=="debited"?"commit":receipt.Phase=="cancel"?"cancel":"reserve"};
            if(ZNet.instance.IsServer()) Receive(Handle(TravBridge.Context(),request));
            else { var pkg=new ZPackage(); pkg.Write(Newtonsoft.Json.JsonConvert.SerializeObject(request)); rpc.SendPackage(ServerPeer,pkg); }
        }
        /// <summary>
        /// Drops oversized packets and requests less than 0.25 s apart per sender, and resolves the
        /// sender to a story context. It replies only when Handle returns an answer; otherwise the
        /// client's Tick resends later.
        /// </summary>
        private static IEnumerator ServerReceive(long sender, ZPackage pkg)
        {
            if(!StoryService.Ready || pkg.Size()>2048) yield break;
            float last; if(received.TryGetValue(sender,out last) && Time.unscaledTime-last<.25f) yield break; received[sender]=Time.unscaledTime;
            Answer answer=null;
            try
            {
                var req=Newtonsoft.Json.JsonConvert.DeserializeObject<Request>(pkg.ReadString());
                answer=Handle(TravBridge.Call(TravBridge.Host,"Resolve",sender),req);
            }
            catch(Exception ex){ Plugin.Instance.LogWarning("Contribution request rejected: "+ex.GetBaseException().Message); }
            if(answer!=null){ var reply=new ZPackage(); reply.Write(Newtonsoft.Json.JsonConvert.SerializeObject(answer)); rpc.SendPackage(sender,reply); }
        }
        private static IEnumerator ClientReceive(long sender, ZPackage pkg)
        {
            // Answers are accepted only on a client and only from the server peer.
            if(ZNet.instance==null || ZNet.instance.IsServer() || sender!=ServerPeer || pkg.Size()>4096) yield break;
            try{ Receive(Newtonsoft.Json.JsonConvert.DeserializeObject<Answer>(pkg.ReadString())); }
            catch(Exception ex){ Say("Contribution paused: "+ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Applies one request to the chapter's contribution book and answers with the transfer's
        /// status, so repeated requests for the same Id return the same result. Any exception
        /// becomes the answer message, with status waiting if the Id is already recorded and
        /// rejected otherwise.
        /// </summary>
        private static Answer Handle(object ctx,Request request)
        {
            // No reply for an invalid context, another world, an Id that is not 32 hex digits, or
            // a position that cannot be resolved.
            if(!StoryService.Valid(ctx) || request==null || request.World!=ZNet.instance.GetWorldUID() || !Guid.TryParseExact(request.Id,"N",out _) || !StoryService.Position(ctx,out var where,out var owner)) return null;
            var chapter=ChapterRuntime.Current; var state=chapter.State; var book=state.Deposits; string player=StoryService.Key(ctx);
            // Status starts as rejected and is replaced only after the request has been applied.
            var answer=new Answer{World=request.World,Epoch=book.Epoch,Character=owner,Id=request.Id,Target=request.Target,Resource=request.Resource,Status="rejected"};
            try
            {
                if(request.Op!="reserve"&&request.Op!="commit"&&request.Op!="cancel") throw new InvalidOperationException("Unknown contribution operation.");
                // An empty epoch marks a first request; once a client holds an epoch, it must
                // match the book's epoch.
                if(!string.IsNullOrEmpty(request.Epoch)&&request.Epoch!=book.Epoch) throw new InvalidOperationException("The server ledger changed; restore or review the matched character/world backup.");
                ContributionTransfer transfer;
                if(book.Transfers.TryGetValue(request.Id,out transfer))
                {
                    // A known Id must repeat exactly the same player, character, target, resource
                    // and requested amount.
                    if(transfer.Player!= player||transfer.Character!=owner||transfer.Target!=request.Target||transfer.Resource!=request.Resource||transfer.Requested!=request.Amount) throw new InvalidOperationException("Contribution identity mismatch.");
                }
                else
                {
                    // Commit is refused for an unknown Id; a cancel for an unknown Id is recorded
                    // so that the Id is closed.
                    if(request.Op!="reserve" && request.Op!="cancel") throw new InvalidOperationException("The server has no reservation for this payment. Keep the matched character save for recovery.");
                    if(!ContributionRules.ValidAmount(request.Target,request.Resource,request.Amount)) throw new InvalidOperationException("Invalid contribution amount.");
                    if(request.Op=="cancel")
                        transfer=ContributionRules.Cancel(state,request.Id,player,owner,request.Target,request.Resource,request.Amount);
                    else
                    {
                        // The book stops accepting new Ids at ReceiptLimit, and each player and
                        // character may have only one pending transfer.
                        if(book.Transfers.Count>=ContributionRules.ReceiptLimit || book.Transfers.Values.Any(t=>ContributionRules.Pending(t)&&t.Player==player&&t.Character==owner)) throw new InvalidOperationException("Finish the pending contribution or review the full ledger first.");
                        CheckProject(ctx,where,owner,request.Target,request.Resource);
                        Container treasury=request.Target=="treasury"?Treasury(owner,where):null;
                        if(treasury!=null)
                        {
                            PrepareContainer(treasury);
                            // Each treasury container gets a persistent identity in its ZDO so a
                            // later commit can find it again. A newly assigned identity is saved
                            // with the world before the reservation is recorded.
                            var zdo=treasury.GetComponent<ZNetView>().GetZDO(); string id=zdo.GetString("rb_treasury_identity","");
                            bool created=id=="";
                            if(created){ id=Guid.NewGuid().ToString("N"); zdo.Set("rb_treasury_identity",id); }
                            // Only one pending wage delivery is allowed per treasury at a time.
                            if(book.Transfers.Values.Any(t=>ContributionRules.Pending(t)&&t.Treasury==id)) throw new InvalidOperationException("Another wage contribution is being delivered to this treasury. Try again shortly.");
                            // Checks room for a coin stack equal to the requested amount before
                            // reserving.
                            if(!treasury.GetInventory().CanAddItem(Coins(request.Amount),request.Amount)) throw new InvalidOperationException("Make room in the treasury first.");
                            if(created) SaveWorld();
                        }
                        transfer=ContributionRules.Reserve(state,request.Id,player,owner,request.Target,request.Resource,request.Amount);
                        if(treasury!=null) transfer.Treasury=treasury.GetComponent<ZNetView>().GetZDO().GetString("rb_treasury_identity","");
                    }
                    // The new transfer is saved before the answer is built.
                    chapter.Save();
                }
                // Cancel also runs for an Id that already exists, closing a reservation whose
                // items were never removed.
                if(request.Op=="cancel")
                {
                    transfer=ContributionRules.Cancel(state,request.Id,player,owner,request.Target,request.Resource,request.Amount);
                    chapter.Save();
                }
                // Only pending transfers are committed; a repeated commit of a completed transfer
                // just reports its stored status.
                if(request.Op=="commit" && ContributionRules.Pending(transfer))
                {
                    // A commit must carry the exact epoch that came with the reservation.
                    if(request.Epoch!= book.Epoch) throw new InvalidOperationException("Missing reservation epoch.");
                    // Coins are delivered before Commit, so a failed delivery throws and leaves
                    // the transfer pending for a retry.
                    if(transfer.Target=="treasury") DeliverTreasury(chapter,transfer);
                    // Quest credit and the trading-post sign author are applied only when Commit
                    // returns true.
                    if(ContributionRules.Commit(state,transfer,ZNet.instance.GetTime().Ticks))
                    {
                        if(transfer.Target=="trading_post" && string.IsNullOrEmpty(state.B03.SignAuthor)) state.B03.SignAuthor=TradingPostConstruction.ContributorPlatformId(state);
                        // Committed bunkhouse, timber-yard and treasury transfers each credit one
                        // story quest to the player; other targets credit none.
                        string quest=transfer.Target=="bunkhouse"?"rb_02_roof":transfer.Target=="timber_yard"?"rb_08_hearth":transfer.Target=="treasury"?"rb_05_share_burden":null;
                        if(quest!=null) StoryRules.Credit(state.Story,quest,player);
                    }
                }
                chapter.Save();
                // The reported amount comes from the transfer; Receive ignores any reservation
                // above the requested amount.
                answer.Amount=transfer.Amount; answer.Status=transfer.Status;
                // Message by status: committed grove targets with a cost get the grove text, other
                // commits name the amount and resource, then comes the cancel text, and any other
                // status reads as reserved.
                answer.Message=transfer.Status=="committed" && ContributionRules.GroveCost(transfer.Target)>0?"The town committed "+transfer.Amount+" Wood to "+(transfer.Target=="grove:preserve"?"protect the grove.":"replant the grove. Plant three beech saplings at the marked clearing."):transfer.Status=="committed"?"Contributed "+transfer.Amount+" "+transfer.Resource+(transfer.Target=="treasury"?" to your settlement treasury.":" to the shared project."):transfer.Status=="cancelled"?"Contribution cancelled; no materials were spent.":"Contribution reserved; waiting for your saved inventory handoff.";
            }
            catch(Exception ex){ answer.Message=ex.GetBaseException().Message; answer.Status=book.Transfers.ContainsKey(request.Id)?"waiting":"rejected"; }
            return answer;
        }
        /// <summary>
        /// Throws a player-facing reason when the target cannot take this resource now. Grove
        /// choices need the grove quest active and the player at the site or beside the rb_yrsa
        /// NPC. The treasury needs the wage quest. Other buildings need their quest accepted and
        /// unlocked, the building not yet built, and their placement check passed.
        /// </summary>
        private static void CheckProject(object ctx,Vector3 position,long owner,string target,string resource)
        {
            var chapter=ChapterRuntime.Current; var state=chapter.State; var data=StoryService.Data(ctx);
            // A non-null host Pending record blocks every new reservation.
            if(state.Pending!=null) throw new InvalidOperationException("The earlier host contribution needs recovery first.");
            if(ContributionRules.Cap(target,resource)==0) throw new InvalidOperationException("This project does not use that material.");
            if(ContributionRules.GroveCost(target)>0)
            {
                if(!data.ActiveQuests.ContainsKey("rb_07_grove")||!StoryRules.Unlocked(state.Story,"rb_07_grove")||StoryRules.Done(state.Story,"rb_07_grove")) throw new InvalidOperationException("Accept The Grove's Price from Yrsa before choosing for the town.");
                if(Vector3.Distance(position,chapter.Site)>15f&&!StoryService.Near(ctx,"rb_yrsa")) throw new InvalidOperationException("Choose at the marked clearing or beside Yrsa.");
                return;
            }
            if(target=="treasury"){ if(!StoryRules.Unlocked(state.Story,"rb_05_share_burden")||(!data.ActiveQuests.ContainsKey("rb_05_share_burden")&&!StoryRules.Done(state.Story,"rb_05_share_burden"))) throw new InvalidOperationException("Join the worker briefing before funding wages."); return; }
            string builtProject=ChapterRules.BuiltProject(state,target); if(builtProject!=null) throw new InvalidOperationException(builtProject+" is already built. You can keep your materials.");
            string quest=target=="bunkhouse"?"rb_02_roof":target=="timber_yard"?"rb_08_hearth":target=="trading_post"?"rb_b03_trading_post":"rb_b05_greenward_station";
            // A bunkhouse whose legacy build and quest are complete skips the active-quest
            // requirement.
            bool archived=target=="bunkhouse" && state.B04.LegacyCompleted && StoryRules.Done(state.Story,quest);
            if(!archived && !data.ActiveQuests.ContainsKey(quest)) throw new InvalidOperationException("Accept this town project from its NPC before contributing.");
            if(target=="bunkhouse"||target=="timber_yard"){ if(!StoryRules.Unlocked(state.Story,quest)) throw new InvalidOperationException("This world has not unlocked that project."); }
            else if(!StoryRules.Done(state.Story,target=="trading_post"?"rb_02_roof":"rb_03_charter")) throw new InvalidOperationException("The world has not unlocked this building.");
            if(target=="bunkhouse"){ if(!BunkhouseConstruction.MayContribute(chapter,position)) throw new InvalidOperationException(state.B04.Problem); }
            else if(target=="trading_post"){ if(!TradingPostConstruction.MayContribute(chapter,position)) throw new InvalidOperationException(state.B03.Problem); }
            else if(target=="greenward_station"){ if(!GreenwardConstruction.MayContribute(chapter,position)) throw new InvalidOperationException(state.B05.Problem); }
            else
            {
                if(!chapter.PrepareYard()) throw new InvalidOperationException("Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent.");
                if(Vector3.Distance(position,chapter.Yard)>60f) throw new InvalidOperationException("Move within 60 m of the timber yard before contributing.");
            }
            // The timber yard also needs the area around the yard position loaded.
            if(target=="timber_yard"&&!SettlementPresence.Loaded(chapter.Yard)) throw new InvalidOperationException("The timber-yard area is still loading. No materials were spent.");
        }
        /// <summary>
        /// Builds one Coins item whose stack is the full amount; it is used both for the room check
        /// and for the delivery.
        /// </summary>
        private static ItemDrop.ItemData Coins(int amount)
        {
            var prefab=ObjectDB.instance.GetItemPrefab("Coins");
            var data=prefab.GetComponent<ItemDrop>().m_itemData.Clone(); data.m_dropPrefab=prefab; data.m_stack=amount; return data;
        }
        /// <summary>
        /// Searches hired, non-trader woodcutter NPCs owned by this character and returns the first
        /// of their treasuries within 60 m. Throws when none matches.
        /// </summary>
        private static Container Treasury(long owner,Vector3 position)
        {
            foreach(var npc in VikingNpc.All.Where(n=>n!=null && n.NetView.IsValid() && n.IsHired() && n.GetOwnerId()==owner && n.HasJob(VikingJob.Woodcutting) && !n.IsTrader()))
            {
                var list=(System.Collections.Generic.List<Container>)ChapterRuntime.Call(npc,"MyTreasury");
                var match=list.FirstOrDefault(c=>c!=null && Vector3.Distance(position,c.transform.position)<=60f); if(match!=null) return match;
            }
            throw new InvalidOperationException("Assign your woodcutter to a settlement with a treasury, then move within 60 m of it.");
        }
        /// <summary>
        /// Refuses a container that is unloaded or open, takes ZDO ownership so this peer can write
        /// its inventory, and reloads the inventory through Container.Load.
        /// </summary>
        private static void PrepareContainer(Container treasury)
        { 
            var view=treasury.GetComponent<ZNetView>(); if(view==null||!view.IsValid()) throw new InvalidOperationException("Treasury is not loaded.");
            if(treasury.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse)!=0) throw new InvalidOperationException("Close the treasury before delivering wages.");
            view.ClaimOwnership(); if(!view.IsOwner()) throw new InvalidOperationException("Waiting for server ownership of the treasury.");
            AccessTools.Method(typeof(Container),"Load",null,null).Invoke(treasury,null);
        }
        /// <summary>
        /// The container's rb_treasury_receipt marks a finished delivery. Otherwise the inventory
        /// is snapshotted into Before, and the transfer is set to applying and saved before coins
        /// are added. On a retry in the applying state, an unchanged snapshot means the coins were
        /// never added, so delivery repeats; a changed snapshot stops for review.
        /// </summary>
        private static void DeliverTreasury(ChapterRuntime chapter,ContributionTransfer transfer)
        {
            // SingleOrDefault throws if two loaded containers share the identity; the catch in
            // Handle reports it.
            var treasury=UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).SingleOrDefault(c=>c.GetComponent<ZNetView>()?.GetZDO()?.GetString("rb_treasury_identity","")==transfer.Treasury);
            if(treasury==null) throw new InvalidOperationException("Return to the treasury to finish your saved wage contribution.");
            PrepareContainer(treasury); var zdo=treasury.GetComponent<ZNetView>().GetZDO();
            // Already delivered: only the world save is repeated so the commit can complete.
            if(zdo.GetString("rb_treasury_receipt","")==transfer.Id){ SaveWorld(); return; }
            Inventory inventory=treasury.GetInventory(); Func<string> snapshot=()=>{ var package=new ZPackage(); inventory.Save(package); return Convert.ToBase64String(package.GetArray()); };
            if(transfer.Status=="applying" && snapshot()!=transfer.Before) throw new InvalidOperationException("Interrupted treasury delivery needs a matched-save review. Your saved payment will not be repeated.");
            if(!inventory.CanAddItem(Coins(transfer.Amount),transfer.Amount)) throw new InvalidOperationException("Make room in the treasury to finish your saved contribution.");
            // Saving the applying state with its snapshot before AddItem is what lets a retry
            // detect an interrupted delivery.
            transfer.Before=snapshot(); transfer.Status="applying"; chapter.Save();
            if(!inventory.AddItem(Coins(transfer.Amount))) throw new InvalidOperationException("Treasury did not accept Coins; delivery remains pending.");
            // The receipt marker is written after the container save, and SaveWorld throws if the
            // save is not confirmed, which leaves the transfer uncommitted.
            AccessTools.Method(typeof(Container),"Save",null,null).Invoke(treasury,null); zdo.Set("rb_treasury_receipt",transfer.Id); SaveWorld();
        }
        /// <summary>
        /// Forces a world save and throws unless saving has finished and the EndSave postfix
        /// reported a successful write during this call.
        /// </summary>
        internal static void SaveWorld()
        {
            ContributionWorldSavePatch.Seen=false; ContributionWorldSavePatch.Ok=false; ContributionWorldSavePatch.Checking=true;
            try
            {
                ZNet.instance.Save(true,false,false);
                if(ZNet.instance.IsSaving() || !ContributionWorldSavePatch.Seen || !ContributionWorldSavePatch.Ok) throw new InvalidOperationException("Valheim did not confirm the world save. Progress is pending until a successful save.");
            }
            finally { ContributionWorldSavePatch.Checking=false; }
        }
        /// <summary>
        /// Advances the stored receipt from an answer; answers for another world, character, Id,
        /// target or resource are ignored.
        /// </summary>
        private static void Receive(Answer answer)
        {
            var receipt=Current(); if(answer==null||receipt==null||answer.World!=receipt.World||answer.Character!=receipt.Character||answer.Id!=receipt.Id||answer.Target!=receipt.Target||answer.Resource!=receipt.Resource) return;
            if(!string.IsNullOrEmpty(receipt.Epoch)&&receipt.Epoch!=answer.Epoch) { Say("Contribution ledger changed. Keep the matched character/world saves for recovery."); return; }
            // A commit the client never debited, or a cancel after the client removed items, means
            // the two records disagree, so the receipt is frozen in review.
            if(answer.Status=="committed" && receipt.Phase!="debited" && receipt.Phase!="finished" || answer.Status=="cancelled" && receipt.Phase=="debited"){ receipt.Phase="review"; Store(receipt); SaveCharacter(); Say("Character and server payment records disagree. Retain the matched saves for review."); return; }
            if(answer.Status=="reserved" && receipt.Phase=="requested")
            {
                // An invalid amount, an amount above the request, or an epoch that is not a GUID
                // is ignored, and the receipt stays requested for Tick to resend.
                if(!ContributionRules.ValidAmount(receipt.Target,receipt.Resource,answer.Amount) || answer.Amount>receipt.Requested || !Guid.TryParseExact(answer.Epoch,"N",out _)) return;
                receipt.Epoch=answer.Epoch; receipt.Amount=answer.Amount;
                Inventory inventory=Player.m_localPlayer.GetInventory(); ItemDrop.ItemData item=ObjectDB.instance.GetItemPrefab(receipt.Resource).GetComponent<ItemDrop>().m_itemData;
                // The count before removal lets the debit be checked exactly; for example, 30
                // carried with 20 reserved must leave 10.
                int before=inventory.CountItems(item.m_shared.m_name,-1,true);
                if(Player.m_localPlayer.IsDead() || before<receipt.Amount)
                {
                    receipt.CancelReason=Player.m_localPlayer.IsDead()?"Return alive to the project to contribute.":"Bring the reserved quantity of "+receipt.Resource+" to the project.";
                    // A reservation the player cannot pay becomes a cancel, which is sent only
                    // after the cancel phase is saved.
                    receipt.Phase="cancel"; Store(receipt); if(SaveCharacter()) Send(receipt); return;
                }
                // The phase becomes debited together with the removal, so later resends commit
                // instead of reserving again.
                inventory.RemoveItem(item.m_shared.m_name,receipt.Amount,-1,true); receipt.Phase="debited"; Store(receipt);
                if(inventory.CountItems(item.m_shared.m_name,-1,true)!=before-receipt.Amount){ receipt.Phase="review"; Store(receipt); SaveCharacter(); throw new InvalidOperationException("Inventory removal was not exact; retain the matched save for review."); }
                // If the save fails, Tick keeps retrying it and then sends the commit; the items
                // are not removed again because the phase is already debited.
                if(!SaveCharacter()) { Say("Payment is held until the character saves successfully. No second debit will occur."); return; }
                Send(receipt); return;
            }
            if(answer.Status=="rejected" && receipt.Phase=="requested")
            {
                // A rejected first request is closed with an explicit cancel so the server records
                // the Id; the rejection text is kept for the final message.
                receipt.CancelReason=answer.Message; receipt.Phase="cancel"; Store(receipt); Say(answer.Message+" Closing the unspent request…"); if(SaveCharacter()) Send(receipt); return;
            }
            if(answer.Status=="committed" || answer.Status=="cancelled")
            {
                // A committed replant updates the local story view immediately.
                if(answer.Status=="committed" && receipt.Target=="grove:replant" && StoryNetwork.View?.World==receipt.World) { StoryNetwork.View.Grove="replant"; StoryNetwork.View.GroveOrder=receipt.Id; }
                // The receipt is deleted only after its finished phase has been saved; if saving
                // the deletion fails, the receipt is written back and Tick retries.
                receipt.Phase="finished"; Store(receipt); if(SaveCharacter()){ Player.m_localPlayer.m_customData.Remove(Key); if(!SaveCharacter()) Store(receipt); }
                Say(answer.Status=="cancelled" && !string.IsNullOrEmpty(receipt.CancelReason) ? receipt.CancelReason : answer.Message);
                return;
            }
            // Any other answer, such as waiting, leaves the receipt unchanged for Tick to resend.
            Say(answer.Status=="rejected"?"Saved contribution needs matched-save recovery: "+answer.Message:answer.Message);
        }
    }

    [HarmonyPatch(typeof(PlayerProfile),"Save")]
    internal static class ContributionProfileSavePatch
    {
        /// <summary>
        /// SaveCharacter sets Checking around its own save call; outside that window the postfix
        /// ignores saves.
        /// </summary>
        internal static bool Checking,Seen,Ok;
        /// <summary>
        /// Counts only saves of the active game profile; __result is the return value of
        /// PlayerProfile.Save.
        /// </summary>
        private static void Postfix(PlayerProfile __instance,bool __result) { if(Checking && Game.instance!=null && __instance==Game.instance.GetPlayerProfile()){ Seen=true; Ok=__result; } }
    }
    [HarmonyPatch(typeof(SaveSystem),"EndSave")]
    internal static class ContributionWorldSavePatch
    {
        internal static volatile bool Checking,Seen,Ok;
        /// <summary>
        /// Records whether the save system reported a successful write while SaveWorld is checking.
        /// </summary>
        private static void Postfix(bool writeOK) { if(Checking) { Seen=true; Ok=writeOK; } }
    }
}
