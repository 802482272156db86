/*
 * Drives scripted checks of a construction project in a live host session, and each entry point
 * first passes through Lab, which throws unless the expected world is loaded. Start records the
 * player's inventory and a summary of hired workers in a JSON receipt, accepts the quest, stocks
 * the required resources and prepares the plot. Later entry points act through the game's own
 * interactions (quest calls by reflection, tool damage, containers, stations, fuel) and mostly
 * return anonymous report objects such as Snapshot. Finish checks the completed project against
 * the receipt, reloads the saved inventory and renames the receipt. Access starts a coroutine
 * whose result is read through AccessStatus from the shared access field.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using BepInEx; using HarmonyLib; using Jotunn.Managers; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using TravsServerNPCs.Npc; using TravsServerNPCs.Server; using TravsServerNPCs.Server.Services; using UnityEngine; using ValheimNpc;
namespace FenraTro
{
 // Run only on a disposable copy.
 static class GreenwardFixtures
 {
  /// <summary>
  /// Returns the current chapter only when ChapterRuntime.Host is true, the world name matches
  /// exactly and StoryService.Ready is true; otherwise it throws, so every entry point that calls
  /// it stops on any other world.
  /// </summary>
  static ChapterRuntime Lab()=>ChapterRuntime.Host&&ZNet.instance.GetWorldName()=="RPGTestB04Construction"&&StoryService.Ready?ChapterRuntime.Current:throw new InvalidOperationException("B05 fixtures require the isolated construction copy.");
  /// <summary>
  /// Looked up by name on each access; every AccessTools.Method call below depends on it resolving.
  /// </summary>
  static Type Service=>AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService");
  /// <summary>
  /// The true argument permits a non-public constructor, and each call yields a fresh Effects
  /// object, so each quest call gets its own instance to inspect.
  /// </summary>
  static object Effects()=>Activator.CreateInstance(AccessTools.TypeByName("TravsServerNPCs.Server.Services.Effects"),true);
  /// <summary>
  /// The receipt doubles as a run marker: Start refuses while it exists, and Finish renames it once
  /// the inventory is reloaded.
  /// </summary>
  static string Receipt=>Path.Combine(Paths.ConfigPath,"B04Prototype","b05-original-inventory.json");
  sealed class InventoryReceipt{public long player;public string bytes;public string workers;}
  /// <summary>
  /// Only valid, hired workers are listed, ordered by vnpc_uid (0 when absent), with jobs sorted as
  /// strings, so two calls on unchanged workers give identical JSON that Finish can compare.
  /// </summary>
  static string Workers()=>JsonConvert.SerializeObject(VikingNpc.All.Where(n=>n!=null&&n.NetView.IsValid()&&n.IsHired()).OrderBy(n=>n.NetView.GetZDO().GetLong("vnpc_uid",0)).Select(n=>new{uid=n.NetView.GetZDO().GetLong("vnpc_uid",0),owner=n.GetOwnerId(),jobs=n.GetJobs().Select(j=>j.ToString()).OrderBy(j=>j),settlement=n.GetSettlementId().ToString(),bed=ChapterRuntime.Call(n,"GetBedId").ToString()}));
  static void Add(string prefab,int count)
  {
   // Splits count into stacks capped at the item's max stack size, e.g. 75 with a max of 50 adds
   // 50 then 25; a failed AddItem throws but leaves earlier stacks in the inventory.
   var drop=ObjectDB.instance.GetItemPrefab(prefab);
   while(count>0){var item=drop.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=drop;item.m_stack=Math.Min(count,item.m_shared.m_maxStackSize);count-=item.m_stack;
    if(!Player.m_localPlayer.GetInventory().AddItem(item))throw new InvalidOperationException("Fixture inventory is full.");}
  }
  internal static object Start()
  {
   var chapter=Lab();
   // Refuses when any piece is already placed or tagged construction pieces exist, so an existing
   // build is never overwritten.
   if(chapter.State.B05.Placed.Count>0||GreenwardConstruction.Existing().Count>0)throw new InvalidOperationException("Preserve this existing lodge run.");
   // A leftover receipt means an earlier run was never finished through Finish.
   if(File.Exists(Receipt))throw new InvalidOperationException("Review the previous B05 inventory receipt.");
   var p=Player.m_localPlayer;
   // The inventory is saved before RemoveAll further down, so the receipt holds the items the
   // player had before the run.
   var bytes=new ZPackage();p.GetInventory().Save(bytes);Directory.CreateDirectory(Path.GetDirectoryName(Receipt));
   File.WriteAllText(Receipt,JsonConvert.SerializeObject(new InventoryReceipt{player=p.GetPlayerID(),bytes=Convert.ToBase64String(bytes.GetArray()),workers=Workers()}));
   // Marks the first three story ids complete if they are not already, stamped with the current
   // UTC time.
   foreach(var id in StoryRules.Ids.Take(3))if(!StoryRules.Done(chapter.State.Story,id))StoryRules.Complete(chapter.State.Story,id,DateTime.UtcNow);
   // Clears every record of this quest so AcceptInternal starts from a fresh state.
   var d=TravBridge.Data();d.ActiveQuests.Remove("rb_b05_greenward_station");d.CompletedQuests.Remove("rb_b05_greenward_station");d.QuestCompletions.Remove("rb_b05_greenward_station");
   // The final null slot receives the refusal text that AcceptInternal writes back, which is read
   // from briefing[3] after the call.
   var briefing=new object[]{TravBridge.Context(),ChapterRuntime.GetQuest("rb_b05_greenward_station"),Effects(),null};
   if(!(bool)AccessTools.Method(Service,"AcceptInternal").Invoke(null,briefing))throw new InvalidOperationException("B05 briefing refused: "+briefing[3]);
   p.m_customData["rb_construction_fixture"]="1";p.SetGodMode(true);p.GetInventory().RemoveAll();
   // Each resource is stocked at exactly the amount ChapterRules.Required gives for the project.
   foreach(var r in GreenwardConstruction.Resources)Add(r,ChapterRules.Required("greenward_station",r));
   // Same standing spot that Survey uses: 10 units along Vector3.left from camp, 1 unit up.
   p.transform.position=chapter.Camp+Vector3.left*10f+Vector3.up;
   if(!GreenwardConstruction.Prepare(chapter))throw new InvalidOperationException(chapter.State.B05.Problem);
   // Moves the player to the plot, then saves story state, the player profile and the world in
   // that order.
   Visit();StoryService.Save();Game.instance.SavePlayerProfile(true);ZNet.instance.Save(true,false);
   return Snapshot();
  }
  /// <summary>
  /// Stands 8 units back on both horizontal axes from the anchor, takes the ground height into p.y,
  /// then lifts the player one unit so they do not start inside the terrain.
  /// </summary>
  internal static object Visit(){var p=GreenwardConstruction.Anchor(Lab().State.B05)+new Vector3(-8f,0f,-8f);ZoneSystem.instance.GetGroundHeight(p,out p.y);Player.m_localPlayer.transform.position=p+Vector3.up;return p.ToString();}
  internal static object Survey()
  {
   var chapter=Lab();Player.m_localPlayer.transform.position=chapter.Camp+Vector3.left*10f+Vector3.up;
   return new{found=GreenwardConstruction.Prepare(chapter),report=GreenwardConstruction.SurveyReport};
  }
  // Native chop/mine damage is the same administrative event a real tool produces on this testbed.
  internal static object ClearPlot()
  {
   // A surveyed plot is needed because the obstacles are found around its anchor.
   var chapter=Lab(); if(!chapter.State.B05.HasPlot)throw new InvalidOperationException("Survey a plot first.");
   Visit();
   var removed=new List<string>();
   // Null entries are skipped, but an object without IDestructible throws mid-loop, and objects
   // already damaged stay damaged.
   foreach(var o in GreenwardConstruction.NaturalObstacles(GreenwardConstruction.Anchor(chapter.State.B05))){
    if(o==null)continue;
    var d=o.GetComponent<IDestructible>();
    if(d==null)throw new InvalidOperationException("No native damage interface: "+o.name);
    var h=new HitData{m_toolTier=10,m_point=o.transform.position,m_dir=Vector3.forward};
    // Generic, chop and pickaxe damage are all set to the same large value with tool tier 10.
    h.m_damage.m_damage=h.m_damage.m_chop=h.m_damage.m_pickaxe=10000f;
    // The name is recorded before Damage runs.
    h.SetAttacker(Player.m_localPlayer);removed.Add(o.name);d.Damage(h);
   }
   return new{fixtureOnly=true,nativeDamageApplied=removed,note="Administrative damage on the isolated copy only. Normal players clear with their own tools; no production code removes objects."};
  }
  internal static object Contribute(string resource)
  {
   // Only names listed in GreenwardConstruction.Resources are accepted.
   var chapter=Lab();if(!GreenwardConstruction.Resources.Contains(resource))throw new InvalidOperationException("Unknown B05 resource.");
   Visit();
   var item=ObjectDB.instance.GetItemPrefab(resource).GetComponent<ItemDrop>();
   var inv=Player.m_localPlayer.GetInventory();
   // Inventory count and ledger value are read on both sides of Contribute; a missing ledger key
   // reads as 0 through TryGetValue.
   var before=inv.CountItems(item.m_itemData.m_shared.m_name);const string LedgerKey="greenward_station:";
   chapter.State.Contributions.TryGetValue(LedgerKey+resource,out var ledgerBefore);
   chapter.Contribute("greenward_station",resource);
   chapter.State.Contributions.TryGetValue(LedgerKey+resource,out var ledgerAfter);
   // The drop in carried items must equal the ledger increase, e.g. 20 carried before and 12 after
   // needs the ledger to rise by exactly 8.
   if(before-inv.CountItems(item.m_itemData.m_shared.m_name)!=ledgerAfter-ledgerBefore)throw new InvalidOperationException("Contribution debit and ledger disagree.");
   return Snapshot();
  }
  // A physical blocker is checked before any material transaction.
  internal static object Blocked()
  {
   var chapter=Lab();
   // A wood_floor piece is placed right on the anchor to occupy the plot.
   var block=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),GreenwardConstruction.Anchor(chapter.State.B05),Quaternion.identity);
   try
   {
    // Syncs transforms so physics queries made during Contribute see the new blocker.
    Physics.SyncTransforms();
    var inv=Player.m_localPlayer.GetInventory();
    var before=inv.CountItems("$item_wood");
    chapter.Contribute("greenward_station","Wood");
    // Passes only if the wood count is unchanged and Contribute recorded a Problem.
    if(inv.CountItems("$item_wood")!=before||chapter.State.B05.Problem==null)throw new InvalidOperationException("Occupied plot failed to reject before debit.");
    return new{fixtureOnly=true,occupiedPlotRejectedBeforeDebit=true};
   }
   finally{ZNetScene.instance.Destroy(block);}
  }
  // Persists the partial state, exits normally, and lets unchanged normal startup load it.
  internal static object Interrupt()
  {
   var chapter=Lab();var b=chapter.State.B05;
   if(b.Completed||b.Placed.Count==0)throw new InvalidOperationException("Interrupt a partially built lodge.");
   // Moves the first placed marker back into a new Pending list, leaving its native piece in the
   // world.
   var marker=b.Placed.First();b.Placed.Remove(marker);b.Pending=new List<string>{marker};
   // Everything is saved before quitting so the next normal startup loads the partial state.
   chapter.Save();Game.instance.SavePlayerProfile(true);ZNet.instance.Save(true,false);
   var result=new{fixtureOnly=true,pending=marker,placed=b.Placed.Count,native=GreenwardConstruction.Existing().Count};
   // The result is built before Quit is requested, and this method still returns it.
   Application.Quit();return result;
  }
  internal static object Finish()
  {
   // Requires ChapterRules.Complete to report the project complete for this state.
   var chapter=Lab();var b=chapter.State.B05;if(!ChapterRules.Complete(chapter.State,"greenward_station"))throw new InvalidOperationException("Finish the lodge and Yrsa's move first.");
   // Single throws unless exactly one NPC has this tsn_profile value. Stable keeps only uid, owner
   // and jobs, so settlement and bed differences are ignored there and checked separately further
   // down.
   var yrsa=UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None).Single(n=>n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile","")=="rb_yrsa");string Stable(string value)=>JsonConvert.SerializeObject(JArray.Parse(value).Select(j=>new{uid=(long)j["uid"],owner=(long)j["owner"],jobs=j["jobs"].ToString()}));
   Player.m_localPlayer.transform.position=yrsa.transform.position+Vector3.back*1.5f;var passed=new List<string>();
   // Records each passed label in order; the first failure throws and ends the method.
   void Check(bool ok,string label){if(!ok)throw new InvalidOperationException("B05: "+label);passed.Add(label);}
   // Turns in with an empty item list and a fresh Effects; on success the Give list must be empty.
   bool Turn(){var effects=Effects();var values=new object[]{TravBridge.Context(),ChapterRuntime.GetQuest("rb_b05_greenward_station"),new List<TravsServerNPCs.Shared.ItemRecord>(),effects,null};var ok=(bool)AccessTools.Method(Service,"TurnInInternal").Invoke(null,values);if(ok)Check(((System.Collections.IList)AccessTools.Field(effects.GetType(),"Give").GetValue(effects)).Count==0,"project recap gives no extra gold or items");return ok;}
   // Progress is updated first, then the first turn-in must succeed and an immediate second one
   // must be refused.
   StoryService.UpdateProgress(TravBridge.Context());Check(Turn(),"native lodge quest completes");Check(!Turn(),"duplicate native turn-in refuses");
   // Contributes every resource again after completion; the carried count of each must not change.
   foreach(var resource in GreenwardConstruction.Resources){var item=ObjectDB.instance.GetItemPrefab(resource).GetComponent<ItemDrop>();var remaining=Player.m_localPlayer.GetInventory().CountItems(item.m_itemData.m_shared.m_name);chapter.Contribute("greenward_station",resource);Check(remaining==Player.m_localPlayer.GetInventory().CountItems(item.m_itemData.m_shared.m_name),"completed project cannot charge "+resource+" twice");}
   // The tagged piece count must equal the plan's piece count.
   Check(GreenwardConstruction.Existing().Count==GreenwardConstruction.Plan.pieces.Count,"exactly one complete tagged lodge exists");
   // The NPC must stand within 0.2 units of a fixed offset from the anchor.
   Check(Vector3.Distance(yrsa.transform.position,GreenwardConstruction.Anchor(b)+new Vector3(2.5f,.1f,-1.9f))<.2f,"existing Yrsa stands at the charter counter");
   var stored=JsonConvert.DeserializeObject<InventoryReceipt>(File.ReadAllText(Receipt));
   Check(stored.player==Player.m_localPlayer.GetPlayerID(),"inventory receipt belongs to this copied character");
   Check(Stable(stored.workers)==Stable(Workers()),"hired worker persistent identities, owners and jobs unchanged");
   // Every hired, valid worker must have a settlement and a bed id that still resolves to a ZDO.
   Check(VikingNpc.All.Where(n=>n!=null&&n.NetView.IsValid()&&n.IsHired()).All(n=>!n.GetSettlementId().IsNone()&&ZDOMan.instance.GetZDO((ZDOID)ChapterRuntime.Call(n,"GetBedId"))!=null),"native worker bed and settlement references resolve after reload");
   // Loads the original inventory from the receipt bytes, then renames the receipt, overwriting
   // any earlier .restored file.
   Player.m_localPlayer.GetInventory().Load(new ZPackage(Convert.FromBase64String(stored.bytes)));File.Move(Receipt,Receipt+".restored",true);
   StoryService.Save();Game.instance.SavePlayerProfile(true);ZNet.instance.Save(true,false);return new{fixtureOnly=true,passed,originalLabInventoryRestored=true,normalPlayTest=false};
  }
  internal static object Snapshot()
  {
   var chapter=Lab();var b=chapter.State.B05;
   // Tagged ZDOs without a loaded instance are dropped here, so only loaded pieces enter the
   // support and foreign checks.
   var live=GreenwardConstruction.Existing().Values.Select(z=>ZNetScene.instance.FindInstance(z.m_uid)).Where(g=>g!=null).ToArray();
   // Calls UpdateSupport six times per piece by reflection before HaveSupport is read below.
   foreach(var wear in live.Select(g=>g.GetComponent<WearNTear>()).Where(w=>w!=null))for(var i=0;i<6;i++)AccessTools.Method(typeof(WearNTear),"UpdateSupport").Invoke(wear,null);
   var headroom=new List<object>();
   // Only on a completed build, three points at 1.5 units above the floor are sampled for roof and
   // cover.
   if(b.Completed)foreach(var local in new[]{new Vector3(0f,1.5f,0f),new Vector3(-2f,1.5f,2.5f),new Vector3(2.8f,1.5f,2.5f)}){Cover.GetCoverForPoint(GreenwardConstruction.Anchor(b)+local,out var cover,out var roof,.5f);headroom.Add(new{roof,cover});}
   // Unpaid resources show 0, phases counts placed pieces per stage, unsupported lists
   // construction tags of pieces lacking support, and foreign lists pieces inside the box that are
   // neither service actors nor tagged.
   return new{fixtureOnly=true,completed=b.Completed,moved=b.ServiceMoved,pieces=GreenwardConstruction.Existing().Count,placed=b.Placed.Count,pending=b.Pending.Count,problem=b.Problem,anchor=new[]{b.X,b.Y,b.Z},paid=GreenwardConstruction.Resources.ToDictionary(r=>r,r=>chapter.State.Contributions.TryGetValue("greenward_station:"+r,out var n)?n:0),phases=GreenwardConstruction.Plan.pieces.GroupBy(p=>p.stage).ToDictionary(g=>g.Key,g=>g.Count(p=>b.Placed.Contains(p.id))),unsupported=live.Where(g=>g.GetComponent<WearNTear>()!=null&&!(bool)AccessTools.Method(typeof(WearNTear),"HaveSupport").Invoke(g.GetComponent<WearNTear>(),null)).Select(g=>g.GetComponent<ZNetView>().GetZDO().GetString("rb_b05_construction","")).ToArray(),covered=headroom,workers=Workers(),
    foreign=UnityEngine.Physics.OverlapBox(GreenwardConstruction.Anchor(b)+new Vector3(-1f,2f,0f),new Vector3(5.2f,5f,7f)).Where(c=>!c.isTrigger).Select(c=>c.GetComponentInParent<Piece>()).Where(p=>p!=null&&!GreenwardConstruction.ServiceActor(p,GreenwardConstruction.Anchor(b))&&(p.GetComponent<ZNetView>()==null||p.GetComponent<ZNetView>().GetZDO()?.GetString("rb_b05_construction","")=="")).Distinct().Select(p=>new{piece=p.name,at=p.transform.position.ToString(),view=p.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString()}).ToArray()};
  }
  // Enters through native container interactions and closes immediately after the normal map event.
  internal static object Access()
  {
   // accessBusy stops a second coroutine from starting while one is running.
   Lab();if(accessBusy)throw new InvalidOperationException("B05 access check already running.");
   // The running status is set before the coroutine starts, so callers poll AccessStatus until it
   // is replaced.
   accessBusy=true;access=new{running=true};Plugin.Instance.StartCoroutine(AccessRun());return access;
  }
  internal static object AccessStatus(){return access;}
  // Runs the native drop-in route; it never spawns or edits a worker ZDO.
  internal static object Recruit()
  {
   // Requires the completed flag.
   var chapter=Lab();if(!chapter.State.B05.Completed)throw new InvalidOperationException("Finish the lodge first.");
   // RecruitReviewed is cleared before Tick, so the reported value is whatever Tick sets.
   Visit();chapter.State.B05.RecruitReviewed=false;GreenwardConstruction.Tick(chapter);chapter.Save();
   // Repeats the iterative query until it reports completion, gathering every VNPC_Viking ZDO into
   // found.
   var found=new List<ZDO>();var i=0;do{}while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VNPC_Viking",found,ref i));
   // The owner key is read by reflection from VikingNpc's static field.
   var owner=(int)AccessTools.Field(typeof(VikingNpc),"OwnerIdKey").GetValue(null);
   // Only ZDOs with rb_specialist_guild equal to greenward are reported.
   return new{status=Plugin.Run("status"),reviewed=chapter.State.B05.RecruitReviewed,problem=chapter.State.B05.Problem,persisted=found.Where(z=>z.GetString("rb_specialist_guild","")=="greenward").Select(z=>new{uid=z.GetLong("vnpc_uid",0),owner=z.GetLong(owner,0),at=z.GetPosition().ToString(),starter=z.GetBool("rb_b05_starter",false)}).ToArray()};
  }
  // Exercises real native fuel, consuming one actual unit.
  internal static object Refill()
  {
   // Both lamp ids must exist in the dictionary, or the lookup throws.
   Lab();var p=Player.m_localPlayer;var parts=GreenwardConstruction.Existing();var done=new List<string>();
   // The inventory is saved so the outer finally can put it back, including the Resin added below.
   var storedBeforeRefill=new ZPackage();p.GetInventory().Save(storedBeforeRefill);
   // Each lamp's fuel is remembered, then set to zero so that a single Resin must bring it to
   // exactly 1.
   try{foreach(var id in new[]{"lamp_left","lamp_right"}){var lamp=ZNetScene.instance.FindInstance(parts[id].m_uid);var f=lamp.GetComponent<Fireplace>();var z=lamp.GetComponent<ZNetView>().GetZDO();var fuel=z.GetFloat(ZDOVars.s_fuel,0);try{f.SetFuel(0);
     Add("Resin",1);var one=p.GetInventory().GetItem("$item_resin");var before=p.GetInventory().CountItems("$item_resin");
     // Fails on infinite fuel, a refused UseItem, a Resin count that did not fall by exactly one,
     // or fuel not exactly 1.
     if(f.m_infiniteFuel||!f.UseItem(p,one)||p.GetInventory().CountItems("$item_resin")!=before-1||z.GetFloat(ZDOVars.s_fuel,0)!=1f)throw new InvalidOperationException("Native Resin refill failed: "+id);done.Add(id+" consumes one real Resin for one native fuel unit");
    }finally{f.SetFuel(fuel);}}return new{fixtureOnly=true,passed=done,temporaryInventoryAndFuelRestored=true};}
   finally{p.GetInventory().Load(new ZPackage(storedBeforeRefill.GetArray()));}
  }
  /// <summary>
  /// Looks up live game objects for named parts; Part throws when an id is missing from the
  /// dictionary.
  /// </summary>
  sealed class LodgeParts{public Dictionary<string,ZDO> parts;
   internal GameObject Part(string id)=>ZNetScene.instance.FindInstance(parts[id].m_uid);
   internal Door DoorAt(string id)=>Part(id).GetComponent<Door>();
   }
  static IEnumerator AccessRun()
  {
   // started keeps the status object present at launch so the finally block can tell whether a
   // result replaced it.
   var lodge=new LodgeParts();var chapter=Lab();var p=Player.m_localPlayer;var origin=p.transform.position;lodge.parts=GreenwardConstruction.Existing();var review=new List<string>();var started=access;
   // Empty arrays let the finally block run even if the door lookup throws.
   Door[] doors={};int[] doorState={};
   try{doors=new[]{"front_door","yard_door"}.Select(lodge.DoorAt).ToArray();doorState=doors.Select(d=>d.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state,0)).ToArray();
    // Only doors whose stored state is 0 are opened, with the player placed at each door first.
    for(var i = 0; i < doors.Length; i++) if(doorState[i] == 0) { p.transform.position = doors[i].transform.position + Vector3.up * .1f; doors[i].Interact(p, false, false); }
    // Waits two seconds after opening the doors, then syncs transforms before the clearance
    // checks.
    yield return new WaitForSeconds(2f);Physics.SyncTransforms();
    var anchor=GreenwardConstruction.Anchor(chapter.State.B05);
    foreach(var point in new[]{("front entry",new Vector3(0,.15f,-4)),("charter customer",new Vector3(2.5f,.15f,-4.3f)),("left map aisle",new Vector3(-2.8f,.15f,0)),("right map aisle",new Vector3(2.8f,.15f,0)),("repair bench",new Vector3(1.5f,.15f,2.5f)),("grove bench",new Vector3(-2f,.15f,1.6f)),("yard entry",new Vector3(0,.15f,4)),("hiring apron",new Vector3(-5f,.15f,-3f)),("hiring desk",GreenwardConstruction.HiringDeskOffset)}){
     var spot=anchor+point.Item2;
     // A 0.28-radius capsule from 0.3 to 1.5 units above each spot counts only non-trigger
     // colliders that belong to a piece.
     var blockers=Physics.OverlapCapsule(spot+Vector3.up*.3f,spot+Vector3.up*1.5f,.28f).Where(c=>!c.isTrigger&&c.GetComponentInParent<Piece>()!=null).Select(c=>new{name=c.name,part=c.GetComponentInParent<Piece>().GetComponent<ZNetView>()?.GetZDO()?.GetString("rb_b05_construction","")}).ToArray();
     // The first blocked spot ends the run with a failure naming that spot and its blockers.
     if(blockers.Length>0){access=new{running=false,ok=false,point=point.Item1,blocked=blockers};yield break;}
     review.Add(point.Item1+" has standing-player capsule clearance");
    }
    // Each chest must open through Interact from one unit beside it; the inventory GUI is then
    // hidden.
    foreach(var id in new[]{"supply_chest","seed_chest"}){var c=lodge.Part(id).GetComponent<Container>();p.transform.position=c.transform.position+Vector3.right;if(!c.Interact(p,false,false)){access=new{running=false,ok=false,container=id};yield break;}review.Add(id+" native interaction opens");InventoryGui.instance.Hide();}
    var bench=lodge.Part("repair_bench").GetComponent<CraftingStation>();p.transform.position=anchor+new Vector3(1.5f,.15f,2.5f);
    // The bench must be in use distance and usable, and interacting must show the inventory GUI.
    if(!bench.InUseDistance(p)||!bench.CheckUsable(p,false)){access=new{running=false,ok=false,station="repair_bench",inRange=bench.InUseDistance(p),usable=bench.CheckUsable(p,false)};yield break;}
    bench.Interact(p,false,false);if(!InventoryGui.IsVisible()){access=new{running=false,ok=false,station="repair_bench",opened=false};yield break;}
    review.Add("sheltered native workbench opens crafting and repairs");InventoryGui.instance.Hide();
    var map=lodge.Part("map_table").GetComponent<MapTable>();p.transform.position=anchor+new Vector3(0,.15f,-2f);
    // The write switch must succeed and the map table's ZDO must then hold data.
    if(!map.m_writeSwitch.Interact(p,false,false)||lodge.Part("map_table").GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_data)==null){access=new{running=false,ok=false,station="map_table"};yield break;}
    map.m_readSwitch.Interact(p,false,false);review.Add("native map table writes shared map data and accepts reading");
    access=new{running=false,ok=true,fixtureOnly=true,passed=review,note="Native interactions and standing clearance. Not a normal worker pathfinding or multiplayer certification."};
   }finally{InventoryGui.instance.Hide();p.transform.position=origin;for(var i=0;i<doors.Length;i++)if(doors[i]!=null&&doors[i].GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state,0)!=doorState[i])doors[i].Interact(p,false,false);accessBusy=false;
    // A throw leaves the running status in place, so it is replaced with a failure.
    if(access==started)access=new{running=false,ok=false,error="The access check stopped on an error; see the log."};}
  }
  /// <summary>
  /// access is shared by Access, AccessStatus and AccessRun; accessBusy is cleared in AccessRun's
  /// finally block.
  /// </summary>
  static object access;static bool accessBusy;
  // Free-fly camera framing the lodge from outside or from inside the service area.
  internal static object Review(bool inside=false)
  {
   var target=GreenwardConstruction.Anchor(Lab().State.B05);var camera=GameCamera.instance;
   var position=target+(inside?new Vector3(-2.7f,1.8f,-4.1f):new Vector3(-12f,7f,-14f));
   var rotation=Quaternion.LookRotation(target+(inside?new Vector3(1f,1.1f,.5f):Vector3.up*2)-position);
   // Free fly is turned on if it is off, with smoothness zero, and the camera is placed directly.
   if(!GameCamera.InFreeFly())camera.ToggleFreeFly();camera.SetFreeFlySmoothness(0f);camera.transform.SetPositionAndRotation(position,rotation);camera.GetComponent<Camera>().fieldOfView=inside?70:50;
   // The private yaw and pitch fields are set to match the new rotation.
   AccessTools.Field(typeof(GameCamera),"m_freeFlyYaw").SetValue(camera,rotation.eulerAngles.y);AccessTools.Field(typeof(GameCamera),"m_freeFlyPitch").SetValue(camera,rotation.eulerAngles.x);
   return new{inside,position=position.ToString()};
  }
 }
}
