/*
 * Runs a test pass of the shared trading-post construction project in one isolated world, through
 * commands that each return an anonymous object describing the outcome. Start saves the player's
 * inventory to a JSON receipt, accepts the quest through the quest service by reflection and hands
 * out fixture materials. Contribute, Blocked, Interrupt, Policy and the access coroutine then
 * probe the build and the server's quest rules. Finish checks the completed post and restores the
 * saved inventory. Every internal command except AccessStatus first calls Lab, and Start and
 * Contribute return Snapshot's report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TravsServerNPCs.Shared;
using UnityEngine;

namespace FenraTro {
	internal static class TradingPostFixtures {
	/// <summary>
	/// Latest status object of the access check, which the coroutine replaces as it finishes and
	/// AccessStatus returns for polling.
	/// </summary>
	static object access;
	/// <summary>
	/// Set by Access and cleared in AccessRun's finally block, so only one access coroutine runs at
	/// a time.
	/// </summary>
	static bool accessBusy;
	/// <summary>
	/// JSON receipt written by Start and read by Finish: the owning player's ID and the inventory
	/// package as Base64.
	/// </summary>
	sealed class InventoryReceipt {
		public long player {get;set;}
		public string bytes {get;set;}
	}

	/// <summary>
	/// Guard used by every command: it throws unless this process is the host, the world is the
	/// named construction copy and the story service is ready.
	/// </summary>
	static ChapterRuntime Lab() {
		if (!(ChapterRuntime.Host && ZNet.instance.GetWorldName()=="RPGTestB04Construction" && StoryService.Ready)) throw new InvalidOperationException("B03 fixtures require the isolated construction copy.");
		return ChapterRuntime.Current;
	}
	/// <summary>
	/// Resolved by name on each use; Start, Finish and Policy call its non-public AcceptInternal
	/// and TurnInInternal through reflection.
	/// </summary>
	static Type Service => AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService");
	/// <summary>
	/// Passing true lets Activator use a non-public constructor; each call yields a fresh effects
	/// object, so a Give list read afterward holds only that call's grants.
	/// </summary>
	static object Effects() => Activator.CreateInstance(AccessTools.TypeByName("TravsServerNPCs.Server.Services.Effects"), true);
	/// <summary>
	/// Splits count into stacks no larger than the prefab's max stack size. For example, 250 with a
	/// max of 50 adds five stacks of 50. Stacks already added stay in the inventory if a later one
	/// does not fit.
	/// </summary>
	static void Add(string prefab,int count) {
		var p=ObjectDB.instance.GetItemPrefab(prefab);
		while (count>0) {
			var item=p.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab=p; item.m_stack=Math.Min(count,item.m_shared.m_maxStackSize); count-=item.m_stack;
			if (!Player.m_localPlayer.GetInventory().AddItem(item)) throw new InvalidOperationException("Fixture inventory is full.");
		}
	}
	internal static object Start() {
		// Refuses to run over any placed or existing pieces, so a real B03 run is never
		// overwritten.
		var chapter=Lab(); if (chapter.State.B03.Placed.Count>0 || TradingPostConstruction.Existing().Count>0) throw new InvalidOperationException("Preserve this existing B03 run.");
		var p=Player.m_localPlayer; var inventory=new ZPackage(); p.GetInventory().Save(inventory);
		// A leftover receipt means an earlier run never reached Finish, and writing a new one
		// would lose that saved inventory.
		string file=Path.Combine(Paths.ConfigPath,"B04Prototype","b03-original-inventory.json"); if (File.Exists(file)) throw new InvalidOperationException("A previous B03 inventory fixture needs review.");
		File.WriteAllText(file,JsonConvert.SerializeObject(new InventoryReceipt{player=p.GetPlayerID(),bytes=Convert.ToBase64String(inventory.GetArray())}));
		// Marks the first two story steps done so the project's shared prerequisite is met.
		foreach (var step in StoryRules.Ids.Take(2)) if (!StoryRules.Done(chapter.State.Story,step)) StoryRules.Complete(chapter.State.Story,step,DateTime.UtcNow);
		// Clears every trace of the quest from the player's record so AcceptInternal sees a fresh
		// player.
		var data=TravBridge.Data(); data.ActiveQuests.Remove("rb_b03_trading_post"); data.CompletedQuests.Remove("rb_b03_trading_post"); data.QuestCompletions.Remove("rb_b03_trading_post");
		var args=new object[]{TravBridge.Context(),ChapterRuntime.GetQuest("rb_b03_trading_post"),Effects(),null};
		// The fourth argument is filled in by the call and holds the refusal reason shown in the
		// exception.
		if (!(bool)AccessTools.Method(Service,"AcceptInternal").Invoke(null,args)) throw new InvalidOperationException("B03 briefing refused: "+args[3]);
		// The inventory is emptied only after the receipt is on disk, then refilled with exactly
		// 250 wood and 1 coal.
		p.m_customData["rb_construction_fixture"]="1"; p.SetGodMode(true); p.GetInventory().RemoveAll(); Add("Wood",250); Add("Coal",1);
		p.transform.position=chapter.Camp+Vector3.left*10+Vector3.up;
		if (!TradingPostConstruction.Prepare(chapter)) throw new InvalidOperationException(chapter.State.B03.Problem);
		Visit(); StoryService.Save(); Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false);
		return Snapshot();
	}
	internal static object Visit() {
		// Stands the player on the ground at a fixed offset (-6, 0, -7) from the anchor, one unit
		// up, keeping them near the plot but off it.
		var point=TradingPostConstruction.Anchor(Lab().State.B03)+new Vector3(-6,0,-7); ZoneSystem.instance.GetGroundHeight(point,out point.y);
		Player.m_localPlayer.transform.position=point+Vector3.up; return point.ToString();
	}
	/// <summary>
	/// Visit runs first so the contribution is made from the standard spot next to the plot.
	/// </summary>
	internal static object Contribute(string resource) { var c=Lab(); Visit(); c.Contribute("trading_post",resource); return Snapshot(); }
	internal static object Blocked() {
		var c=Lab(); var point=TradingPostConstruction.Anchor(c.State.B03)+new Vector3(0,0,2);
		// A floor piece is spawned on the plot to occupy it, and finally destroys it whether the
		// check passes or throws.
		var obstruction=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),point,Quaternion.identity); try {
			// SyncTransforms makes the new collider visible to physics queries in the same frame,
			// before the contribution checks the plot.
			Physics.SyncTransforms(); int before=Player.m_localPlayer.GetInventory().CountItems("$item_wood"); c.Contribute("trading_post","Wood");
			// Passes only if the wood count is unchanged and a Problem was recorded, meaning the
			// plot was checked before any debit.
			if (Player.m_localPlayer.GetInventory().CountItems("$item_wood")!=before || c.State.B03.Problem==null) throw new InvalidOperationException("Occupied plot was not rejected before debit.");
			return new{fixtureOnly=true,occupiedPlotRejectedBeforeDebit=true};
		} finally { ZNetScene.instance.Destroy(obstruction); }
	}
	internal static object Interrupt() {
		var c=Lab(); var state=c.State.B03; if (state.Completed || state.Placed.Count==0) throw new InvalidOperationException("Interrupt a partially built B03 project.");
		// Moves one placed piece into a new Pending list to mimic a piece cut off mid-placement,
		// and saves before the quit.
		var interrupted=state.Placed.First(); state.Placed.Remove(interrupted); state.Pending=new List<string>{interrupted}; c.Save();
		Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false);
		// The result is built before Application.Quit, since the process is closing.
		var result=new{fixtureOnly=true,pending=interrupted,placed=state.Placed.Count,native=TradingPostConstruction.Existing().Count}; Application.Quit(); return result;
	}
	internal static object Finish() {
		var chapter=Lab(); var state=chapter.State.B03; if (!ChapterRules.Complete(chapter.State,"trading_post")) throw new InvalidOperationException("Finish B03 and Brokk's move first.");
		// Single throws unless exactly one NPC carries the rpg_supply profile.
		var broker=UnityEngine.Object.FindObjectsByType<TravsServerNPCs.Npc.NpcComponent>(FindObjectsSortMode.None).Single(n=>n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile","")=="rpg_supply");
		Player.m_localPlayer.transform.position=broker.transform.position+Vector3.back*2;
		var passed=new List<string>();
		// Each passed check adds its label to the list, and the first failure throws with that
		// label.
		void Check(bool ok,string label){ if (!ok) throw new InvalidOperationException("B03 fixture: "+label); passed.Add(label); }
		// Invokes TurnInInternal with no items. When the turn-in succeeds, it also checks that the
		// effects granted nothing.
		bool Turn() {
			var effects=Effects(); var args=new object[]{TravBridge.Context(),ChapterRuntime.GetQuest("rb_b03_trading_post"),new List<ItemRecord>(),effects,null};
			var ok=(bool)AccessTools.Method(Service,"TurnInInternal").Invoke(null,args);
			if (ok) Check(((List<ItemRecord>)AccessTools.Field(effects.GetType(),"Give").GetValue(effects)).Count==0,"side-project recap gives no duplicate gold or items");
			return ok;
		}
		// The first turn-in must succeed and the second must refuse, in this order.
		StoryService.UpdateProgress(TravBridge.Context()); Check(Turn(),"native side-project quest completes"); Check(!Turn(),"duplicate native quest turn-in refuses");
		int wood=Player.m_localPlayer.GetInventory().CountItems("$item_wood"), coal=Player.m_localPlayer.GetInventory().CountItems("$item_coal");
		// With the project complete, both contributions must leave wood and coal counts unchanged.
		chapter.Contribute("trading_post","Wood"); chapter.Contribute("trading_post","Coal");
		Check(Player.m_localPlayer.GetInventory().CountItems("$item_wood")==wood && Player.m_localPlayer.GetInventory().CountItems("$item_coal")==coal,"completed project cannot debit again");
		Check(TradingPostConstruction.Existing().Count==TradingPostConstruction.Plan.pieces.Count,"exactly one tagged blueprint exists");
		// The broker must be within 0.2 of the point (0, 0.1, 0.8) from the anchor.
		Check(Vector3.Distance(broker.transform.position,TradingPostConstruction.Anchor(state)+new Vector3(0,0.1f,0.8f))<0.2f,"existing Brokk stands behind the counter");
		string file=Path.Combine(Paths.ConfigPath,"B04Prototype","b03-original-inventory.json"); var receipt=JsonConvert.DeserializeObject<InventoryReceipt>(File.ReadAllText(file));
		// Refuses to load another character's inventory into this one.
		if (receipt.player!=Player.m_localPlayer.GetPlayerID()) throw new InvalidOperationException("Fixture inventory belongs to another character.");
		// Renaming the receipt with overwrite allowed clears the way for a later Start, whose
		// existence check would otherwise refuse.
		Player.m_localPlayer.GetInventory().Load(new ZPackage(Convert.FromBase64String(receipt.bytes))); File.Move(file,file+".restored",true);
		StoryService.Save(); Game.instance.SavePlayerProfile(true,false); ZNet.instance.Save(true,false,false);
		return new{fixtureOnly=true,passed,originalLabInventoryRestored=true,normalPlayTest=false};
	}
	/// <summary>
	/// Returns the running status at once. The coroutine replaces access with the outcome later.
	/// </summary>
	internal static object Access() { Lab(); if (accessBusy) throw new InvalidOperationException("Access check already running."); accessBusy=true; access=new{running=true}; Plugin.Instance.StartCoroutine(AccessRun()); return access; }
	internal static object AccessStatus() => access;
	internal static object FixPrototypeJamb() {
		var chapter=Lab(); var found=TradingPostConstruction.Existing(); var fixedParts=new List<string>();
		foreach (var part in TradingPostConstruction.Plan.pieces) {
			// Matches the plan piece by prefab and exact grid coordinates (3, 1, 0).
			if (part.prefab=="wood_pole2" && part.x==3 && part.z==0 && part.y==1) {
				var zdo=found[part.id]; var position=TradingPostConstruction.Anchor(chapter.State.B03)+new Vector3(part.x,part.y,part.z);
				// Taking ownership first lets this client write the piece's position and stamp the
				// plan version.
				zdo.SetOwner(ZDOMan.GetSessionID()); zdo.SetPosition(position); zdo.Set("rb_b03_version",TradingPostConstruction.Plan.version);
				// A piece with a loaded instance is moved too, and OnPlaced is invoked through
				// reflection. An unloaded one keeps only the ZDO change.
				var runtime=ZNetScene.instance.FindInstance(zdo.m_uid); if (runtime != null) { runtime.transform.position=position; AccessTools.Method(typeof(WearNTear),"OnPlaced").Invoke(runtime.GetComponent<WearNTear>(),null); }
				fixedParts.Add(part.id);
			}
		}
		Physics.SyncTransforms(); ZNet.instance.Save(true,false,false);
		return new{fixtureOnly=true,prototypeOnly=true,changes=fixedParts};
	}
	static IEnumerator AccessRun() {
		// started keeps the status object set by Access, so finally can tell whether the run
		// replaced it.
		var chapter=Lab(); var player=Player.m_localPlayer; var original=player.transform.position; var found=TradingPostConstruction.Existing(); var passed=new List<string>(); var started=access;
		// Starting with empty arrays lets the finally loop run safely if the lookups below throw.
		Door[] doors={}; int[] states={};
		try {
			doors=new[]{"front_door","delivery_door"}.Select(id=>ZNetScene.instance.FindInstance(found[id].m_uid).GetComponent<Door>()).ToArray();
			states=doors.Select(d=>d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state)).ToArray();
			// Only closed doors (state 0) are opened, with the player placed at each door to
			// interact.
			for (int i=0;i<doors.Length;i++) if (states[i]==0) { player.transform.position=doors[i].transform.position+Vector3.up*.1f; doors[i].Interact(player,false,false); }
			// The two-second wait lets the doors swing open before clearance is tested.
			yield return new WaitForSeconds(2f); Physics.SyncTransforms();
			var anchor=TradingPostConstruction.Anchor(chapter.State.B03);
			foreach (var point in new[]{
				("front entry",new Vector3(0,.15f,-4)),("customer queue",new Vector3(0,.15f,-2)),("left counter aisle",new Vector3(-2.15f,.15f,-.5f)),
				("right counter aisle",new Vector3(2.15f,.15f,-.5f)),("delivery entry",new Vector3(3,.15f,1)),("rear storage",new Vector3(0,.15f,2.5f))}) {
				var check=anchor+point.Item2;
				// A capsule 0.28 in radius from 0.3 to 1.5 above each point stands in for a
				// standing player. Only non-trigger colliders on building pieces count as
				// blockers.
				var blocker=Physics.OverlapCapsule(check+Vector3.up*.3f,check+Vector3.up*1.5f,.28f).Where(c=>!c.isTrigger && c.GetComponentInParent<Piece>()!=null)
					.Select(c=>new{name=c.name,part=c.GetComponentInParent<Piece>().GetComponent<ZNetView>()?.GetZDO()?.GetString("rb_b03_construction")}).ToArray();
				// The first blocked point ends the run with the blocking collider names and
				// construction tags.
				if (blocker.Length>0) { access=new{running=false,ok=false,point=point.Item1,blocked=blocker}; yield break; }
				passed.Add(point.Item1+" has standing-player capsule clearance");
			}
			foreach (var id in new[]{"stock_chest_1","stock_chest_2"}) {
				var container=ZNetScene.instance.FindInstance(found[id].m_uid).GetComponent<Container>(); player.transform.position=container.transform.position+Vector3.forward;
				// A chest that fails to open ends the run. Otherwise the inventory window is
				// hidden before the next chest.
				if (!container.Interact(player,false,false)) { access=new{running=false,ok=false,container=id}; yield break; }
				passed.Add(id+" native interaction opens"); InventoryGui.instance.Hide();
			}
			access=new{running=false,ok=true,fixtureOnly=true,passed,note="Capsule-clearance and native interaction checks, not a normal worker walking simulation."};
		} finally {
			InventoryGui.instance.Hide(); player.transform.position=original;
			// Toggles back only the doors whose state differs from the one recorded at the start.
			for (int i=0;i<doors.Length;i++) if (doors[i]!=null && doors[i].GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state)!=states[i]) doors[i].Interact(player,false,false);
			accessBusy=false;
			// A throw leaves the running status in place, so it is replaced with a failure.
			if (access==started) access=new{running=false,ok=false,error="The access check stopped on an error; see the log."};
		}
	}
	internal static object Policy(bool greenward=false) {
		var chapter=Lab(); var context=TravBridge.Context(); var key=StoryService.Key(context); var original=StoryService.Data(context);
		string quest=greenward?"rb_b05_greenward_station":"rb_b03_trading_post", profile=greenward?"rb_yrsa":"rpg_supply";
		var state=greenward?chapter.State.B05:chapter.State.B03;
		var temporary=new TravsServerNPCs.Server.PlayerData{Name="B03 policy fixture"}; var savedStory=chapter.State.Story;
		bool wasCompleted=state.Completed,wasMoved=state.ServiceMoved,oldTesting=Diagnostics.Testing; var old=Player.m_localPlayer.transform.position;
		var passed=new List<string>(); Diagnostics.Testing=true;
		void Check(bool ok,string label) { if (!ok) throw new InvalidOperationException("B03 policy: "+label); passed.Add(label); }
		// Builds the four-argument AcceptInternal call for a given context, with a new effects
		// object each time.
		object[] Args(object target) => new object[]{target,ChapterRuntime.GetQuest(quest),Effects(),null};
		try {
			// Swaps a blank PlayerData into both the service's table and the context, so checks
			// never touch the real record. The empty WorldStory removes the shared prerequisite.
			StoryService.Players[key]=temporary; AccessTools.Field(context.GetType(),"Data").SetValue(context,temporary); chapter.State.Story=new WorldStory{Migrated=true};
			var denied=Args(context); Check(!(bool)AccessTools.Method(Service,"AcceptInternal").Invoke(null,denied),"server denies project before its shared prerequisite");
			chapter.State.Story=savedStory;
			// A copy of the context's public fields with a new, empty PlayerData stands in for a
			// player who has no bound record.
			var unbound=Activator.CreateInstance(context.GetType(),true);
			foreach (var field in context.GetType().GetFields()) field.SetValue(unbound,field.GetValue(context));
			AccessTools.Field(context.GetType(),"Data").SetValue(unbound,new TravsServerNPCs.Server.PlayerData());
			Check(!(bool)AccessTools.Method(Service,"AcceptInternal").Invoke(null,Args(unbound)),"unbound player record cannot accept the project");
			var late=Args(context); Check((bool)AccessTools.Method(Service,"AcceptInternal").Invoke(null,late),"late personal record needs no personal roof replay or guild rank");
			// Pads the progress list to at least one entry and zeroes it, so the next check can
			// see any change.
			var active=temporary.ActiveQuests[quest]; while (active.Progress.Count<1) active.Progress.Add(0); active.Progress[0]=0;
			// Sends a client-style build event aimed at the quest's reserved objective. It must
			// leave progress at zero.
			state.Completed=false; state.ServiceMoved=false; TravBridge.Call(Service,"Event",new[]{context,new QuestEventRequest{Kind="build",Target="rb_verified_"+quest,Amount=1}});
			Check(active.Progress[0]==0,"client build event cannot fabricate the reserved objective");
			var broker=UnityEngine.Object.FindObjectsByType<TravsServerNPCs.Npc.NpcComponent>(FindObjectsSortMode.None).Single(n=>n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile","")==profile);
			Player.m_localPlayer.transform.position=broker.transform.position+Vector3.back*2;
			// Personal progress is forced to 1 while the world project is marked incomplete. The
			// turn-in must refuse.
			state.Completed=false; state.ServiceMoved=false; active.Progress[0]=1;
			var unfinished=new object[]{context,ChapterRuntime.GetQuest(quest),new List<ItemRecord>(),Effects(),null};
			Check(!(bool)AccessTools.Method(Service,"TurnInInternal").Invoke(null,unfinished),"forged personal progress cannot bypass physical world completion");
			state.Completed=wasCompleted; state.ServiceMoved=wasMoved;
			// The recap checks run only when the real state was already completed and moved,
			// because the state has just been restored.
			if (wasCompleted && wasMoved) {
				// The player is placed 30 units from the broker for the distant turn-in. That call
				// must refuse before the near recap is tried.
				Player.m_localPlayer.transform.position=broker.transform.position+Vector3.left*30;
				var distant=new object[]{context,ChapterRuntime.GetQuest(quest),new List<ItemRecord>(),Effects(),null};
				Check(!(bool)AccessTools.Method(Service,"TurnInInternal").Invoke(null,distant),"distant caller cannot recap through Brokk");
				Player.m_localPlayer.transform.position=broker.transform.position+Vector3.back*2;
				var effects=Effects(); var recap=new object[]{context,ChapterRuntime.GetQuest(quest),new List<ItemRecord>(),effects,null};
				Check((bool)AccessTools.Method(Service,"TurnInInternal").Invoke(null,recap),"late personal record recaps the shared completed post");
				// The recap must grant no items and leave the temporary record with no faction
				// entries.
				Check(((List<ItemRecord>)AccessTools.Field(effects.GetType(),"Give").GetValue(effects)).Count==0 && temporary.Factions.Count==0,"recap grants no gold, item or personal rank");
			}
			return new{fixtureOnly=true,syntheticPersonalRecord=true,passed,liveMultiplayer=false};
		} finally {
			// Restores the story, project flags, player record, position and testing flag whether
			// the checks passed or threw.
			chapter.State.Story=savedStory; state.Completed=wasCompleted; state.ServiceMoved=wasMoved;
			StoryService.Players[key]=original; AccessTools.Field(context.GetType(),"Data").SetValue(context,original);
			Player.m_localPlayer.transform.position=old; Diagnostics.Testing=oldTesting;
		}
	}
	internal static object Snapshot() {
		var chapter=Lab();
		var state=chapter.State.B03;
		var found=TradingPostConstruction.Existing();
		var gameObjects=found.Values.Select(z=>ZNetScene.instance.FindInstance(z.m_uid)).Where(g=>g!=null).ToArray();
		// UpdateSupport is invoked six times on each loaded piece, so HaveSupport below reads
		// after several update passes.
		foreach (var wear in gameObjects.Select(g=>g.GetComponent<WearNTear>()).Where(w=>w!=null))
			for (int i=0;i<6;i++) AccessTools.Method(typeof(WearNTear),"UpdateSupport").Invoke(wear,null);
		var cover=new List<object>();
		// Roof cover is sampled at three points 1.5 up only once the project is complete.
		if (state.Completed) foreach (var offset in new[]{new Vector3(0,1.5f,0),new Vector3(-2,1.5f,2),new Vector3(2,1.5f,2)}) {
			Cover.GetCoverForPoint(TradingPostConstruction.Anchor(state)+offset,out var percent,out var under,.5f); cover.Add(new{roof=under,cover=percent});
		}
		// paid counts each resource under its "trading_post:" contribution key, defaulting to 0.
		// phases counts placed pieces per plan stage. unsupported lists tags of loaded pieces
		// without support.
		return new{fixtureOnly=true,completed=state.Completed,moved=state.ServiceMoved,pieces=found.Count,placed=state.Placed.Count,pending=state.Pending.Count,problem=state.Problem,anchor=new[]{state.X,state.Y,state.Z},
			paid=ConstructionRules.Resources.ToDictionary(r=>r,r=>chapter.State.Contributions.TryGetValue("trading_post:"+r,out var n)?n:0),
			inventory=new{wood=Player.m_localPlayer.GetInventory().CountItems("$item_wood"),coal=Player.m_localPlayer.GetInventory().CountItems("$item_coal")},
			phases=TradingPostConstruction.Plan.pieces.GroupBy(p=>p.stage).ToDictionary(g=>g.Key,g=>g.Count(p=>state.Placed.Contains(p.id))),
			unsupported=gameObjects.Where(g=>g.GetComponent<WearNTear>()!=null && !(bool)AccessTools.Method(typeof(WearNTear),"HaveSupport").Invoke(g.GetComponent<WearNTear>(),null))
				.Select(g=>g.GetComponent<ZNetView>().GetZDO().GetString("rb_b03_construction")).ToArray(),covered=cover,scales=NpcVisuals.ScalesStatus()};
	}
	internal static object Review(bool inside=false) {
		var c=Lab(); var anchor=TradingPostConstruction.Anchor(c.State.B03); var camera=GameCamera.instance;
		// Inside view sits at (0, 1.8, -3.2) looking at (0, 1.2, 0.2). The outside view sits at
		// (-8, 5, -10) looking 1.5 above the anchor.
		var position=anchor+(inside?new Vector3(0,1.8f,-3.2f):new Vector3(-8,5,-10));
		var rotation=Quaternion.LookRotation(anchor+(inside?new Vector3(0,1.2f,.2f):Vector3.up*1.5f)-position);
		// Zero smoothness makes the free-fly camera jump straight to the pose instead of easing
		// toward it.
		if (!GameCamera.InFreeFly()) camera.ToggleFreeFly(); camera.SetFreeFlySmoothness(0); camera.transform.SetPositionAndRotation(position,rotation); camera.GetComponent<Camera>().fieldOfView=inside?65:50;
		// Sets the free-fly yaw and pitch fields to match the new rotation.
		AccessTools.Field(typeof(GameCamera),"m_freeFlyYaw").SetValue(camera,rotation.eulerAngles.y); AccessTools.Field(typeof(GameCamera),"m_freeFlyPitch").SetValue(camera,rotation.eulerAngles.x);
		return new{inside,position=position.ToString()};
	}
	}
}
