/*
 * Adds cosmetic props to two NPCs and a trading-post counter in the test world, and offers tools
 * to inspect, toggle and check them. Prop meshes come from embedded JSON packs that Load turns
 * into cached Unity meshes and materials; Attach then builds GameObjects that share those cached
 * assets. Tick, throttled to once a second, drives the other cosmetic modules, then TickScales,
 * TickBrokk and the Edda pass, each of which either removes its markers when switched off or
 * builds missing ones. Marker components let every pass skip targets already dressed and let
 * Status, the fixtures and Dispose find the props. Until Configure has bound the settings, every
 * pass treats its feature as off.
 */
namespace FenraTro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TravsServerNPCs.Npc;
using UnityEngine;

internal static class NpcVisuals
{
    /// <summary>
    /// meshes maps each asset name to its built parts; resources records which embedded packs have
    /// been merged into it, so each pack is read once until Dispose clears both.
    /// </summary>
    private static readonly Dictionary<string,List<LoadedPart>> meshes = new(); private static readonly HashSet<string> resources = new();
    /// <summary>
    /// These classes mirror the embedded JSON: positions and normals are flat xyz triples, uv flat
    /// pairs, and color four floats read as RGBA.
    /// </summary>
    private sealed class Pack{public int schema{get;set;} public Asset[] assets{get;set;}}
    private sealed class Asset{public string name{get;set;} public int triangles{get;set;} public Part[] parts{get;set;}}
    private sealed class Part{public string name{get;set;} public float[] positions{get;set;} public float[] normals{get;set;} public float[] uv{get;set;} public Submesh[] submeshes{get;set;} public Paint[] materials{get;set;}}
    private sealed class Submesh{public int material{get;set;} public int[] triangles{get;set;}}
    private sealed class Paint{public string name{get;set;} public float[] color{get;set;}}
    /// <summary>
    /// The runtime form of one Part: a mesh plus one material per submesh, in submesh order, shared
    /// by every prop built from it.
    /// </summary>
    private sealed class LoadedPart{public Mesh mesh;public Material[] materials;}
    /// <summary>
    /// failed and brokkFailed stop their passes after an exception, and nothing in this class
    /// clears them, not even Dispose. next holds the unscaled time before which Tick does nothing.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<bool> enabled;private static BepInEx.Configuration.ConfigEntry<bool> brokkEnabled;private static BepInEx.Configuration.ConfigEntry<bool> scalesEnabled;private static bool failed,brokkFailed;private static float next;
    /// <summary>
    /// Garment and wardrobe settings are bound first, then the three prop switches, each defaulting
    /// to on.
    /// </summary>
    internal static void Configure(BepInEx.Configuration.ConfigFile config){SkinnedGarments.Configure(config);EddaWardrobe.Configure(config);enabled=config.Bind("Cosmetics","EnableEddaAccessories",true,"Original ledger and belt keys on Edda. Cosmetic only; disable to return to native visuals.");brokkEnabled=config.Bind("Cosmetics","EnableBrokkAccessories",true,"Original stock tally and belt pouch on Brokk. Cosmetic only; scales are reserved for a counter.");scalesEnabled=config.Bind("Cosmetics","EnableTradingPostScales",true,"Original decorative coin scales on the completed shared trading-post counter. No inventory or weighing mechanic.");}
    private static void Load(string resource="EddaProps")
    {
        // Tick calls Load for every newly dressed NPC, so a pack already merged must return here
        // at once.
        if(resources.Contains(resource))return;
        Pack pack;using(var s=typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro."+resource+".json"))using(var r=new StreamReader(s))pack=Newtonsoft.Json.JsonConvert.DeserializeObject<Pack>(r.ReadToEnd());
        // Only schema 1 with exactly three assets is accepted.
        if(pack?.schema!=1||pack.assets?.Length!=3)throw new InvalidDataException("Invalid original prop mesh pack: "+resource);
        // Every prop material is copied from the first chest material using the Custom/Piece
        // shader with _Color, so props share the building-piece shader; First throws if none
        // matches, and the callers' catch blocks handle that.
        var template=ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r=>r.sharedMaterials).First(m=>m.shader.name=="Custom/Piece"&&m.HasProperty("_Color"));
        // Each material gets a white main texture, the pack colour converted with .gamma, black
        // emission, no normal map and smoothness 0.15 where the shader has it; vertex colours are
        // all white.
        var loaded=new List<LoadedPart>();var staged=new Dictionary<string,List<LoadedPart>>();
        // The load is all-or-nothing. Each part joins loaded before it is filled, and
        // loadedPart.materials is refreshed after every new material, so the catch destroys every mesh
        // and material made so far. Each part needs positions in threes, normals of the same
        // length, two UV floats per vertex, triangle indices in threes within 0..vertexCount-1,
        // and material indices within the part's own list. A name already in meshes throws. A name
        // repeated inside one pack makes staged.Add throw, and the same cleanup runs.
        try{foreach(var asset in pack.assets){if(meshes.ContainsKey(asset.name))throw new InvalidDataException("Duplicate original prop name: "+asset.name);var list=new List<LoadedPart>();foreach(var piece in asset.parts){var count=piece.positions.Length/3;if(piece.positions.Length%3!=0||piece.normals.Length!=piece.positions.Length||piece.uv.Length!=count*2)throw new InvalidDataException("Invalid mesh attributes: "+asset.name);var mesh=new Mesh{name=piece.name};var loadedPart=new LoadedPart{mesh=mesh,materials=Array.Empty<Material>()};loaded.Add(loadedPart);mesh.vertices=Enumerable.Range(0,count).Select(i=>new Vector3(piece.positions[i*3],piece.positions[i*3+1],piece.positions[i*3+2])).ToArray();mesh.normals=Enumerable.Range(0,count).Select(i=>new Vector3(piece.normals[i*3],piece.normals[i*3+1],piece.normals[i*3+2])).ToArray();mesh.uv=Enumerable.Range(0,count).Select(i=>new Vector2(piece.uv[i*2],piece.uv[i*2+1])).ToArray();mesh.colors=Enumerable.Repeat(Color.white,count).ToArray();mesh.subMeshCount=piece.submeshes.Length;var materials=new List<Material>();for(int s=0;s<piece.submeshes.Length;s++){var sub=piece.submeshes[s];if(sub.triangles.Length%3!=0||sub.triangles.Any(v=>v<0||v>=count))throw new InvalidDataException("Invalid triangles: "+asset.name);mesh.SetTriangles(sub.triangles,s);if(sub.material<0||sub.material>=piece.materials.Length)throw new InvalidDataException("Invalid material index: "+asset.name);var paint=piece.materials[sub.material];var material=new Material(template){name=paint.name};materials.Add(material);loadedPart.materials=materials.ToArray();material.SetTexture("_MainTex",Texture2D.whiteTexture);material.SetColor("_Color",new Color(paint.color[0],paint.color[1],paint.color[2],paint.color[3]).gamma);if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",Color.black);if(material.HasProperty("_BumpMap"))material.SetTexture("_BumpMap",null);material.DisableKeyword("_NORMALMAP");foreach(var property in new[]{"_Glossiness","_Smoothness"})if(material.HasProperty(property))material.SetFloat(property,.15f);}mesh.RecalculateBounds();list.Add(loadedPart);}staged.Add(asset.name,list);}}catch{foreach(var part in loaded){UnityEngine.Object.Destroy(part.mesh);foreach(var mat in part.materials)UnityEngine.Object.Destroy(mat);}throw;}
        // Reached only when every asset built. Since the resource is marked last, a pack that
        // threw stays unmarked and would be read again by a later call.
        foreach(var item in staged)meshes.Add(item.Key,item.Value);resources.Add(resource);
    }
    /// <summary>
    /// The root's local scale is the visual's world scale divided per axis by the bone's, so the
    /// prop shows at the visual's scale whatever the bone's own scale; boneMetres is multiplied by
    /// the same factor. Example: bone lossyScale 0.01 and visual 1 give local scale 100, so an
    /// offset of 0.2 becomes local 20, which is 0.2 in world units. Children share the cached mesh
    /// and materials, so no per-prop copies are made.
    /// </summary>
    private static GameObject Attach(GameObject visual,Transform bone,string asset,Vector3 boneMetres,Quaternion rotation){var root=new GameObject(asset);root.transform.SetParent(bone,false);var boneScale=bone.lossyScale;var visualScale=visual.transform.lossyScale;root.transform.localScale=new Vector3(visualScale.x/boneScale.x,visualScale.y/boneScale.y,visualScale.z/boneScale.z);root.transform.localPosition=Vector3.Scale(boneMetres,root.transform.localScale);root.transform.localRotation=rotation;foreach(var part in meshes[asset]){var child=new GameObject(part.mesh.name,typeof(MeshFilter),typeof(MeshRenderer));child.transform.SetParent(root.transform,false);child.GetComponent<MeshFilter>().sharedMesh=part.mesh;child.GetComponent<MeshRenderer>().sharedMaterials=part.materials;}return root;}
    /// <summary>
    /// Runs at most once per unscaled second and only with a local player. The other modules and
    /// the scales and Brokk passes run before the Edda checks, so Edda's early returns never skip
    /// them.
    /// </summary>
    internal static void Tick(){if(!Player.m_localPlayer||Time.unscaledTime<next)return;next=Time.unscaledTime+1f;SkinnedGarments.Tick();EddaWardrobe.Tick();YrsaFittingFixtures.Tick();TickScales();TickBrokk();
      // Switching Edda off or leaving the test world removes her props; a failed pass or a missing
      // ZNetScene leaves them as they are.
      if(enabled?.Value!=true||!Plugin.TestWorld){foreach(var m in VisualInstances<EddaPropMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);return;}if(failed||ZNetScene.instance==null)return;
      // Only NPCs whose network record has the rpg_quartermaster profile are dressed, and a visual
      // already holding a marker is skipped, so a rebuilt visual is dressed again. A humanoid
      // Animator with left hand and hips is required; the ledger takes EddaLedgerGrip's pose on
      // the hand, the keys sit on the hips turned 90° about X. HandSlot is the hand's
      // LeftHand_Attach child or null. Any exception sets failed and removes every Edda marker, so
      // no half-built set remains.
      try{foreach(var npc in LoadedNpcs.All.Where(n=>n&&n.isActiveAndEnabled&&n.GetComponent<ZNetView>()?.GetZDO()?.GetString("tsn_profile","")=="rpg_quartermaster")){var visual=Visual(npc);if(!visual||visual.GetComponentInChildren<EddaPropMarker>(true))continue;var animator=visual.GetComponentInChildren<Animator>(true);if(!animator||!animator.isHuman)continue;var hand=animator.GetBoneTransform(HumanBodyBones.LeftHand);var hip=animator.GetBoneTransform(HumanBodyBones.Hips);if(!hand||!hip)continue;Load("EddaProps");var marker=new GameObject("RB_EddaAccessories").AddComponent<EddaPropMarker>();marker.transform.SetParent(visual.transform,false);marker.Ledger=Attach(visual,hand,"RB_N01_Ledger_v02",EddaLedgerGrip.Anchor,EddaLedgerGrip.Rotation);marker.Ledger.AddComponent<EddaLedgerGrip>().Bind(hand);marker.Keys=Attach(visual,hip,"RB_N01_UtilityKeys_v02",new Vector3(-0.2f,0.1f,0.23f),Quaternion.Euler(90f,0,0));marker.HandSlot=hand.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="LeftHand_Attach");}}
        catch(Exception ex){failed=true;foreach(var m in VisualInstances<EddaPropMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);Plugin.Instance.LogWarning("Edda accessories disabled: "+ex.GetBaseException().Message);}
    }
    /// <summary>
    /// Same pass as Edda's for the rpg_supply profile, needing only the hips: tally and pouch sit
    /// at mirrored x offsets of -0.2 and 0.2 at the same depth. Its own brokkFailed flag keeps a
    /// Brokk failure from touching Edda's props.
    /// </summary>
    private static void TickBrokk(){if(brokkEnabled?.Value!=true||!Plugin.TestWorld){foreach(var m in VisualInstances<BrokkPropMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);return;}if(brokkFailed||ZNetScene.instance==null)return;try{foreach(var npc in LoadedNpcs.All.Where(n=>n&&n.isActiveAndEnabled&&n.GetComponent<ZNetView>()?.GetZDO()?.GetString("tsn_profile","")=="rpg_supply")){var visual=Visual(npc);if(!visual||visual.GetComponentInChildren<BrokkPropMarker>(true))continue;var animator=visual.GetComponentInChildren<Animator>(true);if(!animator||!animator.isHuman)continue;var hip=animator.GetBoneTransform(HumanBodyBones.Hips);if(!hip)continue;Load("BrokkProps");var marker=new GameObject("RB_BrokkAccessories").AddComponent<BrokkPropMarker>();marker.transform.SetParent(visual.transform,false);marker.Tally=Attach(visual,hip,"RB_N02_StockTally_v02",new Vector3(-0.2f,-0.1f,0.24f),Quaternion.identity);marker.Pouch=Attach(visual,hip,"RB_N02_PatchedPouch_v02",new Vector3(0.2f,-0.065f,0.24f),Quaternion.identity);}}catch(Exception ex){brokkFailed=true;foreach(var m in VisualInstances<BrokkPropMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);Plugin.Instance.LogWarning("Brokk accessories disabled: "+ex.GetBaseException().Message);}}
    /// <summary>
    /// One live marker ends the pass, so at most one scale set exists. There is no failure flag: an
    /// exception switches the setting off, and the next tick then removes any marker a failed
    /// attempt left.
    /// </summary>
    private static void TickScales(){if(scalesEnabled?.Value!=true||!Plugin.TestWorld){foreach(var marker in VisualInstances<TradingScalesMarker>.Active)UnityEngine.Object.Destroy(marker.gameObject);return;}try{if(VisualInstances<TradingScalesMarker>.Active.Count>0)return;var chapter=ChapterRuntime.Current;Vector3 anchor;
        // The anchor comes from the local chapter state when it is ready and the trading post
        // complete; otherwise from the network story view, used only when it belongs to this
        // world, lists trading_post as built and has a b03 site.
        if(chapter?.Ready==true&&ChapterRules.Complete(chapter.State,"trading_post"))anchor=TradingPostConstruction.Anchor(chapter.State.B03);
        else{var view=StoryNetwork.View;if(view?.World!=ZNet.instance.GetWorldUID()||view.BuiltProjects?.Contains("trading_post")!=true)return;var site=view.Sites?.FirstOrDefault(s=>s.Id=="b03");if(site==null)return;anchor=new Vector3(site.X,site.Y,site.Z);}
        // A null counter just ends this tick, so the next tick tries again. The coin scales come
        // from the Brokk pack, so that pack is loaded here too.
        var counter=TradingPostConstruction.Counter(anchor);if(counter==null||counter.GetComponentInChildren<TradingScalesMarker>(true))return;Load("BrokkProps");var marker=new GameObject("RB_TradingPostScales").AddComponent<TradingScalesMarker>();marker.transform.SetParent(counter.transform,false);
        // The cast below throws if this call returns null or anything other than a Bounds, and the
        // catch then disables the scales.
        object bounds=TravBridge.Call(HarmonyLib.AccessTools.TypeByName("ValheimNpc.NpcModules"),"PieceBounds",counter.gameObject);
        // Passing the counter as both visual and bone gives a local scale of one, so the scales
        // sit at the counter's origin in x and z, 0.01 above the returned bounds' top.
        marker.Scales=Attach(counter.gameObject,counter.transform,"RB_N02_CoinScales_v02",new Vector3(0,((Bounds)bounds).max.y+.01f,0),Quaternion.identity);
        }catch(Exception ex){scalesEnabled.Value=false;Plugin.Instance.LogWarning("Trading-post scales disabled: "+ex.GetBaseException().Message);}}
    /// <summary>
    /// Reports the scales switch plus each live set's transform and component counts.
    /// </summary>
    internal static object ScalesStatus()=>new{enabled=scalesEnabled?.Value,instances=VisualInstances<TradingScalesMarker>.Active.Select(m=>PropStatus(m.Scales)).ToArray()};
    /// <summary>
    /// Other modules go first, then all three marker kinds, and only then the meshes and materials
    /// the props share. Clearing resources lets Load read the packs again later.
    /// </summary>
    internal static void Dispose(){YrsaFittingFixtures.Dispose();SkinnedGarments.Dispose();EddaWardrobe.Dispose();foreach(var m in VisualInstances<EddaPropMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);foreach(var m in VisualInstances<BrokkPropMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);foreach(var m in VisualInstances<TradingScalesMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);foreach(var p in meshes.Values.SelectMany(p=>p)){UnityEngine.Object.Destroy(p.mesh);foreach(var m in p.materials)UnityEngine.Object.Destroy(m);}meshes.Clear();resources.Clear();}
    private static object PropStatus(GameObject prop)
    {
        // A missing or destroyed prop reports as null.
        if(!prop)return null;var transform=prop.transform;var p=transform.localPosition;var q=transform.localRotation;
        // Position and rotation are local to the prop's parent bone or counter; bounds come from
        // the first MeshRenderer found. Attach adds no colliders, network views or items, so these
        // counts show only what else sits under the prop.
        return new{active=prop.activeSelf,renderers=prop.GetComponentsInChildren<MeshRenderer>(true).Length,bounds=prop.GetComponentInChildren<MeshRenderer>(true).bounds.size.ToString(),colliders=prop.GetComponentsInChildren<Collider>(true).Length,networkViews=prop.GetComponentsInChildren<ZNetView>(true).Length,items=prop.GetComponentsInChildren<ItemDrop>(true).Length,position=new[]{p.x,p.y,p.z},rotation=new[]{q.x,q.y,q.z,q.w}};
    }
    /// <summary>
    /// Edda and Brokk summary: switches, failure flags, the asset names now cached, and per-marker
    /// prop status.
    /// </summary>
    internal static object Status()=>new{enabled=enabled?.Value,failed,loaded=meshes.Keys.ToArray(),instances=VisualInstances<EddaPropMarker>.Active.Select(m=>new{ledger=PropStatus(m.Ledger),keys=PropStatus(m.Keys)}).ToArray(),brokk=new{enabled=brokkEnabled?.Value,failed=brokkFailed,instances=VisualInstances<BrokkPropMarker>.Active.Select(m=>new{tally=PropStatus(m.Tally),pouch=PropStatus(m.Pouch)}).ToArray()}};
    internal static object Review(bool side=false,bool reset=false,bool opposite=false,string profile="rpg_quartermaster")
    {
        // The world check runs first, so even a reset needs the construction world.
        EnsureLab();var camera=GameCamera.instance??throw new InvalidOperationException("Wait for the game camera.");
        if(reset){if(GameCamera.InFreeFly())camera.ToggleFreeFly();return "Normal player camera restored.";}
        // Find throws unless exactly one NPC has the profile; the hips supply the body's facing.
        var npc=Find(profile);var npcTransform=npc.transform;var animator=Visual(npc).GetComponentInChildren<Animator>(true);var hips=animator.GetBoneTransform(HumanBodyBones.Hips);
        // Only the hips' yaw is kept, so a tilted pose does not tilt the camera offset.
        var flat=Quaternion.Euler(0,hips.eulerAngles.y,0);
        // Front view sits 2.8 ahead and 0.4 aside, side view 2.6 to either side, both 1.05 up,
        // turned by that yaw. Example: yaw 90° turns (0.4, 1.05, 2.8) into (2.8, 1.05, -0.4).
        var position=npcTransform.position+flat*(side?new Vector3(opposite?-2.6f:2.6f,1.05f,.8f):new Vector3(.4f,1.05f,2.8f));
        // Aims at a point 0.95 above the NPC's origin.
        var rotation=Quaternion.LookRotation(npcTransform.position+Vector3.up*.95f-position);
        if(!GameCamera.InFreeFly())camera.ToggleFreeFly();camera.SetFreeFlySmoothness(0);
        camera.GetComponent<Camera>().fieldOfView=40;
        camera.transform.SetPositionAndRotation(position,rotation);
        // Free-fly keeps its own yaw and pitch; writing the placed angles into those private
        // fields keeps them in step with the transform just set.
        HarmonyLib.AccessTools.Field(typeof(GameCamera),"m_freeFlyYaw").SetValue(camera,rotation.eulerAngles.y);
        HarmonyLib.AccessTools.Field(typeof(GameCamera),"m_freeFlyPitch").SetValue(camera,rotation.eulerAngles.x);
        return new{camera=position.ToString(),target=npcTransform.position.ToString(),side,opposite};
    }
    internal static object Fixture(string action)
    {
        // Zeroing next lets the Tick call run at once instead of waiting out the throttle; it
        // still does nothing without a local player.
        EnsureLab();if(action=="off"||action=="on"){enabled.Value=action=="on";next=0;Tick();return Status();}
        // The remaining actions need Edda's marker, which exists only after a tick has dressed
        // her.
        var marker=Visual(Edda()).GetComponentInChildren<EddaPropMarker>(true)??throw new InvalidOperationException("Wait for Edda's accessories.");
        // The fixture is an empty GameObject under the native hand socket; the socket must exist
        // and be empty, so a repeat call throws instead of stacking.
        if(action=="occupy-hand"){if(marker.HandSlot==null||marker.HandSlot.childCount!=0)throw new InvalidOperationException("Expected an empty native hand socket.");new GameObject("RB_HandSlotFixture").transform.SetParent(marker.HandSlot,false);return "Empty cosmetic fixture occupies the hand socket; no equipment changed.";}
        if(action=="clear-hand"){var fixture=marker.HandSlot?.Find("RB_HandSlotFixture");if(fixture)UnityEngine.Object.Destroy(fixture.gameObject);return "Hand socket fixture removed.";}
        // Destroy takes effect at the end of the frame; a later tick then finds no marker and
        // builds a fresh set.
        if(action=="rebuild"){UnityEngine.Object.Destroy(marker.gameObject);return "Cosmetic marker removed; the next visual tick rebuilds it.";}
        throw new InvalidOperationException("Unknown cosmetic fixture action.");
    }
    /// <summary>
    /// Brokk's counterpart of Fixture, offering only on, off and rebuild.
    /// </summary>
    internal static object BrokkFixture(string action){EnsureLab();if(action=="off"||action=="on"){brokkEnabled.Value=action=="on";next=0;Tick();return Status();}var marker=Visual(Find("rpg_supply")).GetComponentInChildren<BrokkPropMarker>(true)??throw new InvalidOperationException("Wait for Brokk's accessories.");if(action=="rebuild"){UnityEngine.Object.Destroy(marker.gameObject);return "Brokk cosmetic marker removed; next tick rebuilds it.";}throw new InvalidOperationException("Unknown Brokk cosmetic fixture action.");}
    /// <summary>
    /// Runs the trader service against temporary records and checks a fixed sequence of outcomes.
    /// The context is cloned through its parameterless constructor, public or not, and its public
    /// fields are copied across.
    /// </summary>
    internal static object BrokkTradeFixture(){EnsureLab();var context=TravBridge.Context()??throw new InvalidOperationException("Wait for Trav services.");var clone=Activator.CreateInstance(context.GetType(),true);foreach(var field in context.GetType().GetFields())field.SetValue(clone,field.GetValue(context));
        // The clone gets a new PlayerData and name, so daily purchases start empty and belong to
        // no real player.
        var player=new TravsServerNPCs.Server.PlayerData{Name="Brokk cosmetic fixture"};HarmonyLib.AccessTools.Field(clone.GetType(),"Data").SetValue(clone,player);HarmonyLib.AccessTools.Field(clone.GetType(),"Name").SetValue(clone,"Brokk cosmetic fixture");
        // TraderStock is swapped for a JSON deep copy without its rpg_supply:0 entry, so the
        // checks start with no stored record for that lot; the original reference returns in the
        // finally block. Check throws on the first failed expectation and otherwise records its
        // label.
        var store=HarmonyLib.AccessTools.Property(TravBridge.Host,"Store").GetValue(null,null);var data=(TravsServerNPCs.Server.WorldData)HarmonyLib.AccessTools.Property(store.GetType(),"Data").GetValue(store,null);var original=data.TraderStock;data.TraderStock=Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string,TravsServerNPCs.Server.StockState>>(Newtonsoft.Json.JsonConvert.SerializeObject(original));data.TraderStock.Remove("rpg_supply:0");var service=HarmonyLib.AccessTools.TypeByName("TravsServerNPCs.Server.Services.TraderService");var passed=new List<string>();void Check(bool ok,string label){if(!ok)throw new InvalidOperationException("Brokk trade fixture: "+label);passed.Add(label);}
        // Every purchase asks for entry 0 of rpg_supply with the given coin count.
        TravsServerNPCs.Shared.Response Buy(int paid)=>(TravsServerNPCs.Shared.Response)TravBridge.Call(service,"Buy",clone,new TravsServerNPCs.Shared.TradeBuyRequest{ProfileId="rpg_supply",Entry=0,PaidCoins=paid});
        // 99 coins is one short of 100: the buy fails, the 99 are returned, and the lot's 20 stock
        // and the daily tally stay untouched.
        try{var rejected=Buy(99);Check(!rejected.Ok&&rejected.Give.Any(i=>i.Prefab=="Coins"&&i.Stack==99)&&!rejected.Give.Any(i=>i.Prefab=="Wood"),"underpayment returns the declared payment and no Wood");Check(data.TraderStock["rpg_supply:0"].Remaining==20&&player.DailyPurchases.Count==0,"rejected purchase consumes neither stock nor personal limit");
        // A paid buy gives 50 Wood, moving stock from 20 to 19 and the daily count to 1.
        var bought=Buy(100);Check(bought.Ok&&bought.Give.Count==1&&bought.Give[0].Prefab=="Wood"&&bought.Give[0].Stack==50,"100-Coin native service purchase grants fifty Wood");Check(data.TraderStock["rpg_supply:0"].Remaining==19&&player.DailyPurchases.Values.Single()==1,"purchase consumes one stock lot and one personal allowance");
        // Four more buys (lots 2 to 5) bring the daily count to five; the sixth is refused and
        // returns its 100 coins.
        for(int i=0;i<4;i++)Check(Buy(100).Ok,"bounded stock lot "+(i+2));var blocked=Buy(100);Check(!blocked.Ok&&blocked.Give.Any(i=>i.Prefab=="Coins"&&i.Stack==100),"sixth daily purchase refuses and returns declared payment");
        // Selling the 50 Wood back gives 20 Coins against the 100 paid.
        var sold=(TravsServerNPCs.Shared.Response)TravBridge.Call(service,"Sell",clone,new TravsServerNPCs.Shared.TradeSellRequest{ProfileId="rpg_supply",Entry=0,Given=TravsServerNPCs.Shared.ItemRecord.Plain("Wood",50)});Check(sold.Ok&&sold.Give.Count==1&&sold.Give[0].Prefab=="Coins"&&sold.Give[0].Stack==20,"selling the lot returns twenty Coins, preserving the spread");
        // With the daily tally cleared, empty stock alone must refuse the purchase.
        player.DailyPurchases.Clear();data.TraderStock["rpg_supply:0"].Remaining=0;Check(!Buy(100).Ok,"empty supplier stock refuses purchase");
        return new{fixtureOnly=true,syntheticPayments=true,passed,normalPlayTest=false,note="Native trader service with temporary player/stock records; no live player inventory, bank, quest or currency changes. Original stock reference restored in finally."};}finally{data.TraderStock=original;}
    }
    /// <summary>
    /// Review, the fixtures and Probe call this first; ExportRig reaches it through Probe.
    /// </summary>
    private static void EnsureLab(){if(!Plugin.TestWorld||!ChapterRuntime.Host||ZNet.instance.GetWorldName()!="RPGTestB04Construction")throw new InvalidOperationException("Visual fixture requires the isolated construction copy.");}
    /// <summary>
    /// Flattens row by row: index i reads row i/4, column i%4, so i = 6 is m[1,2].
    /// </summary>
    private static float[] Matrix(Matrix4x4 m)=>Enumerable.Range(0,16).Select(i=>m[i/4,i%4]).ToArray();
    internal static object ExportRig(string profile="rpg_quartermaster")
    {
        // The body renderer must have one bone per bindpose. toRoot maps the renderer's space into
        // the visual root's space.
        Probe(profile);var root=Visual(Find(profile));var renderer=root.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r=>r.name=="body"&&r.bones.Length==r.sharedMesh.bindposes.Length);var toRoot=root.transform.worldToLocalMatrix*renderer.transform.localToWorldMatrix;
        // A bindpose maps mesh space to bone space at bind time, so toRoot times its inverse gives
        // the bone's bind frame in the visual root's space.
        var data=new{engine=Application.unityVersion,profile,units="metres",axes="Unity Y up / Z forward",matrices="row-major; boneBindToVisual = rendererToVisual * inverse(mesh.bindpose)",mesh=renderer.sharedMesh.name,human=renderer.GetComponentInParent<Animator>().isHuman,rendererToVisual=Matrix(toRoot),bones=renderer.bones.Select((b,i)=>new{path=Path(b,root.transform),parent=Path(b.parent,root.transform),bindpose=Matrix(renderer.sharedMesh.bindposes[i]),boneBindToVisual=Matrix(toRoot*renderer.sharedMesh.bindposes[i].inverse)}).ToArray()};
        // WriteAllText does not create the FenraTro folder, so it is created first.
        var path=System.IO.Path.Combine(BepInEx.Paths.ConfigPath,"FenraTro",profile=="rpg_supply"?"n02-rig-reference.json":"n01-rig-reference.json");Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));File.WriteAllText(path,Newtonsoft.Json.JsonConvert.SerializeObject(data,Newtonsoft.Json.Formatting.Indented));return new{file=path,bones=renderer.bones.Length,human=data.human,mesh=data.mesh,note="Technical binding metadata only; no game mesh, texture or animation exported."};
    }
    internal static NpcComponent Edda()=>Find("rpg_quartermaster");
    /// <summary>
    /// Single throws when no NPC or several share the profile.
    /// </summary>
    private static NpcComponent Find(string profile)=>UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None).Single(n=>n.GetComponent<ZNetView>()?.GetZDO()?.GetString("tsn_profile","")==profile);
    /// <summary>
    /// Reads NpcComponent's private _visual state and its Root field by reflection; null while no
    /// visual state exists.
    /// </summary>
    internal static GameObject Visual(NpcComponent npc){var state=HarmonyLib.AccessTools.Field(typeof(NpcComponent),"_visual").GetValue(npc);return state==null?null:(GameObject)HarmonyLib.AccessTools.Field(state.GetType(),"Root").GetValue(state);}
    /// <summary>
    /// Example: Hips under Armature under root gives ./Armature/Hips; root itself gives a dot, and
    /// a node outside root gets its path from its topmost ancestor.
    /// </summary>
    internal static string Path(Transform node,Transform root){if(node==null)return null;if(node==root)return ".";return node.parent==null?node.name:Path(node.parent,root)+"/"+node.name;}
    internal static object Probe(string profile="rpg_quartermaster")
    {
        // Throws until the NPC has a visual.
        EnsureLab();var npc=Find(profile);var root=Visual(npc)??throw new InvalidOperationException("Wait for the NPC visual.");
        // Gathers placement data: whether Hair1 and Beard1 exist, every transform named with hand,
        // hips or spine in any case, each skinned renderer's bones, bounds and materials, and the
        // renderers and shaders of three building prefabs.
        return new
        {
          engine=Application.unityVersion,profile,root=root.name,
          nativeAppearanceItems=new[]{"Hair1","Beard1"}.Select(id=>new{id,available=ObjectDB.instance.GetItemPrefab(id)!=null}).ToArray(),
          bones=root.GetComponentsInChildren<Transform>(true).Where(t=>t.name.IndexOf("hand",StringComparison.OrdinalIgnoreCase)>=0||t.name.IndexOf("hips",StringComparison.OrdinalIgnoreCase)>=0||t.name.IndexOf("spine",StringComparison.OrdinalIgnoreCase)>=0).Select(t=>new{path=Path(t,root.transform),local=t.localPosition.ToString(),rotation=t.localEulerAngles.ToString()}).ToArray(),
          renderers=root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r=>new{r.name,path=Path(r.transform,root.transform),r.enabled,human=r.GetComponentInParent<Animator>()?.isHuman,rootBone=Path(r.rootBone,root.transform),bounds=r.localBounds.ToString(),boneCount=r.bones.Length,bindCount=r.sharedMesh.bindposes.Length,readable=r.sharedMesh.isReadable,vertices=r.sharedMesh.vertexCount,submeshes=r.sharedMesh.subMeshCount,materials=r.sharedMaterials.Select(m=>new{name=m.name,shader=m.shader.name}).ToArray()}).ToArray(),
          materials=new[]{"wood_beam","piece_chest_wood","sign"}.Select(p=>new{prefab=p,renderers=ZNetScene.instance.GetPrefab(p).GetComponentsInChildren<MeshRenderer>(true).Select(r=>new{r.name,materials=r.sharedMaterials.Select(m=>new{name=m.name,shader=m.shader.name,color=m.HasProperty("_Color"),mainTex=m.HasProperty("_MainTex"),emission=m.HasProperty("_EmissionColor")}).ToArray()}).ToArray()}).ToArray()
      };
    }
}
