/*
 * Makes sign text readable and writes scripted text onto campaign construction signs. Readability
 * works by putting a white colour tag in front of sign text unless the text already opens with its
 * own colour tag. On a dedicated server, authored text goes straight into the sign's networked
 * data after the server claims ownership. Two Harmony patches work together on the test world: one
 * lets signs that have no author skip the permission check, and the other reapplies readability
 * after every permission result. Verify starts a coroutine that tests these rules on a temporary
 * sign, and callers poll Status for the outcome.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TravsServerNPCs.Npc;
using UnityEngine;
using UnityEngine.UI;

namespace FenraTro {
internal static class SignReadability {
 /// <summary>
 /// Matches a leading `&lt;color=...&gt;` tag or a `&lt;#rrggbb&gt;` or `&lt;#rrggbbaa&gt;` hex
 /// tag, ignoring leading whitespace and case: "&lt;#FFFFFF&gt;Wood" matches, "Wood" does not.
 /// </summary>
 static readonly Regex Explicit=new Regex("^\\s*<(?:color\\s*=\\s*[^>]+|#[0-9a-f]{6}(?:[0-9a-f]{2})?)>",RegexOptions.IgnoreCase|RegexOptions.Compiled);
 /// <summary>
 /// Latest fixture outcome as an anonymous object; it stays null until Verify runs.
 /// </summary>
 static object result;
 /// <summary>
 /// "Wood" becomes "&lt;color=white&gt;Wood", while tagged, null or empty text comes back
 /// unchanged, so a second call never adds a second prefix.
 /// </summary>
 internal static string Default(string text){return !string.IsNullOrEmpty(text)&&!Explicit.IsMatch(text)?"<color=white>"+text:text;}
 /// <summary>
 /// Case-insensitive label test that ignores one leading colour tag, one trailing `&lt;/color&gt;`
 /// and CRLF line endings: "&lt;color=white&gt;Wood&lt;/color&gt;" matches "Wood".
 /// </summary>
 internal static bool HasLabel(string text,string label){
  if(string.IsNullOrEmpty(text)) return false;
  if(string.Equals(text,label,StringComparison.OrdinalIgnoreCase)) return true;
  // The count of 1 removes only the first leading tag, so any later tags remain part of the
  // compared text.
  var canonical=Explicit.Replace(text.Trim(),"",1).Trim();
  if(canonical.EndsWith("</color>",StringComparison.OrdinalIgnoreCase))
   canonical=canonical.Substring(0,canonical.Length-"</color>".Length).TrimEnd();
  return string.Equals(canonical.Replace("\r\n","\n"),label,StringComparison.OrdinalIgnoreCase);
 }
 internal static void WriteAuthored(Sign sign,string text){
  if(sign==null) throw new InvalidOperationException("Authored construction sign is missing.");
  text=Default(text);
  // Without a network, or when running as a client or host rather than a dedicated server, the
  // text is set locally through the sign itself.
  if(ZNet.instance==null||!ZNet.instance.IsDedicated()){sign.SetText(text);return;}
  var view=sign.GetComponent<ZNetView>();
  var zdo=view?.GetZDO();
  // Server authorship needs the story service to be ready and one of the three construction
  // markers to be non-empty on the sign's data.
  if(!StoryService.Ready||zdo==null||(zdo.GetString("rb_b04_construction","")==""&&zdo.GetString("rb_b03_construction","")==""&&zdo.GetString("rb_b05_construction","")==""))
   throw new InvalidOperationException("Only campaign construction signs may use server authorship.");
  view.ClaimOwnership();
  // Throws instead of writing while another peer still owns the object.
  if(!view.IsOwner()) throw new InvalidOperationException("Waiting for server ownership of the construction sign.");
  // The chapter's stored author is used only when the b03 marker equals "sign", and "host" is the
  // fallback.
  var author=zdo.GetString("rb_b03_construction","")=="sign"?ChapterRuntime.Current.State.B03.SignAuthor:null;
  zdo.Set(ZDOVars.s_text,text);
  zdo.Set(ZDOVars.s_author,string.IsNullOrEmpty(author)?"host":author);
  zdo.Set(ZDOVars.s_authorDisplayName,"");
 }
 internal static void Apply(Sign sign){
  // Runs only on the test world. Turning off colour override lets the text's own tags win over the
  // widget's white base colour.
  if(!Plugin.TestWorld||sign?.m_textWidget==null)return;
  sign.m_textWidget.richText=true; sign.m_textWidget.overrideColorTags=false;
  sign.m_textWidget.color=Color.white;
  sign.m_textWidget.text=Default(sign.m_textWidget.text);
 }
 internal static object Verify(){
  // Limited to the host in one named world copy, because the check spawns and destroys a real
  // sign.
  if(!ChapterRuntime.Host||ZNet.instance.GetWorldName()!="RPGTestB04Construction") throw new InvalidOperationException("Sign fixture requires the isolated construction copy.");
  result=new{running=true};
  // The coroutine runs asynchronously, so the caller receives the `running=true` object and polls
  // Status.
  Plugin.Instance.StartCoroutine(Check());
  return result;
 }
 internal static object Status()=>result;
 /// <summary>
 /// Spawns a sign 4 units to the right of the local player. For each sample text it waits 0.7 s and
 /// checks two things: the stored text must stay exactly as set, and the widget must show Default
 /// of it. The finally block destroys the sign on every exit path.
 /// </summary>
 static IEnumerator Check(){
  var go=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sign"),Player.m_localPlayer.transform.position+Vector3.right*4,Quaternion.identity);
  var sign=go.GetComponent<Sign>(); var passed=new List<string>();
  try{
   foreach(var text in new[]{"Wood","<#FFFFFF>Wood","<color=#F2D090>Brokk"}){
    sign.SetText(text); yield return new WaitForSeconds(.7f);
    if(sign.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text,"")!=text){result=new{running=false,ok=false,error="Stored sign/control text changed"};yield break;}
    if(sign.m_textWidget.text!=Default(text)){result=new{running=false,ok=false,error="Unexpected rendered sign text",actual=sign.m_textWidget.text};yield break;}
    passed.Add(text=="Wood"?"plain sign renders with white prefix while stored command remains unchanged":"explicit sign colour preserved: "+text);
   }
   // Applying twice should still leave exactly one prefix, because Default skips text that already
   // starts with a tag.
   Apply(sign); Apply(sign);
   if(sign.m_textWidget.text!=Default("<color=#F2D090>Brokk")){result=new{running=false,ok=false,error="Repeated refresh duplicated markup"};yield break;}
   passed.Add("repeated refresh does not duplicate colour tags"); result=new{running=false,ok=true,fixtureOnly=true,passed};
  } finally { ZNetScene.instance.Destroy(go); }
 }
}
[HarmonyPatch(typeof(Sign),"UpdateViewPermission")]
internal static class UnresolvedSignAuthorPatch {
 static readonly Action<Sign,RelationsManagerPermissionResult> Complete=AccessTools.MethodDelegate<Action<Sign,RelationsManagerPermissionResult>>(AccessTools.DeclaredMethod(typeof(Sign),"OnCheckPermissionCompleted"));
 /// <summary>
 /// When the sign has no author on the test world, the permission callback runs directly with Allow
 /// and the original method is skipped; otherwise the original runs unchanged.
 /// </summary>
 static bool Prefix(Sign __instance,PlatformUserID? ___m_author){
  if(___m_author.HasValue||!Plugin.TestWorld) return true;
  Complete(__instance,RelationsManagerPermissionResult.Allow);
  return false;
 }
}
[HarmonyPatch(typeof(Sign),"OnCheckPermissionCompleted")]
internal static class ReadableSignPatch {
 /// <summary>
 /// Runs after every permission result, including the forced Allow above.
 /// </summary>
 static void Postfix(Sign __instance)=>SignReadability.Apply(__instance);
}
}
