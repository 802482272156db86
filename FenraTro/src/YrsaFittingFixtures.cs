/*
 * Runs a fitting lab for the NPC whose ZDO profile is "rb_yrsa". It loads a hash-checked manifest,
 * wardrobe and boot mesh data from a config folder, snapshots the NPC's native body, animator and
 * transform, and builds skinned garment renderers under a temporary root on that NPC's visual.
 * Work that spans frames starts through Change or Poses, which run coroutines wrapped by Guard:
 * busy blocks overlapping calls, and any exception disposes the fixture and publishes an error in
 * the shared result object. All session state lives in static fields that Begin fills once while
 * active is false, and Dispose, also reached from Tick, puts the native mesh, materials, model
 * index and mantle setting back. Measurements, Ground and Sample write private JSON reports beside
 * the inputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace FenraTro{
/// <summary>
/// The original* fields hold the body, animator and network id captured by Begin, and every later
/// step compares against them to prove the native actor was not altered. After a female comparison
/// they describe the model-1 body, and RestoreModel resets them from the placeholder* copies.
/// </summary>
internal static class YrsaFittingFixtures{ static YrsaFittingInput input; static OutfitData clothes; static GarmentData bootData; static TravsServerNPCs.Npc.NpcComponent npc; static Transform visual; static SkinnedMeshRenderer body; static Animator animator; static VisEquipment equipment; static GameObject root; static BoundGarment[] garments; static EddaUnderlayer mask; static Mesh originalMesh; static Material[] originalMaterials; static Avatar originalAvatar; static RuntimeAnimatorController originalController; static ZDOID originalId;
 /// <summary>
 /// Model-0 state saved before the female switch; these fields are meaningful only while
 /// femaleComparison is true.
 /// </summary>
 static Mesh placeholderMesh; static Material[] placeholderMaterials; static Material[] comparisonMaterials; static int placeholderModel; static int placeholderCurrentModel; static Texture[] placeholderEmptyTextures; static bool femaleComparison;
 /// <summary>
 /// textures caches decoded albedo maps by file name for all garments and is emptied by Dispose;
 /// emptyTextureFields names private VisEquipment fields saved before a model switch and written
 /// back afterwards.
 /// </summary>
 static readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>(); static readonly string[] emptyTextureFields={"m_emptyBodyTexture","m_emptyBodyBumpTexture","m_emptyLegsTexture","m_emptyLegsBumpTexture"}; static Vector3 originalPosition; static Quaternion originalRotation; static bool active,mantleWasEnabled,busy,release,withBoots,clothingMask,feetMask,footReviewed,staged; static object result; static float originError; static Bounds[] bootVolumes; static string Folder{get{return Path.Combine(BepInEx.Paths.ConfigPath,"FenraTro","Fitting","N03");}}
 /// <summary>
 /// Matrix flattens row-major: index i reads row i/4, column i%4, so element 1 is m[0,1] and
 /// element 4 is m[1,0].
 /// </summary>
 static float[] V(Vector3 v){return new[]{v.x,v.y,v.z};} static float[] Matrix(Matrix4x4 m){return Enumerable.Range(0,16).Select(i=>m[i/4,i%4]).ToArray();}
 /// <summary>
 /// Single throws when zero or several NPCs carry the profile, so every entry point that calls
 /// Actor fails fast unless exactly one subject exists.
 /// </summary>
 internal static TravsServerNPCs.Npc.NpcComponent Actor(){EddaWardrobeFixtures.Lab();return UnityEngine.Object.FindObjectsByType<TravsServerNPCs.Npc.NpcComponent>(FindObjectsSortMode.None).Single(n=>n.GetComponent<ZNetView>()?.GetZDO()?.GetString("tsn_profile","")=="rb_yrsa");}
 /// <summary>
 /// The file name must have no directory part ("x/y.png" fails the GetFileName check). BitConverter
 /// gives dashed upper-case hex, so dashes are stripped and the manifest digest is upper-cased
 /// before comparing.
 /// </summary>
 static byte[] Read(FittingFile artifact){if(artifact==null || Path.GetFileName(artifact.file)!=artifact.file)throw new InvalidDataException("Invalid lab artifact name.");var bytes=File.ReadAllBytes(Path.Combine(Folder,artifact.file));using(var sha=System.Security.Cryptography.SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","")!=artifact.sha256.ToUpperInvariant())throw new InvalidDataException("Fitting artifact hash differs: "+artifact.file);return bytes;}
 /// <summary>
 /// The manifest must match schema 1, art id N03 and the exact source manifest name, or loading
 /// stops before any artifact is read.
 /// </summary>
 static void Load(){ input=JsonConvert.DeserializeObject<YrsaFittingInput>(File.ReadAllText(Path.Combine(Folder,"manifest.json"))); if(input==null||input.schema!=1||input.artID!="N03"||input.sourceManifest!="N03_handoff_manifest_v16.json")throw new InvalidDataException("Expected selected Yrsa v16 source inputs.");
  // Both parts are read through Read, so hashes are verified. The wardrobe must hold exactly three
  // garments with these triangle counts in this order, and the boots 6712 triangles and six bone
  // names.
  clothes=JsonConvert.DeserializeObject<OutfitData>(System.Text.Encoding.UTF8.GetString(Read(input.wardrobe))); bootData=JsonConvert.DeserializeObject<GarmentData>(System.Text.Encoding.UTF8.GetString(Read(input.boots))); if(clothes?.artID!="N03"||clothes.garments?.Length!=3||!clothes.garments.Select(g=>g.triangles).SequenceEqual(new[]{3148,1888,3144})||bootData?.artID!="N03"||bootData.triangles!=6712||bootData.boneNames?.Length!=6)throw new InvalidDataException("Unexpected wardrobe/boot parts; head and hair are excluded.");
  // Every part, boots included, must pass GarmentMeshFactory.Validate and carry a
  // coordinateAdapter.
  foreach(var part in clothes.garments.Concat(new[]{bootData})){GarmentMeshFactory.Validate(part); if(part.coordinateAdapter==null)throw new InvalidDataException("Explicit adapted raw provenance required.");}
  // Each boot side collects vertices whose four weights on bones prefixed "Left" or "Right" sum
  // above 0.98. For example, 0.6 LeftFoot, 0.39 LeftToeBase and 0.01 Hips sum to 0.99 and count.
  // Fewer than three vertices throws. The bounds start at the first vertex with zero size and grow
  // over the rest, and CoversFoot uses them later.
  bootVolumes=new Bounds[2]; for(int side=0;side<2;side++){string prefix=side==0?"Left":"Right";var idx=Enumerable.Range(0,bootData.positions.Length/3).Where(i=>Enumerable.Range(0,4).Where(j=>bootData.boneNames[bootData.boneIndices[i*4+j]].StartsWith(prefix,StringComparison.Ordinal)).Sum(j=>bootData.weights[i*4+j])>.98f).ToArray();if(idx.Length<3)throw new InvalidDataException("Missing separate boot-side geometry.");var b=new Bounds(Point(bootData,idx[0]),Vector3.zero);foreach(int i in idx)b.Encapsulate(Point(bootData,i));bootVolumes[side]=b;} }
 /// <summary>
 /// Positions are stored flat as x,y,z triples, so vertex i starts at index i*3.
 /// </summary>
 static Vector3 Point(GarmentData g,int i)=>new Vector3(g.positions[i*3],g.positions[i*3+1],g.positions[i*3+2]);
 /// <summary>
 /// Cached by name; the manifest must list the file exactly once. The texture uses RGBA32, no mip
 /// chain, point filtering and repeat wrapping. LoadImage is invoked by reflection, and a failed
 /// decode destroys the texture before rethrowing, so the cache never holds a half-loaded entry.
 /// </summary>
 static Texture2D Texture(string name){if(textures.TryGetValue(name,out var existing))return existing;var bytes=Read(input.textures.Single(t=>t.file==name)); var texture=new Texture2D(2,2,TextureFormat.RGBA32,false,false){name=name};texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Repeat;try{if(!(bool)AccessTools.Method(typeof(ImageConversion),"LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)}).Invoke(null,new object[]{texture,bytes,false}))throw new InvalidDataException("Original albedo decode failed.");textures.Add(name,texture);return texture;}catch{UnityEngine.Object.Destroy(texture);throw;}}
 /// <summary>
 /// Returns at once when already active, so a second call keeps the first snapshot. The body
 /// renderer is the one named "body" whose bone count equals its bindpose count.
 /// </summary>
 static void Begin(bool female=false){if(active)return;Load();npc=Actor();visual=NpcVisuals.Visual(npc).transform;body=visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r=>r.name=="body" && r.bones.Length==r.sharedMesh.bindposes.Length);animator=body.GetComponentInParent<Animator>();equipment=visual.GetComponentInChildren<VisEquipment>(true);
  // active is set before the optional female switch, so a later throw still lets Dispose undo what
  // was changed. The legacy mantle is switched off and ticked so it is gone before fitting, and
  // Dispose restores mantleWasEnabled.
  originalMesh=body.sharedMesh;originalMaterials=body.sharedMaterials;originalAvatar=animator.avatar;originalController=animator.runtimeAnimatorController;originalId=npc.GetComponent<ZNetView>().GetZDO().m_uid;originalPosition=visual.localPosition;originalRotation=visual.localRotation;mantleWasEnabled=SkinnedGarments.YrsaEnabled.Value;active=true;SkinnedGarments.YrsaEnabled.Value=false;SkinnedGarments.Tick();
  if(female){
   // The model switch is refused when the equipment has a live ZDO, which keeps the switch local.
   // Slot 1 must be the native "bodyfem" mesh.
   var nview=(ZNetView)AccessTools.Field(typeof(VisEquipment),"m_nview").GetValue(equipment);if(nview?.GetZDO()!=null)throw new InvalidOperationException("Refuse a network-backed model switch.");if(equipment.m_models.Length<2||equipment.m_models[1].m_mesh.name!="bodyfem")throw new InvalidOperationException("Expected the actual native female body variant.");
   // Saves the model-0 mesh, materials and both private model indices so RestoreModel can put them
   // back exactly.
   placeholderMesh=originalMesh;placeholderMaterials=originalMaterials;placeholderModel=(int)AccessTools.Field(typeof(VisEquipment),"m_modelIndex").GetValue(equipment);placeholderCurrentModel=(int)AccessTools.Field(typeof(VisEquipment),"m_currentModelIndex").GetValue(equipment);
   // The body gets cloned materials, so the switch never edits the shared originals. RestoreModel
   // destroys these clones.
   placeholderEmptyTextures=emptyTextureFields.Select(f=>(Texture)AccessTools.Field(typeof(VisEquipment),f).GetValue(equipment)).ToArray();comparisonMaterials=originalMaterials.Select(m=>new Material(m){name="RB_YrsaFemaleComparison_"+m.name}).ToArray();body.sharedMaterials=comparisonMaterials;femaleComparison=true;
   // The private UpdateBaseModel and UpdateVisuals are invoked directly so the new model is in
   // place before the checks below.
   equipment.SetModel(1);AccessTools.Method(typeof(VisEquipment),"UpdateBaseModel").Invoke(equipment,null);AccessTools.Method(typeof(VisEquipment),"UpdateVisuals").Invoke(equipment,null);
   // From here on, originalMesh and originalMaterials describe model 1. The switch must leave the
   // avatar and controller untouched.
   originalMesh=body.sharedMesh;originalMaterials=body.sharedMaterials;if(originalMesh!=equipment.m_models[1].m_mesh||animator.avatar!=originalAvatar||animator.runtimeAnimatorController!=originalController)throw new InvalidOperationException("Native female comparison did not retain the existing animation controller/avatar.");}
  // toVisual maps renderer space into visual-root space. Since an inverse bindpose is the bone's
  // rest transform in mesh space, toVisual times that inverse is the bone's rest pose in visual
  // coordinates, and its column 3 is the bone origin.
  var toVisual=visual.worldToLocalMatrix*body.transform.localToWorldMatrix;var bones=body.bones.Select((b,i)=>new{name=b.name,path=NpcVisuals.Path(b,visual),bindpose=Matrix(originalMesh.bindposes[i]),nativeRestToVisual=Matrix(toVisual*originalMesh.bindposes[i].inverse)}).ToArray();
  // For each guide bone named in the manifest, measures the distance from the manifest origin to
  // the actual rest origin and keeps the largest. A guide at (0,1,0) against an actual (0,1.001,0)
  // gives 0.001 m. A bone missing from the body throws.
  originError=input.adaptedGuideOrigins.Max(pair=>{int bi=Array.FindIndex(body.bones,b=>b.name==pair.Key);if(bi<0)throw new InvalidDataException("Missing actual target bone: "+pair.Key);return Vector3.Distance((toVisual*originalMesh.bindposes[bi].inverse).GetColumn(3),new Vector3(pair.Value[0],pair.Value[1],pair.Value[2]));});
  // The snapshot is written to a shared file and to a model-specific one before the 2 mm check, so
  // a rejected target still leaves its report.
  var snapshot=new{engine=Application.unityVersion,profile="rb_yrsa",npc=originalId.ToString(),nativeModel=(int)AccessTools.Field(typeof(VisEquipment),"m_modelIndex").GetValue(equipment),bodyMesh=originalMesh.name,bodyVertices=originalMesh.vertexCount,bodyTriangles=originalMesh.triangles.Length/3,rendererToVisual=Matrix(toVisual),bones=bones,sourceBootGuideOriginMaximumErrorMetres=originError,scope="Fresh technical native target capture only; no native mesh/texture/rig asset/clip exported"};File.WriteAllText(Path.Combine(Folder,"actual-target.private.json"),JsonConvert.SerializeObject(snapshot,Formatting.Indented));File.WriteAllText(Path.Combine(Folder,femaleComparison?"actual-target-model1.private.json":"actual-target-model0.private.json"),JsonConvert.SerializeObject(snapshot,Formatting.Indented));if(originError>.002f)throw new InvalidDataException("Actual boot guide/target origins differ by more than 2 mm.");}
 /// <summary>
 /// busy is set before the coroutine starts, so a second call throws at once. The returned
 /// placeholder is replaced later, and callers poll Result.
 /// </summary>
 internal static object Change(string action){Actor();if(busy)throw new InvalidOperationException("Wait for the native fitting operation.");busy=true;result=new{running=true,action};Plugin.Instance.StartCoroutine(Guard(ChangeRoutine(action)));return result;}
 static IEnumerator ChangeRoutine(string action){try{
  // Restore clears renderers and the model, waits two frames, checks every captured reference,
  // then disposes. Dispose leaves equipment and body assigned, so the result can still read them.
  if(action=="restore"){var comparedFemale=femaleComparison;var restored=ClearVisuals();RestoreModel();yield return null;yield return null;restored&=body!=null && body.sharedMesh==originalMesh && body.sharedMaterials.SequenceEqual(originalMaterials) && animator.avatar==originalAvatar && animator.runtimeAnimatorController==originalController && npc.GetComponent<ZNetView>().GetZDO().m_uid==originalId;Dispose();result=new{running=false,ok=restored,restoredNativeReferences=restored,comparedFemale,restoredModel=(int)AccessTools.Field(typeof(VisEquipment),"m_modelIndex").GetValue(equipment),restoredMesh=body.sharedMesh.name};yield break;}
  // Begin returns early when active, so a female comparison started now would keep the old
  // snapshot; hence the refusal. The two yields let the switch settle across frames.
  if(action=="female" && active)throw new InvalidOperationException("Restore the current fitting subject before the separate female comparison.");Begin(action=="female");yield return null;yield return null;
  if(action=="foot-review"){
   if(!withBoots)throw new InvalidOperationException("Load the boots shell with native feet visible first.");
   // The proposed boot-interior mask is built only to read its status and is disposed unapplied.
   // feetMask stays false, so RebuildMask reapplies at most the clothing mask.
   mask?.Dispose();mask=null;var candidate=MakeMask(true);var status=candidate.Status();candidate.Dispose();
   footReviewed=true;RebuildMask();
   result=new{running=false,ok=true,reviewOnly=true,sourceBootGuideOriginErrorMetres=originError,volumes=bootVolumes.Select(b=>new{min=V(b.min),max=V(b.max)}).ToArray(),proposed=status,note="Only triangles wholly inside shrunken boot rest bounds may be masked; no mask applied by this review."};yield break;
  }
  // A foot mask can only follow a reviewed proposal; "garments" and "female" clear that review.
  if(action=="foot-mask" && !footReviewed)throw new InvalidOperationException("Review the actual foot-mask proposal first.");
  // "garments" and "female" reset every flag, "foot-mask" also turns on the clothing mask,
  // "feet-visible" drops only the foot mask, and other actions keep earlier flags. Unity's Destroy
  // is deferred, so two frames pass before the new root is built.
  if(action=="garments" || action=="female"){withBoots=false;clothingMask=false;feetMask=false;footReviewed=false;}if(action=="clothes-mask")clothingMask=true;if(action=="boots")withBoots=true;if(action=="foot-mask"){feetMask=true;clothingMask=true;}if(action=="feet-visible")feetMask=false;ClearRenderers();yield return null;yield return null;
  // The root is parented without keeping world position, so it sits at the visual origin. Boots
  // are appended last when present, and Ground depends on that order.
  root=new GameObject("RB_YrsaFitting");root.transform.SetParent(visual,false);garments=clothes.garments.Concat(withBoots?new[]{bootData}:Array.Empty<GarmentData>()).Select(g=>GarmentMeshFactory.Build(g,root.transform,visual,body,Texture)).ToArray();RebuildMask();
  // Building garments must not swap the avatar, controller or network id.
  if(animator.avatar!=originalAvatar || animator.runtimeAnimatorController!=originalController || npc.GetComponent<ZNetView>().GetZDO().m_uid!=originalId)throw new InvalidOperationException("Native target identity/animation changed.");
  result=new {running=false,ok=true,status=Status()};
 }finally{busy=false;}}
 /// <summary>
 /// Shrinks the boot bounds before testing: 4 mm off each x and z face, 1 mm up from the bottom and
 /// 12 mm down from the top. For a box with y from 0.00 to 0.20, only y from 0.001 to 0.188 counts.
 /// </summary>
 static bool CoversFoot(Vector3 p,KeyValuePair<string,float>[] weights,Bounds b,string side)=>YrsaCoverageRules.Foot(p.x,p.y,p.z,weights,side,b.min.x+.004f,b.max.x-.004f,b.min.y+.001f,b.max.y-.012f,b.min.z+.004f,b.max.z-.004f);
 /// <summary>
 /// A body vertex is hidden when the clothing rule matches while clothingMask is on, or, when feet
 /// is true, when it lies inside its side's shrunken boot volume.
 /// </summary>
 static EddaUnderlayer MakeMask(bool feet){return new EddaUnderlayer(body,visual,equipment,(p,w)=>(clothingMask && YrsaCoverageRules.Clothes(p.x,p.y,p.z,w))||(feet && (CoversFoot(p,w,bootVolumes[0],"Left")||CoversFoot(p,w,bootVolumes[1],"Right"))),feet,feet?"Yrsa clothes + reviewed boot interior":"Yrsa clothes; feet retained");}
 /// <summary>
 /// The old mask is always disposed; a new one is built and applied only when either flag is on.
 /// </summary>
 static void RebuildMask(){mask?.Dispose();mask=null;if(clothingMask||feetMask){mask=MakeMask(feetMask);mask.Apply();}}
 /// <summary>
 /// Drops the mask and the garment root; garments becomes null, which makes Poses refuse until a
 /// rebuild.
 /// </summary>
 static void ClearRenderers(){mask?.Dispose();mask=null;if(root!=null)UnityEngine.Object.Destroy(root);root=null;garments=null;}
 /// <summary>
 /// Reports true when there was no mask or the mask says it restored the body, and puts the visual
 /// back where Stage may have moved it.
 /// </summary>
 static bool ClearVisuals(){mask?.Restore();var restored=mask==null||mask.Restored;ClearRenderers();if(visual!=null){visual.localPosition=originalPosition;visual.localRotation=originalRotation;}return restored;}
 /// <summary>
 /// Does nothing unless a female comparison is in place.
 /// </summary>
 static void RestoreModel(){if(!femaleComparison)return;
  // After SetModel and UpdateBaseModel run, the saved mesh, materials, current-model index and
  // empty textures are written over whatever those calls produced, so the body ends with exactly
  // the captured model-0 state.
  if(equipment!=null && body!=null){equipment.SetModel(placeholderModel);AccessTools.Method(typeof(VisEquipment),"UpdateBaseModel").Invoke(equipment,null);body.sharedMesh=placeholderMesh;body.sharedMaterials=placeholderMaterials;AccessTools.Field(typeof(VisEquipment),"m_currentModelIndex").SetValue(equipment,placeholderCurrentModel);for(int i=0;i<emptyTextureFields.Length;i++)AccessTools.Field(typeof(VisEquipment),emptyTextureFields[i]).SetValue(equipment,placeholderEmptyTextures[i]);}
  // originalMesh returns to model 0 so later checks compare against the native body, and the
  // cloned comparison materials are destroyed.
  originalMesh=placeholderMesh;originalMaterials=placeholderMaterials;foreach(var material in comparisonMaterials)if(material!=null)UnityEngine.Object.Destroy(material);comparisonMaterials=null;placeholderMaterials=null;placeholderMesh=null;placeholderEmptyTextures=null;femaleComparison=false;}
 /// <summary>
 /// Disposes when the test-world flag is off, networking is gone, the world name differs, or the
 /// visual object was destroyed.
 /// </summary>
 internal static void Tick(){if(active&&(!Plugin.TestWorld||ZNet.instance==null||ZNet.instance.GetWorldName()!="RPGTestB04Construction"||visual==null))Dispose();}
 /// <summary>
 /// Returns when not active, so repeated calls are harmless. Inputs are cleared, so the next Begin
 /// reloads and re-verifies every hash. busy is left for Guard or the coroutine finally blocks to
 /// clear.
 /// </summary>
 internal static void Dispose(){if(!active)return;ClearVisuals();RestoreModel();SkinnedGarments.YrsaEnabled.Value=mantleWasEnabled;active=false;staged=footReviewed=feetMask=clothingMask=withBoots=false;foreach(var t in textures.Values)if(t!=null)UnityEngine.Object.Destroy(t);textures.Clear();input=null;clothes=null;bootData=null;}
 internal static object Result()=>result;
 /// <summary>
 /// nativeId and the visual offset are reported only while active. The counts of colliders, network
 /// views, item drops and animators under the root show whether building garments added any of
 /// those components.
 /// </summary>
 internal static object Status(){return new{active,busy,withBoots,clothingMask,feetMask,footReviewed,staged,legacyMantleEnabled=SkinnedGarments.YrsaEnabled?.Value,sourceBootGuideOriginErrorMetres=originError,nativeProfile=active?"rb_yrsa":null,nativeId=active?npc.GetComponent<ZNetView>().GetZDO().m_uid.ToString():null,visualOffsetMetres=active?V(visual.localPosition-originalPosition):null,garments=garments?.Select(g=>new{g.Data.name,g.Data.sourceSha256,g.Data.coordinateAdapter,vertices=g.Mesh.vertexCount,triangles=g.Data.triangles,bones=g.Skin.bones.Select(b=>b.name).ToArray(),materials=g.Skin.sharedMaterials.Select(m=>new{name=m.name,shader=m.shader.name,albedo=m.GetTexture("_MainTex")?.name}).ToArray()}).ToArray(),mask=mask?.Status(),colliders=root==null?0:root.GetComponentsInChildren<Collider>(true).Length,networkViews=root==null?0:root.GetComponentsInChildren<ZNetView>(true).Length,items=root==null?0:root.GetComponentsInChildren<ItemDrop>(true).Length,animators=root==null?0:root.GetComponentsInChildren<Animator>(true).Length};}
 /// <summary>
 /// Places the local player 2 m in front of the NPC and 0.1 m up, facing back toward it.
 /// </summary>
 internal static object Visit(){var target=Actor();return Player.m_localPlayer.TeleportTo(target.transform.position+target.transform.forward*2f+Vector3.up*.1f,Quaternion.LookRotation(-target.transform.forward),true);}
 /// <summary>
 /// Staging moves only the visual to a fixed offset from the B05 anchor. Turning it off restores
 /// the captured local pose, and Measurements works in visual-root space, so staging does not
 /// affect it.
 /// </summary>
 internal static object Stage(bool on){Actor();if(!active||busy)throw new InvalidOperationException("Prepare the fitting subject and finish sampling first.");if(on){var p=GreenwardConstruction.Anchor(ChapterRuntime.Current.State.B05)+new Vector3(-5,.1f,-3);visual.position=p;staged=true;}else{visual.localPosition=originalPosition;visual.localRotation=originalRotation;staged=false;}return Status();}
 /// <summary>
 /// The camera orbits at the hips' yaw plus angle. With angle 0 and no feet, it sits 3.3 m out and
 /// 1.02 m up, looks at 0.95 m, with FOV 46. At 180 it is 1.15 m out with FOV 86. Feet views sit
 /// 0.35 m up and 1.65 m out, look at 0.2 m, with FOV 40. The private yaw and pitch are set so
 /// free-fly keeps this orientation.
 /// </summary>
 internal static object Review(float angle,bool feet=false){Actor();if(!active)throw new InvalidOperationException("Prepare the fitting subject.");var hips=animator.GetBoneTransform(HumanBodyBones.Hips);var yaw=Quaternion.Euler(0,hips.eulerAngles.y+angle,0);Vector3 pos=visual.position+yaw*new Vector3(0,feet?.35f:1.02f,feet?1.65f:angle==180f?1.15f:3.3f);var target=visual.position+Vector3.up*(feet?.2f:.95f);var rot=Quaternion.LookRotation(target-pos);var camera=GameCamera.instance;if(!GameCamera.InFreeFly())camera.ToggleFreeFly();camera.SetFreeFlySmoothness(0f);camera.GetComponent<Camera>().fieldOfView=feet?40:angle==180f?86:46;camera.transform.SetPositionAndRotation(pos,rot);AccessTools.Field(typeof(GameCamera),"m_freeFlyYaw").SetValue(camera,rot.eulerAngles.y);AccessTools.Field(typeof(GameCamera),"m_freeFlyPitch").SetValue(camera,rot.eulerAngles.x);return new{angle,feet,at=V(pos),visualOnlyStaging=staged};}
 /// <summary>
 /// Uses the immutable rest mesh, not the posed bones, in visual-root space. Weight sums the
 /// influences whose bone name matches: with weights 0.7 Spine and 0.3 LeftArm, a spine-only match
 /// gives 0.7.
 /// </summary>
 internal static object Measurements(){Actor();if(!active||busy)throw new InvalidOperationException("Finish animation sampling before measuring the immutable rest mesh.");var toVisual=visual.worldToLocalMatrix*body.transform.localToWorldMatrix;var points=originalMesh.vertices.Select(toVisual.MultiplyPoint3x4).ToArray();var weights=originalMesh.boneWeights;var triangles=originalMesh.triangles;float Weight(int i,Func<string,bool> match){var w=weights[i];int[] ids={w.boneIndex0,w.boneIndex1,w.boneIndex2,w.boneIndex3};float[] wt={w.weight0,w.weight1,w.weight2,w.weight3};return Enumerable.Range(0,4).Where(j=>match(body.bones[ids[j]].name)).Sum(j=>wt[j]);}
  var slices=new List<object>();
  // Levels at or above 1.48 m also accept shoulder, arm and neck bones. A triangle is kept only
  // when its three vertices average at least 0.5 matching weight.
  foreach(var level in new[]{1.16f,1.37f,1.48f,1.55f,1.60f}){bool shoulder=level>=1.48f;var owned=new List<Vector3>();for(int t=0;t<triangles.Length;t+=3){var tri=new[]{triangles[t],triangles[t+1],triangles[t+2]};if(tri.Average(i=>Weight(i,n=>n=="Hips"||n.StartsWith("Spine",StringComparison.Ordinal)||(shoulder&&(n.Contains("Shoulder")||n.EndsWith("Arm",StringComparison.Ordinal)||n=="Neck"))))<.5f)continue;
     // Skips near-horizontal edges to avoid dividing by zero, and edges whose ends lie on the same
     // side of the level. With a.y 1.50, b.y 1.60 and level 1.55, the hit is the midpoint. Hits
     // with |x| at or beyond 0.5 m (shoulder) or 0.4 m are dropped.
     for(int edge=0;edge<3;edge++){var a=points[tri[edge]];var b=points[tri[(edge+1)%3]];if(Mathf.Abs(a.y-b.y)<1e-6f||(level-a.y)*(level-b.y)>0)continue;var hit=Vector3.LerpUnclamped(a,b,(level-a.y)/(b.y-a.y));if(Mathf.Abs(hit.x)<(shoulder?.5f:.4f))owned.Add(hit);}}
   // Every bound is null when a level had no samples, so empty slices are still reported.
   slices.Add(new{levelMetres=level,region=shoulder?"upper torso/shoulder including arm-root influence":"torso dominant spine/hips",samples=owned.Count,minX=owned.Count==0?(float?)null:owned.Min(p=>p.x),maxX=owned.Count==0?(float?)null:owned.Max(p=>p.x),minZ=owned.Count==0?(float?)null:owned.Min(p=>p.z),maxZ=owned.Count==0?(float?)null:owned.Max(p=>p.z)});
  }
  var upper=new List<object>();
  // A is the start bone's rest origin and B runs from it to the end bone's origin, both taken from
  // inverse bindposes in visual space.
  foreach(var side in new[]{"Left","Right"})foreach(var forearm in new[]{false,true}){var start=side+(forearm?"ForeArm":"Arm");var end=side+(forearm?"Hand":"ForeArm");int startIndex=Array.FindIndex(body.bones,b=>b.name==start),endIndex=Array.FindIndex(body.bones,b=>b.name==end);Vector3 A=(toVisual*originalMesh.bindposes[startIndex].inverse).GetColumn(3);Vector3 B=(Vector3)(toVisual*originalMesh.bindposes[endIndex].inverse).GetColumn(3)-A;
   // rel projects a vertex onto the segment, 0 at the start and 1 at the end. For f = 0.5, rel
   // from 0.38 to 0.62 is accepted. Only vertices at least half-weighted to the two bones count,
   // and radii of 0.25 m or more are discarded.
   foreach(var f in new[]{.25f,.5f,.75f}){var dist=new List<float>();for(int i=0;i<points.Length;i++){if(Weight(i,n=>n==start||n==end)<.5f)continue;float rel=Vector3.Dot(points[i]-A,B)/B.sqrMagnitude;if(Mathf.Abs(rel-f)>.12f)continue;float d=Vector3.Distance(points[i],A+B*rel);if(d<.25f)dist.Add(d);}upper.Add(new{side,segment=forearm?"forearm":"upper arm",fraction=f,samples=dist.Count,maximumRadiusMetres=dist.Count==0?(float?)null:dist.Max(),meanRadiusMetres=dist.Count==0?(float?)null:dist.Average()});}}
  var feet=new List<object>();
  // Each side gives only an axis-aligned min/max envelope of qualifying vertices, null when none
  // qualify.
  foreach(var side in new[]{"Left","Right"}){Func<int,bool> footVertex=i=>points[i].y<.3f && Weight(i,n=>n==side+"Foot"||n==side+"ToeBase")>=.5f;var idx=Enumerable.Range(0,points.Length).Where(footVertex).ToArray();feet.Add(new{side,samples=idx.Length,min=idx.Length==0?(float[])null:V(new Vector3(idx.Min(i=>points[i].x),idx.Min(i=>points[i].y),idx.Min(i=>points[i].z))),max=idx.Length==0?(float[])null:V(new Vector3(idx.Max(i=>points[i].x),idx.Max(i=>points[i].y),idx.Max(i=>points[i].z))),rule="Native rest vertices below 0.30 m with at least 0.5 total same-side Foot/ToeBase influence; aggregate envelope only."});}
  // Lists every model slot by reading m_models and each entry's m_mesh through reflection.
  var models=(Array)AccessTools.Field(typeof(VisEquipment),"m_models").GetValue(equipment);var availableModels=new List<object>();for(int index=0;index<models.Length;index++){var item=models.GetValue(index);var m=(Mesh)AccessTools.Field(item.GetType(),"m_mesh").GetValue(item);availableModels.Add(new{index,mesh=m.name,vertices=m.vertexCount,triangles=m.triangles.Length/3});}
  var report=new{profile="rb_yrsa",nativeId=originalId.ToString(),femaleComparison,targetStatus=femaleComparison?"Native female/model1 comparison; appearance unapproved":"Unapproved male/model0 placeholder diagnostic",nativeModel=(int)AccessTools.Field(typeof(VisEquipment),"m_modelIndex").GetValue(equipment),currentModel=(int)AccessTools.Field(typeof(VisEquipment),"m_currentModelIndex").GetValue(equipment),availableModels=availableModels,mesh=originalMesh.name,vertices=originalMesh.vertexCount,triangles=originalMesh.triangles.Length/3,avatar=originalAvatar.name,controller=originalController.name,visualLocalScale=V(visual.localScale),visualLossyScale=V(visual.lossyScale),bodyLossyScale=V(body.transform.lossyScale),rendererToVisual=Matrix(toVisual),slices=slices,arms=upper,feet=feet,originalBodyMaterials=originalMaterials.Select(DescribeMaterial).ToArray(),currentBodyMaterials=body.sharedMaterials.Select(DescribeMaterial).ToArray(),garmentMaterials=garments.Select(g=>new{g.Data.name,materials=g.Skin.sharedMaterials.Select(DescribeMaterial).ToArray()}).ToArray(),scope="Private aggregate envelopes/radii in immutable native-rest visual-root metre coordinates used by source inputs; staging translation excluded. No native vertices, triangles, textures or mesh/rig asset exported. Bone-weight filtering and finite mesh sampling limit each envelope; not a source appearance approval."};
  // The same JSON goes to a shared file and to a file for the current model, so both model
  // variants can be kept side by side.
  var jsonText=JsonConvert.SerializeObject(report,Formatting.Indented);File.WriteAllText(Path.Combine(Folder,"body-envelope-measurements.private.json"),jsonText);File.WriteAllText(Path.Combine(Folder,femaleComparison?"body-envelope-model1.private.json":"body-envelope-model0.private.json"),jsonText);
  return report;}
 /// <summary>
 /// Only texture properties the shader exposes are listed. Skin colour is given as an RGBA array
 /// and tint as text.
 /// </summary>
 internal static object DescribeMaterial(Material material) => new{name=material.name,shader=material.shader.name,textures=new[]{"_MainTex","_ChestTex","_LegsTex"}.Where(material.HasProperty).Select(p=>new{property=p,name=material.GetTexture(p)?.name}).ToArray(),skinColor=material.HasProperty("_SkinColor")?new[]{material.GetColor("_SkinColor").r,material.GetColor("_SkinColor").g,material.GetColor("_SkinColor").b,material.GetColor("_SkinColor").a}:null,tint=material.HasProperty("_Color")?material.GetColor("_Color").ToString():null};
 /// <summary>
 /// Ends a held pose in Sample early; the flag is reset by the next Poses call.
 /// </summary>
 internal static object Release(){Actor();release=true;return new{released=true};}
 /// <summary>
 /// Needs built garments and no running operation. busy is cleared by Sample's finally or by Guard.
 /// </summary>
 internal static object Poses(string hold=null){Actor();if(!active||garments==null||busy)throw new InvalidOperationException("Prepare the subject and finish the previous operation.");busy=true;release=false;result=new{running=true,kind="poses"};Plugin.Instance.StartCoroutine(Guard(Sample(hold)));return result;}
 /// <summary>
 /// Bakes the boots, the last garment, in their current pose. For each side (source x below 0 is
 /// left) it takes the 12 source-sole vertices (y under 15 mm) at the heel or toe end of source z
 /// and picks the lowest baked one. It then casts 3 m downward from 1 m above, ignoring triggers,
 /// steep faces, hits over 0.15 m above the sole, and characters or NPCs, and keeps the highest
 /// hit.
 /// </summary>
 internal static object Ground(){Actor();if(!withBoots||busy)throw new InvalidOperationException("Finish boot sampling before measuring neutral clearance.");var g=garments.Last();var mesh=new Mesh();try{g.Skin.BakeMesh(mesh);var verts=mesh.vertices;var measurements=new List<object>();foreach(var side in new[]{"Left","Right"})foreach(bool toe in new[]{false,true}){int best=verts.Select((v,i)=>new{v,i}).Where(a=>(g.Data.positions[a.i*3]<0)==(side=="Left")&&g.Data.positions[a.i*3+1]<.015f).OrderBy(a=>toe?-g.Data.positions[a.i*3+2]:g.Data.positions[a.i*3+2]).Take(12).OrderBy(a=>a.v.y).First().i;var world=g.Skin.transform.TransformPoint(verts[best]);var hits=Physics.RaycastAll(world+Vector3.up,Vector3.down,3f,~0,QueryTriggerInteraction.Ignore).Where(h=>h.normal.y>.5f&&h.point.y<=world.y+.15f&&h.collider.GetComponentInParent<Character>()==null&&h.collider.GetComponentInParent<TravsServerNPCs.Npc.NpcComponent>()==null).OrderByDescending(h=>h.point.y).ToArray();measurements.Add(new{side,point=toe?"toe sole":"heel sole",sourceVertex=best,bootWorldMetres=V(world),hit=hits.Length>0,clearanceMetres=hits.Length>0?(float?)(world.y-hits[0].point.y):null,surface=hits.FirstOrDefault().collider?.name});}
  // The temporary baked mesh is destroyed whether measuring succeeds or throws.
  return new{staged,samples=measurements,note="Signed source-sole to physical surface samples. Positive is gap; negative is penetration. A staged visual is not the actor's service placement or navigation."};}finally{UnityEngine.Object.Destroy(mesh);}}
 /// <summary>
 /// C# forbids yield return inside a try that has a catch, so Guard calls MoveNext in the try and
 /// yields outside it. On error it disposes the inner iterator, which runs its finally blocks, then
 /// disposes the fixture and publishes the error.
 /// </summary>
 static IEnumerator Guard(IEnumerator routine){while(true){bool more;try{more=routine.MoveNext();}catch(Exception error){(routine as IDisposable)?.Dispose();Dispose();busy=false;result=new{running=false,ok=false,error=error.GetBaseException().Message};yield break;}if(!more)yield break;yield return routine.Current;}}
 /// <summary>
 /// Captures local transforms of each distinct bone so the pose can be put back exactly after
 /// manual posing.
 /// </summary>
 static IEnumerator Sample(string hold){var bones=body.bones.Distinct().ToArray();var positions=bones.Select(b=>b.localPosition).ToArray();var rotations=bones.Select(b=>b.localRotation).ToArray();var scales=bones.Select(b=>b.localScale).ToArray();var parameters=animator.parameters;
  // Parameter values are saved by type, to be reapplied before every pose and again in the finally
  // block.
  var floats=parameters.Where(p=>p.type==AnimatorControllerParameterType.Float).ToDictionary(p=>p.name,p=>animator.GetFloat(p.name));var bools=parameters.Where(p=>p.type==AnimatorControllerParameterType.Bool).ToDictionary(p=>p.name,p=>animator.GetBool(p.name));var ints=parameters.Where(p=>p.type==AnimatorControllerParameterType.Int).ToDictionary(p=>p.name,p=>animator.GetInteger(p.name));
  var animatorState=animator.GetCurrentAnimatorStateInfo(0);var animatorEnabled=animator.enabled;var rootMotion=animator.applyRootMotion;var fireEvents=animator.fireEvents;var culling=animator.cullingMode;var start=visual.localPosition;var startRotation=visual.localRotation;var poses=new List<object>();var idle=new Dictionary<string,Vector3[]>();
  // Refuses equipment with a live ZDO, so the temporary axe stays local. The attack trigger name
  // gains "0" when the attack has more than one chain level or at least two random animations: a
  // base "X" becomes "X0".
  var view=(ZNetView)AccessTools.Field(typeof(VisEquipment),"m_nview").GetValue(equipment);if(view?.GetZDO()!=null)throw new InvalidOperationException("Refuse to alter network-backed equipment.");var restoreRight=(int)AccessTools.Field(typeof(VisEquipment),"m_rightItem").GetValue(equipment);var restoreQuality=(int)AccessTools.Field(typeof(VisEquipment),"m_rightItemQuality").GetValue(equipment);var flint=ObjectDB.instance.GetItemPrefab("AxeFlint").GetComponent<ItemDrop>().m_itemData;var attackData=flint.m_shared.m_attack;var attack=attackData.m_attackAnimation+(attackData.m_attackChainLevels>1||attackData.m_attackRandomAnimations>=2?"0":"");var work=new Mesh();
  // Root motion and events are turned off and culling is forced, so sampling neither moves the
  // actor root nor depends on visibility. Every setting is restored in the finally block.
  try{animator.enabled=false;animator.applyRootMotion=false;animator.fireEvents=false;animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
   // Bones are placed at their bind rest pose in world space, parents first by path depth, because
   // setting a parent after its child would drag the child away.
   var bodyToVisual=visual.worldToLocalMatrix*body.transform.localToWorldMatrix;foreach(int i in Enumerable.Range(0,body.bones.Length).OrderBy(index=>NpcVisuals.Path(body.bones[index],visual).Count(c=>c=='/'))){Matrix4x4 w=visual.localToWorldMatrix*bodyToVisual*originalMesh.bindposes[i].inverse;body.bones[i].position=w.GetColumn(3);body.bones[i].rotation=w.rotation;}
   // At rest, each baked garment vertex must lie within 2 mm of its source position, proving the
   // source data matches the native rest pose.
   foreach(var g in garments){g.Skin.BakeMesh(work);float error=work.vertices.Select((v,i)=>Vector3.Distance(v,Point(g.Data,i))).Max();if(error>.002f)throw new InvalidOperationException($"Native rest error: {g.Data.name} / {error}");poses.Add(new{pose="native rest",garment=g.Data.name,maxRootVertexErrorMetres=error});}
   // Puts the animated bone pose back before sampling clips.
   for(int i=0;i<bones.Length;i++){bones[i].localPosition=positions[i];bones[i].localRotation=rotations[i];bones[i].localScale=scales[i];}
   var definitions=new[]{"idle","walk","crouch","sit","wave","head turn","axe","ankle","toe"};
   // With hold set, only idle and the held pose run. Ankle and toe poses need the boots.
   foreach(var pose in definitions){if(hold!=null&&pose!="idle"&&pose!=hold)continue;if(!withBoots&&(pose=="ankle"||pose=="toe"))continue;
    // Each pose starts from the captured parameters with all triggers cleared, so one pose never
    // carries state into the next.
    visual.localPosition=start;foreach(var value in floats)animator.SetFloat(value.Key,value.Value);foreach(var value in bools)animator.SetBool(value.Key,value.Value);foreach(var value in ints)animator.SetInteger(value.Key,value.Value);foreach(var trigger in animator.parameters.Where(p=>p.type==AnimatorControllerParameterType.Trigger))animator.ResetTrigger(trigger.name);
    // Forces grounded, unseated, non-dead flags that exist on this controller, then restarts the
    // captured state at time 0.
    foreach(var flag in new[]{"attach_chair","crouching","inWater","intro","lying_down","attach_bed","dead"}){if(bools.ContainsKey(flag))animator.SetBool(flag,false);}if(bools.ContainsKey("onGround"))animator.SetBool("onGround",true);
    animator.Play(animatorState.fullPathHash,0,0);animator.Update(0);
    if(pose=="crouch")animator.SetBool("crouching",true);if(pose=="sit")animator.SetBool("attach_chair",true);if(pose=="wave")animator.SetTrigger("emote_wave");
    // Temporarily equips a flint axe locally. statei and statef carry the weapon's animation
    // state, and a missing attack trigger throws instead of sampling idle.
    if(pose=="axe"){equipment.SetRightItem("AxeFlint".GetStableHashCode(),1);AccessTools.Method(typeof(VisEquipment),"UpdateEquipmentVisuals").Invoke(equipment,null);if(ints.ContainsKey("statei"))animator.SetInteger("statei",(int)flint.m_shared.m_animationState);if(floats.ContainsKey("statef"))animator.SetFloat("statef",(int)flint.m_shared.m_animationState);if(!animator.parameters.Any(p=>p.name==attack&&p.type==AnimatorControllerParameterType.Trigger))throw new InvalidOperationException("Native AxeFlint trigger not exposed: "+attack);animator.SetTrigger(attack);}
    // Axe runs 6 steps of 0.05 s (0.3 s); the others run 16 steps of 0.1 s (1.6 s). Walk also
    // slides the visual linearly to 0.6 m along local x, and each step waits one frame.
    int frames=pose=="axe"?6:16;for(int frame=0;frame<frames;frame++){if(floats.ContainsKey("forward_speed"))animator.SetFloat("forward_speed",pose=="walk"?1:0);if(floats.ContainsKey("sideway_speed"))animator.SetFloat("sideway_speed",0);animator.Update(pose=="axe"?.05f:.1f);if(pose=="walk")visual.localPosition=start+Vector3.right*.6f*(frame+1)/frames;yield return null;}
    // The head turn is applied after the animator step, 30 degrees about the visual's up axis, so
    // the clip does not overwrite it before baking.
    if(pose=="head turn")animator.GetBoneTransform(HumanBodyBones.Head).rotation=Quaternion.AngleAxis(30f,visual.up)*animator.GetBoneTransform(HumanBodyBones.Head).rotation;
    // Ankle and toe rotate the left foot or toe bone 30 degrees about the visual's right axis.
    if(pose=="ankle"||pose=="toe"){var bone=body.bones.Single(b=>b.name==(pose=="ankle"?"LeftFoot":"LeftToeBase"));bone.rotation=Quaternion.AngleAxis(30,visual.right)*bone.rotation;}
    // Each pose expects a clip whose name contains a keyword and whose weight is above 0.5. The
    // axe has no single expected name and is checked on the next lines instead.
    var info=animator.GetCurrentAnimatorClipInfo(0).Select(c=>new{name=c.clip.name,weight=c.weight}).ToArray();var expected=pose=="walk"?"Walk":pose=="crouch"?"Crouch":pose=="sit"?"Sit_Chair":pose=="wave"?"Wave":pose=="axe"?null:"Idle";
    if(expected!=null&&!info.Any(c=>c.weight>.5f&&c.name.IndexOf(expected,StringComparison.OrdinalIgnoreCase)>=0))throw new InvalidOperationException($"Native clip mismatch: {pose} / "+string.Join(",",info.Select(c=>c.name)));
    if(pose=="axe"&&!info.Any(c=>c.weight>.1f&&c.name.IndexOf("idle",StringComparison.OrdinalIgnoreCase)<0))throw new InvalidOperationException("Native axe trigger did not leave idle: "+attack);
    // Rejects non-finite x or any vertex beyond 4 m. Idle is always first and always runs, so its
    // baked vertices become the baseline, and walk must move some vertex at least 1 mm.
    foreach(var g in garments){g.Skin.BakeMesh(work);var verts=work.vertices;if(verts.Any(v=>float.IsNaN(v.x)||float.IsInfinity(v.x)||v.magnitude>4))throw new InvalidOperationException("Invalid posed source vertices.");float delta=idle.TryGetValue(g.Data.name,out var before)?verts.Select((v,i)=>Vector3.Distance(v,before[i])).Max():0;if(pose=="idle")idle[g.Data.name]=verts;if(pose=="walk"&&delta<.001f)throw new InvalidOperationException("Native walk did not deform "+g.Data.name);
     // Reports the 16 vertices that moved furthest from idle, with their rest and posed positions.
     var worst=Enumerable.Range(0,verts.Length).OrderByDescending(i=>Vector3.Distance(verts[i],idle[g.Data.name][i])).Take(16).Select(i=>new{vertex=i,restVisualMetres=V(Point(g.Data,i)),posedVisualMetres=V(verts[i])}).ToArray();
     // The left boot cuff is the set of source vertices at or above 0.25 m with negative x.
     object boots=null; if(g.Data.name==bootData.name){int[] left=Enumerable.Range(0,verts.Length).Where(i=>g.Data.positions[i*3+1]>=.25f&&g.Data.positions[i*3]<0).ToArray();boots=new{vertices=left.Length,maxMotionFromIdleMetres=left.Max(i=>Vector3.Distance(verts[i],idle[g.Data.name][i]))};}
     poses.Add(new{pose,garment=g.Data.name,clips=info,attackTrigger=pose=="axe"?attack:null,maxChangeFromIdleMetres=delta,leftBootCuff=boots,originalGeometryProbes=worst});}
    // A held pose publishes partial snapshots and waits until Release is called or 45 real seconds
    // pass.
    if(pose==hold){result=new{running=true,holding=pose,snapshots=poses};float deadline=Time.realtimeSinceStartup+45f;while(!release&&Time.realtimeSinceStartup<deadline)yield return null;}
    // Puts the original right-hand item back after each pose, so the axe never stays on.
    equipment.SetRightItem(restoreRight,restoreQuality);AccessTools.Method(typeof(VisEquipment),"UpdateEquipmentVisuals").Invoke(equipment,null);
   }
   // After all poses, the avatar, controller and network id must still match the snapshot before
   // the result is saved to the boots or garments file.
   if(animator.avatar!=originalAvatar||animator.runtimeAnimatorController!=originalController||npc.GetComponent<ZNetView>().GetZDO().m_uid!=originalId)throw new InvalidOperationException("Native actor/animation changed.");result=new{running=false,ok=true,fixtureOnly=true,withBoots,clothingMask,feetMask,staged,snapshots=poses,note="Actual native animation/axe visual samples, visual-only 0.6 m travel, controlled actor-root-X ankle/toe rotations; not navigation, combat/work AI or complete appearance acceptance."};File.WriteAllText(Path.Combine(Folder,withBoots?"boots-poses.private.json":"garment-poses.private.json"),JsonConvert.SerializeObject(result,Formatting.Indented));
  }finally{
   // This cleanup also runs when Guard disposes the iterator after an error, so the item,
   // parameters, state time, bone pose, visual pose and animator settings are always restored.
   equipment.SetRightItem(restoreRight,restoreQuality);
   AccessTools.Method(typeof(VisEquipment),"UpdateEquipmentVisuals").Invoke(equipment,null);
   foreach(var value in floats)animator.SetFloat(value.Key,value.Value);
   foreach(var value in bools)animator.SetBool(value.Key,value.Value);
   foreach(var value in ints)animator.SetInteger(value.Key,value.Value);
   foreach(var trigger in parameters.Where(p=>p.type==AnimatorControllerParameterType.Trigger))animator.ResetTrigger(trigger.name);
   // Resumes the captured state at its captured normalized time, not at 0, so the NPC continues
   // where it was.
   animator.Play(animatorState.fullPathHash,0,animatorState.normalizedTime);
   animator.Update(0);
   for(int i=0;i<bones.Length;i++){bones[i].localPosition=positions[i];bones[i].localRotation=rotations[i];bones[i].localScale=scales[i];}
   visual.localPosition=start;visual.localRotation=startRotation;
   // busy is cleared here as well as in Guard, so an early stop still frees the next operation.
   animator.applyRootMotion=rootMotion;animator.fireEvents=fireEvents;animator.cullingMode=culling;animator.enabled=animatorEnabled;UnityEngine.Object.Destroy(work);busy=false;}}
}
}
