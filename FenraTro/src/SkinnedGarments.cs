/*
 * Loads an embedded skinned-garment pack (JSON mesh data plus a PNG albedo) and builds a mantle
 * skinned to NPC visuals whose profile is "rb_yrsa". Tick drives the work: it clears all mantles
 * when the feature is off or outside the test world, and otherwise gives each matching visual a
 * mantle once, loading and validating the pack lazily on first need. The mantle binds to four of
 * the native body's bones, so the native animation moves it. Any exception latches `failed`,
 * removes every mantle and logs, and only Retry or Dispose resets that latch. Each marker
 * component owns its mesh and material, while the albedo texture is shared and freed in Dispose.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using TravsServerNPCs.Npc;
using UnityEngine;

namespace FenraTro {
/// <summary>
/// Shape of the embedded JSON, with lowercase names matching the pack keys. The arrays are flat:
/// positions and normals hold 3 floats per vertex, uv holds 2, and weights and boneIndices hold 4.
/// </summary>
internal sealed class GarmentData {
 public int schema{get;set;}
 public int triangles{get;set;}
 public string kind{get;set;}
 public string artID{get;set;}
 public string name{get;set;}
 public string sourceSha256{get;set;}
 public string[] boneNames{get;set;}
 public float[] positions{get;set;}
 public float[] normals{get;set;}
 public float[] uv{get;set;}
 public float[] weights{get;set;}
 public int[] boneIndices{get;set;}
 public GarmentSubmesh[] submeshes{get;set;}
 public GarmentPaint[] materials{get;set;}
 public GarmentAdapter coordinateAdapter{get;set;}
}
/// <summary>
/// A flat index list with three vertex indices per triangle.
/// </summary>
internal sealed class GarmentSubmesh {
 public int material{get;set;}
 public int[] triangles{get;set;}
}
internal sealed class GarmentPaint {
 public string name{get;set;}
 public string texture{get;set;}
 public float[] color{get;set;}
}
internal sealed class GarmentAdapter {
 public int version{get;set;}
 public string operation{get;set;}
 public string sourceSha256{get;set;}
 public bool prefabMatchesAdaptedRaw{get;set;}
}
internal static class SkinnedGarments {
 /// <summary>
 /// Stays null until Configure runs; Tick treats null as disabled.
 /// </summary>
 internal static ConfigEntry<bool> YrsaEnabled;
 /// <summary>
 /// `data` and `albedo` are set together only after the texture decodes, so a failed load leaves
 /// `data` null and the next Load starts again.
 /// </summary>
 static GarmentData data; static Texture2D albedo; static bool failed;
 internal static void Configure(ConfigFile config)=>YrsaEnabled=config.Bind("Cosmetics","EnableYrsaMantle",false,"Opt-in native skin-binding proof on existing Yrsa only. Original mantle overlay; native body/outfit, animator and services are retained. Source fit, layering and full appearance remain in review. Disable to remove it.");
 static void Load(){
  if(data!=null)return;
  GarmentData pack;
  using(var stream=typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.YrsaMantle.json"))
  using(var reader=new StreamReader(stream)) pack=JsonConvert.DeserializeObject<GarmentData>(reader.ReadToEnd());
  // Vertex count; missing positions give 0, which then fails the 1284 check.
  var count=pack?.positions?.Length/3??0;
  // Requires exactly 1284 vertices, 692 declared triangles, four distinct bone names and
  // per-vertex array lengths that agree with the vertex count.
  if(pack?.schema!=1||pack.kind!="original_skinned_garment_runtime"||pack.artID!="N03"||pack.triangles!=692||count!=1284||pack.positions.Length!=count*3||pack.normals?.Length!=count*3||pack.uv?.Length!=count*2||pack.boneIndices?.Length!=count*4||pack.weights?.Length!=count*4||pack.boneNames?.Length!=4||pack.boneNames.Distinct().Count()!=4)
   throw new InvalidDataException("Invalid N03 weighted garment pack.");
  if(pack.positions.Concat(pack.normals).Concat(pack.uv).Concat(pack.weights).Any(v=>float.IsNaN(v)||float.IsInfinity(v)))
   throw new InvalidDataException("Nonfinite garment data.");
  // Each vertex's four weights must lie in [0,1] and sum to 1 within 1e-5, and each bone slot must
  // index boneNames (0–3): 0.5/0.5/0/0 passes, while 0.6/0.5/0/0 fails.
  for(int i=0;i<count;i++){
   float sum=0;
   for(int n=0;n<4;n++){int index=i*4+n;float w=pack.weights[index]; if(w<0||w>1||pack.boneIndices[index]<0||pack.boneIndices[index]>=4)throw new InvalidDataException("Invalid garment skin slot.");sum+=w;}
   if(Mathf.Abs(sum-1)>1e-5f)throw new InvalidDataException("Unnormalized garment weights.");
  }
  // Only one submesh is allowed, on material 0, with in-range indices, and 2076 indices equals
  // 692×3, matching the declared triangle count.
  if(pack.submeshes?.Length!=1||pack.submeshes.Any(s=>s.material!=0||s.triangles==null||s.triangles.Length%3!=0||s.triangles.Any(v=>v<0||v>=count))||pack.submeshes.Sum(s=>s.triangles.Length)!=2076)
   throw new InvalidDataException("Invalid garment triangles/materials.");
  // The 2×2 size is a placeholder; LoadImage replaces it with the PNG's real size.
  var texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name="RB_MossWeave_Original_v02",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Repeat};
  try{
   using(var stream=typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.YrsaMantleAlbedo.png"))
   using(var copy=new MemoryStream()){stream.CopyTo(copy);if(!(bool)AccessTools.Method(typeof(ImageConversion),"LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)}).Invoke(null,new object[]{texture,copy.ToArray(),false}))throw new InvalidDataException("Original mantle albedo did not decode.");}
   albedo=texture; data=pack;
  }catch{UnityEngine.Object.Destroy(texture);throw;}
 }
 /// <summary>
 /// Builds a new array from the flat positions on every access and needs `data` to be loaded.
 /// </summary>
 internal static Vector3[] Vertices=>Enumerable.Range(0,data.positions.Length/3).Select(i=>new Vector3(data.positions[i*3],data.positions[i*3+1],data.positions[i*3+2])).ToArray();
 internal static void Tick(){
  if(YrsaEnabled?.Value!=true||!Plugin.TestWorld){Clear();return;}
  if(failed||ZNetScene.instance==null)return;
  try{
   // The `n &&` test drops destroyed NPCs before their ZDO is read.
   foreach(var npc in LoadedNpcs.All.Where(n=>n && n.isActiveAndEnabled && n.GetComponent<ZNetView>()?.GetZDO()?.GetString("tsn_profile","")=="rb_yrsa")){
    // A marker already under the visual means it has been built, so repeated ticks do not stack
    // mantles.
    var visual=NpcVisuals.Visual(npc); if(visual==null||visual.GetComponentInChildren<YrsaMantleMarker>(true)!=null)continue;
    // Needs a renderer named "body" whose bone count equals its bind-pose count, because Build
    // indexes both arrays in step. More than one such renderer makes SingleOrDefault throw, which
    // latches `failed`.
    var body=visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).SingleOrDefault(r=>r.name=="body"&&r.sharedMesh!=null&&r.bones.Length==r.sharedMesh.bindposes.Length); if(body==null)continue;
    Load();Build(visual,body);
   }
  }catch(Exception error){failed=true;Clear();Plugin.Instance.LogWarning("Yrsa mantle disabled: "+error.GetBaseException().Message);}
 }
 static void Build(GameObject visual,SkinnedMeshRenderer body){
  // Each pack bone name must match exactly one native bone, and its index becomes the mantle's
  // bone slot.
  var indices=data.boneNames.Select(name=>{var matches=Enumerable.Range(0,body.bones.Length).Where(i=>body.bones[i]?.name==name).ToArray();if(matches.Length!=1)throw new InvalidDataException("Expected one native body bone: "+name);return matches[0];}).ToArray();
  var root=new GameObject("RB_YrsaMantle");root.transform.SetParent(visual.transform,false);
  // The marker is attached before the mesh and material exist, so `Destroy(root)` in the catch
  // also frees whatever was already created, through OnDestroy.
  var marker=root.AddComponent<YrsaMantleMarker>();marker.Body=body;marker.Visual=visual.transform;
  try{
   var mesh=new Mesh{name=data.name};marker.Mesh=mesh;var count=data.positions.Length/3;
   mesh.vertices=Vertices;
   mesh.normals=Enumerable.Range(0,count).Select(i=>new Vector3(data.normals[i*3],data.normals[i*3+1],data.normals[i*3+2])).ToArray();
   mesh.uv=Enumerable.Range(0,count).Select(i=>new Vector2(data.uv[i*2],data.uv[i*2+1])).ToArray();
   mesh.colors=Enumerable.Repeat(Color.white,count).ToArray();
   mesh.boneWeights=Enumerable.Range(0,count).Select(i=>new BoneWeight{boneIndex0=data.boneIndices[i*4],boneIndex1=data.boneIndices[i*4+1],boneIndex2=data.boneIndices[i*4+2],boneIndex3=data.boneIndices[i*4+3],weight0=data.weights[i*4],weight1=data.weights[i*4+1],weight2=data.weights[i*4+2],weight3=data.weights[i*4+3]}).ToArray();
   // Each bind pose maps mantle-root space to world, then into the body renderer's space, then
   // through the native bind pose into bone space. The mantle therefore follows the bones as if
   // its vertices were authored in root space at build time.
   marker.BodyToVisual=visual.transform.worldToLocalMatrix*body.transform.localToWorldMatrix;mesh.bindposes=indices.Select(i=>body.sharedMesh.bindposes[i]*body.transform.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();
   mesh.subMeshCount=data.submeshes.Length;for(int i=0;i<data.submeshes.Length;i++)mesh.SetTriangles(data.submeshes[i].triangles,i);mesh.RecalculateBounds();
   // Clones the first CapeLinen material that uses the Custom/Creature shader and has `_Color` and
   // `_MainTex`; if none exists, First throws and the build is abandoned.
   var material=new Material(ObjectDB.instance.GetItemPrefab("CapeLinen").GetComponentsInChildren<Renderer>(true).SelectMany(r=>r.sharedMaterials).First(m=>m.shader.name=="Custom/Creature"&&m.HasProperty("_Color")&&m.HasProperty("_MainTex"))){name="RB_N03_OriginalMossWeave"};marker.Material=material;
   // Clears normal, emission, metallic and style inputs so only the albedo shows, and sets
   // smoothness to 0.08.
   material.SetTexture("_MainTex",albedo);material.SetColor("_Color",Color.white);material.SetTextureScale("_MainTex",Vector2.one);material.SetTextureOffset("_MainTex",Vector2.zero);if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",Color.black);if(material.HasProperty("_BumpMap"))material.SetTexture("_BumpMap",null);material.DisableKeyword("_NORMALMAP");foreach(var name in new[]{"_MetallicGlossMap","_EmissionMap","_StyleTex"})if(material.HasProperty(name))material.SetTexture(name,null);foreach(var name in new[]{"_Metallic","_UseGlossmap","_UseStyles","_NoiseGlowEnabled"})if(material.HasProperty(name))material.SetFloat(name,0);foreach(var name in new[]{"_Glossiness","_Smoothness"})if(material.HasProperty(name))material.SetFloat(name,.08f);
   // Bone4 matches the four weights per vertex. The body's layer is copied, and the bounds are
   // widened by 0.6/0.4/0.6 so that skinned movement stays inside the culling box.
   var skin=root.AddComponent<SkinnedMeshRenderer>();marker.Skin=skin;skin.sharedMesh=mesh;skin.sharedMaterial=material;root.layer=body.gameObject.layer;skin.rootBone=body.rootBone;skin.bones=indices.Select(i=>body.bones[i]).ToArray();skin.quality=SkinQuality.Bone4;skin.updateWhenOffscreen=true;var bounds=mesh.bounds;bounds.Expand(new Vector3(.6f,.4f,.6f));skin.localBounds=bounds;marker.NativeBodyIndices=indices;
  }catch{UnityEngine.Object.Destroy(root);throw;}
 }
 /// <summary>
 /// `bodyMeshUnchanged` is true when the mantle mesh is not the body's shared mesh; the three
 /// counts report components under the mantle root.
 /// </summary>
 internal static object Status()=>new{enabled=YrsaEnabled?.Value,failed,source=data?.sourceSha256,instances=VisualInstances<YrsaMantleMarker>.Active.Select(m=>new{triangles=m.Mesh.triangles.Length/3,vertices=m.Mesh.vertexCount,bones=m.Skin.bones.Select(b=>b.name).ToArray(),bounds=m.Skin.bounds.size.ToString(),shader=m.Material.shader.name,albedo=m.Material.GetTexture("_MainTex")?.name,tint=m.Material.GetColor("_Color").ToString(),bodyMeshUnchanged=m.Body.sharedMesh!=m.Mesh,colliders=m.GetComponentsInChildren<Collider>(true).Length,networkViews=m.GetComponentsInChildren<ZNetView>(true).Length,items=m.GetComponentsInChildren<ItemDrop>(true).Length}).ToArray()};
 /// <summary>
 /// Retry drops the failure latch, clears, and ticks again; Clear destroys each marker's
 /// GameObject, and the marker's OnDestroy frees its mesh and material.
 /// </summary>
 internal static void Retry(){failed=false;Clear();Tick();}static void Clear(){foreach(var m in VisualInstances<YrsaMantleMarker>.Active)UnityEngine.Object.Destroy(m.gameObject);}
 /// <summary>
 /// Also frees the shared albedo and the cached pack, so the next Load reads the resources again.
 /// </summary>
 internal static void Dispose(){Clear();if(albedo)UnityEngine.Object.Destroy(albedo);albedo=null;data=null;failed=false;}
}
/// <summary>
/// Tracked through `VisualInstances&lt;&gt;.Active`, which lets Clear and Status find every mantle.
/// </summary>
internal sealed class YrsaMantleMarker:VisualInstances<YrsaMantleMarker>{
 internal Transform Visual;internal SkinnedMeshRenderer Body;internal SkinnedMeshRenderer Skin;internal Matrix4x4 BodyToVisual;internal int[] NativeBodyIndices;internal Mesh Mesh;internal Material Material;
 void OnDestroy(){if(Mesh)UnityEngine.Object.Destroy(Mesh);if(Material)UnityEngine.Object.Destroy(Material);}
}
}
