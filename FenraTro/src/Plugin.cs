/*
 * Boots a BepInEx plugin for Valheim that ties two NPC mods into a guild hiring and settlement
 * campaign. Awake prepares storage, checks dependency versions, binds config, registers network
 * handlers and prefab hooks, applies Harmony patches and adds the rb_guild console command. Update
 * ticks the shared subsystems every frame and, with the development flag on, polls a request.json
 * inbox for the local listen-server host, answering in response.json through Run, the same
 * dispatcher the console command uses. Check and TryHire form the host hiring path: gathered facts
 * go to HiringPolicy, then coins are debited and the recruit is hired and given a job, with
 * failures rolling coins back and writing an audit line. OnDestroy resets the static subsystems,
 * removes the prefab hooks and unpatches.
 */
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib; using Jotunn.Managers; using Jotunn.Utils; using System.Collections.Generic; using UnityEngine;
namespace FenraTro {
 // meta dependency versions: 1.3.2, 1.6.7
 [BepInPlugin(Id, "The FenraTro", "0.17.0")]
 [BepInDependency("trav.travsservernpcs", "1.3.2")]
 [BepInDependency("com.valheimnpc.vikings", "1.6.7")]
 [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
 public sealed class Plugin:BaseUnityPlugin{
  /// <summary>
  /// Id doubles as the BepInEx plugin GUID and the Harmony instance id. GuildKey names the ZDO
  /// string that Tagged reads. VersionsValid is set once in Awake and copied into status output and
  /// hire facts.
  /// </summary>
  public const string Id="zalmevex.fenratro"; internal const string GuildKey="rb_specialist_guild"; internal static Plugin Instance; internal static bool VersionsValid;
  /// <summary>
  /// Exposes the protected BepInEx logger to other types, which only reach the plugin through the
  /// static Instance.
  /// </summary>
  internal void LogWarning(string text) => Logger.LogWarning(text);
  /// <summary>
  /// Holds a recruit-to-player-id entry only while TryHire runs its reflected RPCs: the entry is
  /// added after the coin debit and removed in TryHire's finally block on every exit path.
  /// </summary>
  internal static readonly Dictionary<ValheimNpc.VikingNpc,long> Permits=new Dictionary<ValheimNpc.VikingNpc,long>();
  /// <summary>
  /// The next field is the unscaled time before which the diagnostic inbox is not read again. The
  /// lastRequest field keeps the last request text so that an unchanged file is not run twice.
  /// </summary>
  private Harmony harmony; private ConfigEntry<bool> diagnostics; private ConfigEntry<string> enabledWorlds; internal ConfigEntry<string> LandingSite; private float next; private string lastRequest; internal SettlementUi Notebook; internal ChapterRuntime Chapter;
  /// <summary>
  /// Runs once when BepInEx loads the plugin. Instance is set first so static helpers and console
  /// handlers can reach the config and runtimes.
  /// </summary>
  private void Awake(){
   Instance=this;
   try{
    // A failure here logs the message and quits the game before any handler or patch is
    // registered, so the mod never runs without its local save storage.
    string pilotSaves=PilotStorage.Initialize();
    if(pilotSaves!=null) Logger.LogInfo("Pilot local saves: "+pilotSaves);
   }catch(System.Exception exception){Logger.LogError(exception.Message);Application.Quit();return;}
   // Exact string equality is stricter than the minimum versions in the BepInDependency
   // attributes, so a newer dependency loads but reports invalid. Both keys are hard dependencies,
   // so the plugin is not loaded without them and the lookups find an entry.
   VersionsValid=Chainloader.PluginInfos["trav.travsservernpcs"].Metadata.Version.ToString()=="1.3.2" &&
    Chainloader.PluginInfos["com.valheimnpc.vikings"].Metadata.Version.ToString()=="1.6.7";
   // The default is off. While it is off, Update stops after the subsystem ticks and never reads
   // the inbox.
   diagnostics=Config.Bind("Development","EnableTestInbox",false,"Temporary RPGTest/QaWanderer-only diagnostics. Disable after verification.");
   // TestWorld passes this comma-separated value to WorldPolicy.Enabled. Because every client also
   // reads its own copy, the setting only agrees across machines if it is set the same everywhere.
   enabledWorlds=Config.Bind("Campaign","EnabledWorlds","RPGTest","Exact comma-separated world names where Chapter I is active. Match this setting on the server and clients; enabling a world does not place a settlement or grant progress.");
   LandingSite=Config.Bind("Campaign","LandingSite","",
    "Dedicated operator commissioning site, exact world|x|z in whole metres. A nearby visitor activates the survey once. Leave blank to disable.");
   // The settlement notebook and NPC visuals bind their own config entries here, so these must run
   // after Config is available and before Update first ticks them.
   Notebook=new SettlementUi(Config);NpcVisuals.Configure(Config);Chapter=new ChapterRuntime();
   StoryNetwork.Register();TownSquareNetwork.Register();ClearingWatchNetwork.Register();ContributionNetwork.Register();HiringNetwork.Register();
   // The item and chest registrations wait for the vanilla prefabs. OnDestroy unsubscribes the
   // same two handlers so that a reload does not register them twice.
   PrefabManager.OnVanillaPrefabsAvailable+=NotebookItem.Register;PrefabManager.OnVanillaPrefabsAvailable+=AssignmentChest.Register;
   harmony=new Harmony(Id);harmony.PatchAll();
   Logger.LogInfo("Guild bridge loaded with authenticated guest hiring. Enabled campaign worlds: "+enabledWorlds.Value+"; versions valid: "+VersionsValid);
   // The console command runs the same Run dispatcher as the file inbox, with "status" when no
   // argument is given. Results are shown as JSON, and any exception, including the host or world
   // refusal, is reduced to its base message.
   new Terminal.ConsoleCommand("rb_guild","status | setup | selftest | visit | open (local RPGTest host)",args=>{
    try{object r=Run(args.Length>1?args[1]:"status");args.Context.AddString(Newtonsoft.Json.JsonConvert.SerializeObject(r));}
    catch(System.Exception ex){args.Context.AddString("Guild bridge: "+ex.GetBaseException().Message);}
   });
  }
  /// <summary>
  /// Static subsystems outlive this component, so each is reset here. Without this, a plugin reload
  /// would keep stale network handlers, visuals and Harmony patches.
  /// </summary>
  private void OnDestroy(){SettlementPieceIcons.Reset();QuestProgressNotice.Reset();NpcVisuals.Dispose();StoryNetwork.Reset();ClearingWatchNetwork.Reset();HiringNetwork.Reset();NpcNetworkSync.Reset();Chapter?.Reset();PrefabManager.OnVanillaPrefabsAvailable-=NotebookItem.Register;PrefabManager.OnVanillaPrefabsAvailable-=AssignmentChest.Register;Notebook?.Dispose();harmony?.UnpatchSelf();Instance=null;}
  private void Update(){
   // These ticks run every frame whatever the diagnostics setting, because the campaign,
   // networking and UI depend on them in normal play.
   Notebook?.Tick();NpcVisuals.Tick();Chapter?.Tick();StoryNetwork.Tick();QuestProgressNotice.Tick();WorkerWorkplace.Tick();ContributionNetwork.Tick();HiringNetwork.Tick();NpcNetworkSync.Tick();
   // Throttles inbox polling to at most one read every half second of unscaled time, so pausing or
   // slowing time does not delay it.
   if(!diagnostics.Value||Time.unscaledTime<next)return; next=Time.unscaledTime+.5f;
   // Polling only happens for the local listen-server host, in a world that passes TestWorld,
   // whose character has the one test name (case-insensitive).
   if(!HostPlayer(Player.m_localPlayer)||!TestWorld||!string.Equals(Player.m_localPlayer.GetPlayerName(),"QaWanderer",System.StringComparison.OrdinalIgnoreCase))return;
   string dir=System.IO.Path.Combine(BepInEx.Paths.ConfigPath,"FenraTro"); string file=System.IO.Path.Combine(dir,"request.json");
   // Identical text is skipped, so sending the same action again needs a changed id or other
   // content. A missing file just waits for the next poll.
   if(!System.IO.File.Exists(file))return; string text=System.IO.File.ReadAllText(file); if(text==lastRequest)return; lastRequest=text;
   DiagnosticRequest r=null;
   // The response echoes the request id so the caller can match answers. If the JSON yields null,
   // r.action throws, and the catch writes ok=false with a null id through r?.id.
   try{r=Newtonsoft.Json.JsonConvert.DeserializeObject<DiagnosticRequest>(text);object result=Run(r.action);System.IO.File.WriteAllText(System.IO.Path.Combine(dir,"response.json"),Newtonsoft.Json.JsonConvert.SerializeObject(new{id=r.id,ok=true,result},Newtonsoft.Json.Formatting.Indented));}
   catch(System.Exception ex){Logger.LogError(ex);System.IO.File.WriteAllText(System.IO.Path.Combine(dir,"response.json"),Newtonsoft.Json.JsonConvert.SerializeObject(new{id=r?.id,ok=false,error=ex.GetBaseException().ToString()},Newtonsoft.Json.Formatting.Indented));}
  }
  /// <summary>
  /// Dispatches a diagnostic action by name and returns an object that callers serialize to JSON.
  /// The host and world check comes first, so no action reaches game state for a client, a
  /// dedicated server or another world.
  /// </summary>
  internal static object Run(string action){
   Player player=Player.m_localPlayer; if(!HostPlayer(player)||!TestWorld)throw new System.InvalidOperationException("This operation requires the local RPGTest host.");
   switch(action){
    // The status snapshot lists the local inventory as prefab name and stack size, with an empty
    // name for items without a drop prefab, and every guild-tagged NPC with its ZDO id, hire
    // state, owner, jobs and position.
    case "status":return new{player=player.GetPlayerName(),rank=TravBridge.HasRank(),coins=player.GetInventory().CountItems("$item_coins"),versionsValid=VersionsValid,
     inventory=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(player.GetInventory().GetAllItems(),i=>new{prefab=i.m_dropPrefab==null?"":i.m_dropPrefab.name,stack=i.m_stack})),
     recruits=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ValheimNpc.VikingNpc.All,Tagged),n=>new{id=n.NetView.GetZDO().m_uid.ToString(),hired=n.IsHired(),owner=n.GetOwnerId(),jobs=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(n.GetJobs(),j=>j.ToString())),position=n.transform.position.ToString()}))};
    // Setup and chapter-setup do the same thing: both run Chapter.Setup and then return the
    // summary for player id 0.
    case "setup":Instance.Chapter.Setup();return Instance.Chapter.Summary(0L);case "selftest":return Diagnostics.SelfTest();
    case "commission-selftest":return Diagnostics.CommissionSelfTest();
    case "visit":return Diagnostics.Visit(false,"rb_yrsa");
    case "open":return Diagnostics.Visit(true,"rb_yrsa");
    case "visit-edda":return Diagnostics.Visit(false,"rpg_quartermaster");
    case "open-edda":return Diagnostics.Visit(true,"rpg_quartermaster");
    case "visit-brokk":return Diagnostics.Visit(false,"rpg_supply");
    case "open-brokk":return Diagnostics.Visit(true,"rpg_supply");
    // The integer given to Notebook.Open selects the page: the return strings in these cases show
    // that 0 opens the notebook, 1 the crew page, 2 the town page, 3 personal notes and 4 the
    // world campaign page.
    case "notebook":Instance.Notebook.Open(0);return "Notebook opened";
    case "chapter-setup":Instance.Chapter.Setup();return Instance.Chapter.Summary(0L);
    case "chapter-status":return Instance.Chapter.Summary(0L);
    case "construction-status":return ConstructionFixtures.Snapshot();
    case "b03-status":return TradingPostFixtures.Snapshot();
    case "b05-status":return GreenwardFixtures.Snapshot();
    case "yrsa-skin-status":return GarmentFixtures.Snapshot();
    case "yrsa-fit-status":return YrsaFittingFixtures.Status();
    case "yrsa-fit-result":return YrsaFittingFixtures.Result();
    case "yrsa-fit-visit":return YrsaFittingFixtures.Visit();
    case "yrsa-fit-open":return Diagnostics.Visit(true,"rb_yrsa");
    case "yrsa-fit-garments":return YrsaFittingFixtures.Change("garments");
    case "yrsa-fit-female":return YrsaFittingFixtures.Change("female");
    case "yrsa-fit-clothes-mask":return YrsaFittingFixtures.Change("clothes-mask");
    case "yrsa-fit-boots":return YrsaFittingFixtures.Change("boots");
    case "yrsa-fit-foot-review":return YrsaFittingFixtures.Change("foot-review");
    case "yrsa-fit-foot-mask":return YrsaFittingFixtures.Change("foot-mask");
    case "yrsa-fit-feet-visible":return YrsaFittingFixtures.Change("feet-visible");
    case "yrsa-fit-restore":return YrsaFittingFixtures.Change("restore");
    case "yrsa-fit-stage":return YrsaFittingFixtures.Stage(true);
    case "yrsa-fit-unstage":return YrsaFittingFixtures.Stage(false);
    case "yrsa-fit-front":return YrsaFittingFixtures.Review(0f,false);
    case "yrsa-fit-back":return YrsaFittingFixtures.Review(180f,false);
    case "yrsa-fit-side":return YrsaFittingFixtures.Review(90f,false);
    case "yrsa-fit-feet-front":return YrsaFittingFixtures.Review(0f,true);
    case "yrsa-fit-feet-side":return YrsaFittingFixtures.Review(90f,true);
    case "yrsa-fit-poses":return YrsaFittingFixtures.Poses(null);
    case "yrsa-fit-hold-idle":return YrsaFittingFixtures.Poses("idle");
    case "yrsa-fit-hold-walk":return YrsaFittingFixtures.Poses("walk");
    case "yrsa-fit-hold-crouch":return YrsaFittingFixtures.Poses("crouch");
    case "yrsa-fit-hold-sit":return YrsaFittingFixtures.Poses("sit");
    case "yrsa-fit-hold-axe":return YrsaFittingFixtures.Poses("axe");
    case "yrsa-fit-hold-ankle":return YrsaFittingFixtures.Poses("ankle");
    case "yrsa-fit-hold-toe":return YrsaFittingFixtures.Poses("toe");
    case "yrsa-fit-release":return YrsaFittingFixtures.Release();
    case "yrsa-fit-ground":return YrsaFittingFixtures.Ground();
    case "yrsa-fit-measurements":return YrsaFittingFixtures.Measurements();
    case "edda-wardrobe-status":return EddaWardrobe.Status();
    case "edda-wardrobe-fit-metrics":return EddaWardrobeFixtures.FitMetrics();
    case "edda-wardrobe-on":return EddaWardrobeFixtures.Toggle(true);
    case "edda-wardrobe-off":return EddaWardrobeFixtures.Toggle(false);
    case "edda-wardrobe-under":return EddaWardrobeFixtures.Layers(1);
    case "edda-wardrobe-over":return EddaWardrobeFixtures.Layers(2);
    case "edda-wardrobe-wrap":return EddaWardrobeFixtures.Layers(4);
    case "edda-wardrobe-all":return EddaWardrobeFixtures.Layers(7);
    case "edda-wardrobe-dresses":return EddaWardrobeFixtures.Layers(3);
    case "edda-wardrobe-retained":return EddaWardrobeFixtures.Compare(false);
    case "edda-wardrobe-candidate":return EddaWardrobeFixtures.Compare(true);
    case "edda-wardrobe-poses":return EddaWardrobeFixtures.Start("poses");
    case "edda-wardrobe-equipment":return EddaWardrobeFixtures.Start("equipment");
    case "edda-wardrobe-lifecycle":return EddaWardrobeFixtures.Start("lifecycle");
    case "edda-wardrobe-result":return EddaWardrobeFixtures.Result();
    case "edda-wardrobe-release":return EddaWardrobeFixtures.Release();
    case "edda-wardrobe-visit":return EddaWardrobeFixtures.Visit();
    case "edda-wardrobe-review-front":return EddaWardrobeFixtures.Review(0f);
    case "edda-wardrobe-review-back":return EddaWardrobeFixtures.Review(180f);
    case "edda-wardrobe-review-side":return EddaWardrobeFixtures.Review(90f);
    case "edda-wardrobe-hold-walk":return EddaWardrobeFixtures.Hold("moving walk");
    case "edda-wardrobe-hold-crouch":return EddaWardrobeFixtures.Hold("crouch");
    case "edda-wardrobe-hold-sit":return EddaWardrobeFixtures.Hold("sit");
    case "edda-wardrobe-hold-idle":return EddaWardrobeFixtures.Hold("idle");
    case "edda-wardrobe-hold-head":return EddaWardrobeFixtures.Hold("head turn");
    case "edda-wardrobe-hold-tool":return EddaWardrobeFixtures.Hold("equipment");
    case "yrsa-skin-materials":return GarmentFixtures.Materials();
    case "yrsa-skin-visit":return GarmentFixtures.Visit();
    case "yrsa-skin-export":return GarmentFixtures.Export();
    case "yrsa-skin-poses":return GarmentFixtures.Poses();
    case "yrsa-skin-pose-status":return GarmentFixtures.PoseStatus();
    case "yrsa-skin-off":return GarmentFixtures.Toggle(false);
    case "yrsa-skin-on":return GarmentFixtures.Toggle(true);
    case "yrsa-skin-review":return GarmentFixtures.Review(false);
    case "yrsa-skin-review-back":return GarmentFixtures.Review(true);
    case "b05-start":return GreenwardFixtures.Start();
    case "b05-survey":return GreenwardFixtures.Survey();
    case "b05-clear-fixture":return GreenwardFixtures.ClearPlot();
    case "b05-wood":return GreenwardFixtures.Contribute("Wood");
    case "b05-finewood":return GreenwardFixtures.Contribute("FineWood");
    case "b05-bones":return GreenwardFixtures.Contribute("BoneFragments");
    case "b05-bronze":return GreenwardFixtures.Contribute("Bronze");
    case "b05-leather":return GreenwardFixtures.Contribute("LeatherScraps");
    case "b05-berries":return GreenwardFixtures.Contribute("Raspberry");
    case "b05-resin":return GreenwardFixtures.Contribute("Resin");
    case "b05-coal":return GreenwardFixtures.Contribute("Coal");
    case "b05-block":return GreenwardFixtures.Blocked();
    case "b05-interrupt":return GreenwardFixtures.Interrupt();
    case "b05-finish":return GreenwardFixtures.Finish();
    case "b05-policy":return TradingPostFixtures.Policy(true);
    case "b05-access":return GreenwardFixtures.Access();
    case "b05-access-status":return GreenwardFixtures.AccessStatus();
    case "b05-refill":return GreenwardFixtures.Refill();
    case "b05-recruit":return GreenwardFixtures.Recruit();
    case "b05-visit":return GreenwardFixtures.Visit();
    case "b05-review":return GreenwardFixtures.Review(false);
    case "b05-review-inside":return GreenwardFixtures.Review(true);
    case "b03-start":return TradingPostFixtures.Start();
    case "b03-wood":return TradingPostFixtures.Contribute("Wood");
    case "b03-coal":return TradingPostFixtures.Contribute("Coal");
    case "b03-block":return TradingPostFixtures.Blocked();
    case "b03-interrupt":return TradingPostFixtures.Interrupt();
    case "b03-finish":return TradingPostFixtures.Finish();
    case "b03-policy":return TradingPostFixtures.Policy(false);
    case "b03-access":return TradingPostFixtures.Access();
    case "b03-access-status":return TradingPostFixtures.AccessStatus();
    case "b03-fix-prototype-jamb":return TradingPostFixtures.FixPrototypeJamb();
    case "b03-visit":return TradingPostFixtures.Visit();
    case "b03-review":return TradingPostFixtures.Review(false);
    case "b03-review-inside":return TradingPostFixtures.Review(true);
    case "scales-status":return NpcVisuals.ScalesStatus();
    case "sign-readability-selftest":return SignReadability.Verify();
    case "sign-readability-status":return SignReadability.Status();
    case "construction-test-start":return ConstructionFixtures.Start();
    case "construction-test-reset":return ConstructionFixtures.ResetLab();
    case "construction-test-survey":return ConstructionFixtures.SurveyProbe();
    case "yard-probe":return ConstructionFixtures.YardProbe();
    case "construction-test-wood":return ConstructionFixtures.Contribute("Wood");
    case "construction-test-stone":return ConstructionFixtures.Contribute("Stone");
    case "construction-test-coal":return ConstructionFixtures.Contribute("Coal");
    case "construction-test-block":return ConstructionFixtures.Blocked();
    case "construction-test-interrupt":return ConstructionFixtures.Interrupt();
    case "construction-test-turnin":return ConstructionFixtures.TurnIn();
    case "construction-test-fuel":return ConstructionFixtures.Fuel();
    case "worker-persistence-start":return WorkerPersistenceFixture.Start();
    case "worker-persistence-status":return WorkerPersistenceFixture.Status();
    case "worker-persistence-cleanup":return WorkerPersistenceFixture.Cleanup();
    case "visual-probe":return NpcVisuals.Probe("rpg_quartermaster");
    case "visual-status":return NpcVisuals.Status();
    case "visual-export-rig":return NpcVisuals.ExportRig("rpg_quartermaster");
    case "visual-review":return NpcVisuals.Review(false,false,false,"rpg_quartermaster");
    case "visual-review-side":return NpcVisuals.Review(true,false,false,"rpg_quartermaster");
    case "visual-review-keys":return NpcVisuals.Review(true,false,true,"rpg_quartermaster");
    case "visual-review-reset":return NpcVisuals.Review(false,true,false,"rpg_quartermaster");
    case "visual-fixture-off":return NpcVisuals.Fixture("off");
    case "visual-fixture-on":return NpcVisuals.Fixture("on");
    case "visual-fixture-rebuild":return NpcVisuals.Fixture("rebuild");
    case "visual-fixture-occupy-hand":return NpcVisuals.Fixture("occupy-hand");
    case "visual-fixture-clear-hand":return NpcVisuals.Fixture("clear-hand");
    case "brokk-review":return NpcVisuals.Review(false,false,false,"rpg_supply");
    case "brokk-review-side":return NpcVisuals.Review(true,false,false,"rpg_supply");
    case "brokk-probe":return NpcVisuals.Probe("rpg_supply");
    case "brokk-export-rig":return NpcVisuals.ExportRig("rpg_supply");
    case "brokk-trade-selftest":return NpcVisuals.BrokkTradeFixture();
    case "brokk-fixture-off":return NpcVisuals.BrokkFixture("off");
    case "brokk-fixture-on":return NpcVisuals.BrokkFixture("on");
    case "brokk-fixture-rebuild":return NpcVisuals.BrokkFixture("rebuild");
    case "story-status":return StoryNetwork.Snapshot(TravBridge.Context());
    case "story-selftest":return StoryFixtures.Run();
    case "story":Instance.Notebook.Open(4);return "World campaign notebook opened";
    case "chapter-selftest":return ChapterFixtures.Run(false);
    case "chapter-continuation-selftest":return ChapterFixtures.Run(true);
    case "notebook-selftest":return ChapterFixtures.Notebook();
    case "crew":Instance.Notebook.Open(1);return "Crew notebook opened";
    case "town":Instance.Notebook.Open(2);return "Town notebook opened";
    case "notes":Instance.Notebook.Open(3);return "Personal notes opened";
    // Reports whether the notebook UI is open, its crew roster, and whether the notebook item
    // prefab was registered in ObjectDB, which shows if the OnVanillaPrefabsAvailable hook ran.
    case "ui-status":return new{open=Instance.Notebook.Opened,crew=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Instance.Notebook.Crew.Members,m=>new{m.Name,m.Role,m.State})),roster=Instance.Notebook.Crew.Status,book=ObjectDB.instance.GetItemPrefab("RB_SettlementNotebook")!=null};
    // Saves the player profile, the world and the bridge's own data in that order, without closing
    // the notebook or saving the chapter.
    case "save":Game.instance.SavePlayerProfile(true, false);ZNet.instance.Save(false, false, false);TravBridge.Save();return "Save requested";
    case "finish":
     // Finish closes the notebook and also saves the chapter runtime, unlike save.
     Instance.Notebook.Close();Game.instance.SavePlayerProfile(true,false);ZNet.instance.Save(false,false,false);TravBridge.Save();Instance.Chapter.Save();
     // Setting the config value to false makes the next Update return at the diagnostics check, so
     // the inbox stops being read after this response is written.
     Instance.diagnostics.Value=false;return "Saved original player and town state; diagnostic inbox disabled.";
    case "quit":Application.Quit();return "Quit requested";
    // Any name not matched above ends here, and the exception text is returned to the console or
    // written as an ok=false response.
    default:throw new System.InvalidOperationException("Supported actions: status, setup, selftest, save, quit.");
   }
  }
  /// <summary>
  /// An NPC counts as guild-tagged only when its ZDO is valid and holds exactly "greenward" under
  /// GuildKey. Untagged NPCs read the empty default and fail.
  /// </summary>
  internal static bool Tagged(ValheimNpc.VikingNpc npc)=>npc!=null && npc.NetView!=null && npc.NetView.IsValid() && npc.NetView.GetZDO().GetString(GuildKey,"")=="greenward";
  /// <summary>
  /// True only on a listen-server host (a server that is not dedicated) and only for the local
  /// player object, so a remote player reference or a dedicated server always fails.
  /// </summary>
  internal static bool HostPlayer(Player player)=>player!=null && ZNet.instance!=null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && player==Player.m_localPlayer;
  /// <summary>
  /// The first path is the configured world list. Without a match, only the two prototype world
  /// names can pass, and they also need the -rb-b04-prototype command-line flag, a marker file
  /// under the config folder, and a local world save.
  /// </summary>
  internal static bool TestWorld {get{
   if(ZNet.instance==null)return false;
   if(WorldPolicy.Enabled(ZNet.instance.GetWorldName(),Instance?.enabledWorlds?.Value))return true;
   if(ZNet.instance.GetWorldName()!="RPGTestB04"&&ZNet.instance.GetWorldName()!="RPGTestB04Construction")return false;
   if(!System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(),"-rb-b04-prototype")||
    !System.IO.File.Exists(System.IO.Path.Combine(Paths.ConfigPath,"B04Prototype","ISOLATED-COPY.txt")))return false;
   // Reads ZNet's private static world field by reflection, because the save path and file source
   // are needed and only that field holds them.
   World world=(World)AccessTools.Field(typeof(ZNet),"m_world").GetValue(null);
   // The saves folder sits two levels above the BepInEx config path. The trailing separator makes
   // the prefix match a real child path, so a sibling folder whose name only starts with "saves"
   // does not pass.
   return world!=null&&world.m_fileSource==FileHelpers.FileSource.Local&&System.IO.Path.GetFullPath(world.GetSaveFWLPath()).StartsWith(
    System.IO.Path.Combine(System.IO.Directory.GetParent(Paths.ConfigPath).Parent.FullName,"saves")+System.IO.Path.DirectorySeparatorChar,
    System.StringComparison.OrdinalIgnoreCase);
  }}
  /// <summary>
  /// Shows a centre-screen message after SettlementNames.Display transforms it. A null player is
  /// ignored, so callers can pass possibly missing players.
  /// </summary>
  internal static void Say(Player player,string message){if(player!=null)player.Message(MessageHud.MessageType.Center,SettlementNames.Display(message));}
  /// <summary>
  /// Returns a rejection message, or null when the hire may go ahead, as TryHire reads it. Non-host
  /// callers get the local check from HiringNetwork, and only the host gathers full facts.
  /// </summary>
  internal static string Check(ValheimNpc.VikingNpc npc,Player player,bool promise){
   bool authenticatedHost=HostPlayer(player);
   if(!authenticatedHost)return HiringNetwork.CheckLocal(npc,player,promise);
   // The per-player hire limit is read by reflection from the NPC mod's static config entry, so a
   // renamed or retyped field throws here instead of giving a default.
   int limit=((ConfigEntry<int>)AccessTools.Field(typeof(ValheimNpc.Plugin),"MaxHiredPerPlayer").GetValue(null)).Value;
   // The reputation value comes from the NPC mod's Reputation.Get, called through TravBridge. Any
   // value of zero or more sets the Trusted fact.
   bool trusted=authenticatedHost&&(int)TravBridge.Call(AccessTools.TypeByName("ValheimNpc.Reputation"),"Get",new object[]{player})>=0;
   HireFacts facts=new HireFacts{Authenticated=authenticatedHost,CorrectWorld=TestWorld,VersionsValid=VersionsValid,
    Valid=npc!=null && npc.NetView!=null && npc.NetView.IsValid(),Eligible=npc!=null && !npc.IsHostile() && !npc.IsTrader()
     && !(bool)AccessTools.Method(typeof(ValheimNpc.VikingNpc),"IsNpcResident").Invoke(npc,null) && !npc.IsDowned(),Hired=npc!=null && npc.IsHired(),
    Distance=player==null || npc==null? float.PositiveInfinity : Vector3.Distance(player.transform.position,npc.transform.position),
    Rank=authenticatedHost && TravBridge.HasRank(), HasCapacity=authenticatedHost && ValheimNpc.VikingNpc.CountHired(player)<limit, Trusted=trusted,
    Promise=promise,Coins=player==null?0:player.GetInventory().CountItems("$item_coins")};
   // HiringPolicy holds the decision rules. This method only collects the inputs, so changing what
   // blocks a hire belongs there, not here.
   return HiringPolicy.Reject(facts);
  }
  /// <summary>
  /// Returns true when the recruit ends up hired by this player, even when a later step fails. Each
  /// outcome is shown to the player with Say and returned through message.
  /// </summary>
  internal static bool TryHire(ValheimNpc.VikingNpc npc,Player player,bool promise,out string message){
   message=Check(npc,player,promise); if(message!=null){Say(player,message);return false;}
   // The host must own the recruit's ZDO before the hire RPC can change it. If the claim has not
   // taken effect, the hire stops before any coins move.
   npc.NetView.ClaimOwnership(); if(!npc.NetView.IsOwner()){message="Waiting for the host to own this recruit; try again.";Say(player,message);return false;}
   // The coin count before the debit is kept so that the exact amount can be checked and restored
   // on failure.
   Inventory inventory=player.GetInventory();int before=inventory.CountItems("$item_coins");
   try{
    inventory.RemoveItem("$item_coins",HiringPolicy.Price);
    // Checks that the debit was exact. For example, with 50 coins before and a price of 20, the
    // count must now read 30, and any other value throws and triggers the refund in the catch.
    if(inventory.CountItems("$item_coins")!=before-HiringPolicy.Price)throw new System.InvalidOperationException("Coin debit was not exact; recruit not hired.");
    // Dictionary.Add throws if this recruit already has an entry, which sends the hire to the
    // catch with coins restored.
    Permits.Add(npc,player.GetPlayerID());
    // The hire RPC is called directly by reflection with the local session id, so it runs on the
    // host now instead of going over the network.
    AccessTools.Method(typeof(ValheimNpc.VikingNpc),"RPC_Hire").Invoke(npc,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),player.GetPlayerName(),0,0L});
    // Checks both the hired flag and the owner id, since the RPC can return without hiring for
    // this player.
    if(!npc.IsHired()||npc.GetOwnerId()!=player.GetPlayerID())throw new System.InvalidOperationException("Recruit did not acquire the expected owner.");
    // The job set is not decoded here. Success is judged only by HasJob(Woodcutting) below.
    AccessTools.Method(typeof(ValheimNpc.VikingNpc),"RPC_SetJobs").Invoke(npc,new object[]{ZDOMan.GetSessionID(),player.GetPlayerID(),"1"});
    if(!npc.HasJob(ValheimNpc.VikingJob.Woodcutting))throw new System.InvalidOperationException("Worker assignment failed; contact the guildmaster before retrying.");
    // One audit line records the recruit's ZDO id, the player id and the price charged.
    Audit("hire",new{worker=npc.NetView.GetZDO().m_uid.ToString(),player=player.GetPlayerID(),price=HiringPolicy.Price});
    message="Greenward woodcutter hired for "+HiringPolicy.Price+" Coins. Assign a home, give them an axe, and fund wages at the treasury.";Say(player,message);return true;
   }catch(System.Exception ex){
    // The catch decides by the recruit's real state, not by which step threw. A hire that already
    // committed keeps the fee and returns true, so the player is not charged again on retry.
    bool hired=npc.IsHired()&&npc.GetOwnerId()==player.GetPlayerID();
    // SetCoins restores the count to the value before the debit, which also covers a debit that
    // removed too many or too few coins.
    if(!hired)SetCoins(player,before);
    message=hired?"The hire completed, but worker setup needs attention. No second fee will be charged.":"Guild hire failed; your Coins were restored.";
    Instance.Logger.LogError(ex);Audit("hire-error",new{committed=hired,error=ex.GetBaseException().Message});Say(player,message);return hired;
   }
   finally{Permits.Remove(npc);}
  }
  internal static bool AuthorizedRpc(ValheimNpc.VikingNpc npc,long sender,long playerId)=>HiringNetwork.AuthorizedRpc(npc,sender,playerId);
  /// <summary>
  /// Moves the coin count to exactly the wanted value, removing the surplus or adding new stacks. A
  /// refund of 250 with a max stack of 100 adds stacks of 100, 100 and 50. A full inventory throws
  /// partway through, leaving only the stacks already added.
  /// </summary>
  internal static void SetCoins(Player player,int wanted){
   Inventory inventory=player.GetInventory();int difference=wanted-inventory.CountItems("$item_coins");
   if(difference<0)inventory.RemoveItem("$item_coins",-difference);
   while(difference>0){
    // Each stack is cloned from the Coins prefab's item data and given the prefab as its drop, so
    // each added stack is a separate item like one picked up from the world.
    GameObject prefab=ObjectDB.instance.GetItemPrefab("Coins");ItemDrop.ItemData item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_dropPrefab=prefab;item.m_stack=System.Math.Min(difference,item.m_shared.m_maxStackSize);int added=item.m_stack;
    if(!inventory.AddItem(item))throw new System.InvalidOperationException("No space for the exact Coin refund.");difference-=added;
   }
  }
  /// <summary>
  /// Appends one JSON object per line to hiring-audit.jsonl, creating the folder if needed. Each
  /// line carries a UTC time, the kind, whether the diagnostics fixture was active, and the detail
  /// object.
  /// </summary>
  internal static void Audit(string kind,object detail){string dir=System.IO.Path.Combine(Paths.ConfigPath,"FenraTro");System.IO.Directory.CreateDirectory(dir);
   System.IO.File.AppendAllText(System.IO.Path.Combine(dir,"hiring-audit.jsonl"),Newtonsoft.Json.JsonConvert.SerializeObject(new{utc=System.DateTime.UtcNow,kind,testFixture=Diagnostics.Testing,detail})+System.Environment.NewLine);}
  /// <summary>
  /// The lowercase property names match the keys in request.json, which Newtonsoft maps to these
  /// properties when Update reads the inbox.
  /// </summary>
  private sealed class DiagnosticRequest{public string id{get;set;} public string action{get;set;}}
 }
}
