/*
 * Test fixtures for the wardrobe overlay on the Edda NPC, usable only by the host in one named
 * world. Public entry points first call Lab, then either act at once (toggle, layers, fit metrics,
 * player and camera placement) or start a coroutine through Guard and return a "running" object
 * straight away. The shared static fields coordinate these runs: busy allows one coroutine at a
 * time, result holds the latest progress or verdict for Result to return, and hold with release
 * pause a run on one pose for up to 45 seconds. Each coroutine puts back what it changed in a
 * finally block and clears busy there or in Guard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using TMPro;
using TravsServerNPCs.Npc;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace FenraTro
{
    internal static class EddaWardrobeFixtures
    {
        /// <summary>
        /// Latest progress or verdict of a fixture, replaced as a run advances and returned
        /// unchanged by Result; it is null until the first run starts.
        /// </summary>
        private static object result;
        /// <summary>
        /// Set by Compare and Start, cleared by each coroutine's finally and by Guard on an
        /// exception, so a failed run never leaves the fixtures locked.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Pose name on which Poses or Equipment pauses; set by Hold and cleared when Poses,
        /// Equipment or Guard finishes.
        /// </summary>
        private static string hold;
        /// <summary>
        /// Set by Release to end a hold wait early; Start resets it so a release left over from an
        /// earlier run cannot skip the next hold.
        /// </summary>
        private static bool release;
        /// <summary>
        /// Precondition for every entry point: throws unless this is the host, the world has the
        /// exact construction name and the story service is ready.
        /// </summary>
        internal static void Lab()
        {
            if (!ChapterRuntime.Host || ZNet.instance.GetWorldName() != "RPGTestB04Construction" || !StoryService.Ready) throw new InvalidOperationException("Wardrobe fixtures require the isolated construction copy.");
        }
        internal static object Toggle(bool on) { Lab(); EddaWardrobe.Enabled.Value = on; EddaWardrobe.Retry(); return EddaWardrobe.Status(); }
        /// <summary>
        /// Stores the layer value for future outfits and pushes it to every marker Unity's scene
        /// search returns, so existing outfits change without a rebuild.
        /// </summary>
        internal static object Layers(int layers) { Lab(); EddaWardrobe.Layers = layers; foreach (EddaWardrobeMarker m in UnityEngine.Object.FindObjectsByType<EddaWardrobeMarker>(FindObjectsSortMode.None)) m.SetLayers(layers); return EddaWardrobe.Status(); }
        /// <summary>
        /// Searches Edda's visual, inactive children included, and throws if no marker is found, so
        /// callers also use it as a check that the outfit exists.
        /// </summary>
        private static EddaWardrobeMarker Outfit() { return NpcVisuals.Visual(NpcVisuals.Edda()).GetComponentInChildren<EddaWardrobeMarker>(true) ?? throw new InvalidOperationException("Wait for Edda's wardrobe."); }
        /// <summary>
        /// Reads a private int field of VisEquipment by reflection; the cast throws if the field
        /// holds another type.
        /// </summary>
        private static int IntField(VisEquipment v, string name) { return (int)AccessTools.Field(typeof(VisEquipment), name).GetValue(v); }
        /// <summary>
        /// Starts the source switch and returns at once; callers poll Result for the outcome.
        /// </summary>
        internal static object Compare(bool candidate)
        {
            Lab();
            if (busy) throw new InvalidOperationException("Edda fitting check is already running.");
            busy = true;
            result = new { running = true, kind = "source selection", candidate };
            Plugin.Instance.StartCoroutine(Guard(Select(candidate)));
            return result;
        }
        private static IEnumerator Select(bool candidate)
        {
            // Stays null when candidate is false, and that null is passed on to SelectForFixture
            // unchanged.
            OutfitData data = null;
            try
            {
                if (candidate)
                {
                    string path = Path.Combine(BepInEx.Paths.ConfigPath, "FenraTro", "edda-tailoring-candidate.private.json");
                    data = JsonConvert.DeserializeObject<OutfitData>(File.ReadAllText(path));
                    // A missing file body or missing garments array also fails here, because the
                    // null-propagated comparisons come out unequal.
                    if (data?.schema != 1 || data.kind != "original_skinned_outfit_runtime" || data.artID != "N01" || data.garments?.Length != 3) throw new InvalidDataException("Expected three original Edda layers.");
                    int[] tri = data.garments.Select(g => g.triangles).ToArray();
                    // Triangle counts are compared in garment order against two exact triples, so
                    // the same counts in another order are rejected.
                    if (!tri.SequenceEqual(new[] { 2280, 2420, 1868 }) && !tri.SequenceEqual(new[] { 2256, 2404, 1868 })) throw new InvalidDataException("Expected retained or tailored Edda layers.");
                    // Every garment is validated before the wardrobe is touched, so a bad file
                    // fails without clearing the current outfit.
                    foreach (GarmentData g in data.garments) GarmentMeshFactory.Validate(g);
                }
                // Two frames pass after clearing so the destroyed outfit objects are gone before
                // the rebuild; Unity destroys objects only at the end of a frame.
                EddaWardrobe.Enabled.Value = false; EddaWardrobe.Clear(); yield return null; yield return null;
                // Tick rebuilds at once with the chosen source, and one more frame lets the new
                // marker settle before it is looked up.
                EddaWardrobe.SelectForFixture(data); EddaWardrobe.Enabled.Value = true; EddaWardrobe.Tick(); yield return null;
                if (Outfit().Garments.Length != 3) throw new InvalidOperationException("Expected one three-layer outfit.");
                result = new
                {
                    running = false,
                    ok = true,
                    candidate,
                    wardrobe = EddaWardrobe.Status()
                };
            }
            finally { busy = false; }
        }
        /// <summary>
        /// "equipment" runs Equipment; any other name runs Poses and pauses on that pose if it is
        /// one of the six pose names.
        /// </summary>
        internal static object Hold(string pose) { Lab(); if (busy) throw new InvalidOperationException("Edda fitting check is already running."); Outfit(); hold = pose; return Start(pose == "equipment" ? "equipment" : "poses"); }
        internal static object Release() { Lab(); release = true; return new { released = true }; }
        /// <summary>
        /// Dispatch: "poses" and "equipment" pick their coroutines, and any other string runs
        /// Lifecycle.
        /// </summary>
        internal static object Start(string kind)
        {
            Lab(); if (busy) throw new InvalidOperationException("Edda fitting check is already running.");
            Outfit();
            busy = true; release = false;
            result = new { running = true, kind };
            Plugin.Instance.StartCoroutine(Guard(kind == "poses" ? Poses() : kind == "equipment" ? Equipment() : Lifecycle()));
            return result;
        }
        internal static object Result() { return result; }
        /// <summary>
        /// Flattens a vector to three floats so the anonymous results serialise as plain arrays.
        /// </summary>
        private static float[] V(Vector3 v) { return new[] { v.x, v.y, v.z }; }
        /// <summary>
        /// Runs synchronously on the first garment only, measuring its cuffs in whatever pose Edda
        /// holds right now.
        /// </summary>
        internal static object FitMetrics()
        {
            Lab(); EddaWardrobeMarker m = Outfit(); BoundGarment g = m.Garments[0]; Mesh mesh = new Mesh();
            try
            {
                // Baked without scale, so the vertices are in the skin renderer's local space, in
                // the same order as the garment data.
                g.Skin.BakeMesh(mesh, false); Vector3[] p = mesh.vertices;
                // Cuff vertices are the distinct vertex indices used by triangles of any submesh
                // whose material name contains "Cuff", ignoring case.
                int[] cuff = g.Data.submeshes.Where(s => g.Data.materials[s.material].name.IndexOf("Cuff", StringComparison.OrdinalIgnoreCase) >= 0).SelectMany(s => s.triangles).Distinct().ToArray();
                List<object> rows = new List<object>();
                foreach (string side in new[] { "Left", "Right" })
                {
                    // Weights are stored as four influences per vertex at i*4+j; a vertex is kept
                    // when its summed weight on this side's forearm bone exceeds 0.5, so weights
                    // of 0.4 and 0.3 on that bone (0.7) keep it. A missing bone name gives -1 and
                    // so no vertices.
                    int bone = Array.IndexOf(g.Data.boneNames, side + "ForeArm"); int[] vs = cuff.Where(i => Enumerable.Range(0, 4).Where(j => g.Data.boneIndices[i * 4 + j] == bone).Sum(j => g.Data.weights[i * 4 + j]) > 0.5f).ToArray();
                    if (vs.Length == 0) throw new InvalidDataException("No original cuff vertices for " + side);
                    // Plain average, so two cuff vertices at heights 1.0 and 1.2 give a centre
                    // height of 1.1.
                    Vector3 sum = vs.Aggregate(Vector3.zero, (a, i) => a + p[i]); Vector3 centre = sum / vs.Length;
                    // Single throws if the body has no bone, or more than one bone, with this hand
                    // name.
                    Transform hand = m.Body.bones.Single(b => b.name == side + "Hand");
                    // The centre is reported in renderer-local space, but the wrist distance is
                    // taken in world space after TransformPoint.
                    rows.Add(new { side, sourceVertices = vs, cuffCentreVisualMetres = V(centre), nativeWristDistanceMetres = Vector3.Distance(g.Skin.transform.TransformPoint(centre), hand.position) });
                }
                return new { garment = g.Data.name, sourceSha256 = g.Data.sourceSha256, coordinateAdapter = g.Data.coordinateAdapter, cuffs = rows, note = "Distance from the same original cuff-material/forearm-weight vertex set to the actual native wrist. Not a collision, cuff-length or grip acceptance test." };
            }
            finally { UnityEngine.Object.Destroy(mesh); }
        }
        /// <summary>
        /// Saves the animator and bone state, checks every garment against a bind-pose bake, then
        /// drives the animator through six poses by hand and records bakes, probes and landmarks.
        /// The finally block puts all saved state back even when a check stops early.
        /// </summary>
        private static IEnumerator Poses()
        {
            EddaWardrobeMarker outfit = Outfit(); SkinnedMeshRenderer body = outfit.Body; Transform visual = outfit.Visual;
            Animator animator = body.GetComponentInParent<Animator>();
            // The bone list may repeat transforms, so the restore arrays are built from distinct
            // bones.
            Transform[] bones = body.bones.Distinct().ToArray();
            Vector3[] pos = bones.Select(b => b.localPosition).ToArray(); Quaternion[] rot = bones.Select(b => b.localRotation).ToArray(); Vector3[] scale = bones.Select(b => b.localScale).ToArray();
            AnimatorControllerParameter[] pars = animator.parameters;
            Dictionary<string, float> floats = pars.Where(p => p.type == AnimatorControllerParameterType.Float).ToDictionary(p => p.name, p => animator.GetFloat(p.name));
            Dictionary<string, bool> bools = pars.Where(p => p.type == AnimatorControllerParameterType.Bool).ToDictionary(p => p.name, p => animator.GetBool(p.name));
            Dictionary<string, int> ints = pars.Where(p => p.type == AnimatorControllerParameterType.Int).ToDictionary(p => p.name, p => animator.GetInteger(p.name));
            // The layer-0 state is kept so finally can replay it at the same normalised time.
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0); bool enabled = animator.enabled, motion = animator.applyRootMotion; AnimatorCullingMode culling = animator.cullingMode;
            Vector3 visualPos = visual.localPosition; Quaternion visualRot = visual.localRotation;
            Mesh baked = new Mesh(); List<object> snapshots = new List<object>(); Dictionary<string, Vector3[]> idle = new Dictionary<string, Vector3[]>(); List<string> passed = new List<string>();
            // The network id, avatar and controller are kept for the identity check after the
            // poses.
            ZDOID nativeId = NpcVisuals.Edda().GetComponent<ZNetView>().GetZDO().m_uid;
            Avatar avatar = animator.avatar;
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            try
            {
                // The animator is switched off so it cannot overwrite the hand-placed rest bones,
                // and AlwaysAnimate stops culling from skipping the manual updates later on.
                animator.enabled = false; animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Maps points from the body renderer's local space into the visual's local space.
                Matrix4x4 avatarToBody = visual.worldToLocalMatrix * body.transform.localToWorldMatrix;
                // Bones are placed in order of path depth, parents first; placing a parent after
                // its children would move the children off their rest pose.
                foreach (int i in Enumerable.Range(0, body.bones.Length).OrderBy(i => NpcVisuals.Path(body.bones[i], visual).Count(c => c == '/')))
                {
                    // The inverse bind pose sent through the body and visual matrices is the world
                    // pose bone i had when the mesh was bound; bindposes share their order with
                    // body.bones.
                    Matrix4x4 native = visual.localToWorldMatrix * avatarToBody * body.sharedMesh.bindposes[i].inverse;
                    body.bones[i].position = native.GetColumn(3); body.bones[i].rotation = native.rotation;
                }
                // In bind pose each baked vertex should match the stored flat positions (vertex 5
                // reads entries 15 to 17) within 0.002 m; a larger error stops the run with a
                // failure result, and finally still restores.
                foreach (BoundGarment g in outfit.Garments) { g.Skin.BakeMesh(baked, false); float max = baked.vertices.Select((v, i) => Vector3.Distance(v, new Vector3(g.Data.positions[i * 3], g.Data.positions[i * 3 + 1], g.Data.positions[i * 3 + 2]))).Max(); if (max > .002f) { result = new { running = false, ok = false, kind = "poses", stage = "native rest", garment = g.Data.name, error = max }; yield break; } snapshots.Add(new { pose = "native rest", garment = g.Data.name, maxRootVertexError = max }); }
                passed.Add("all three original garments match native-rest bake within 2 mm");
                // Puts the saved bone transforms back before the animator takes over again.
                for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = pos[i]; bones[i].localRotation = rot[i]; bones[i].localScale = scale[i]; }
                // Idle runs first because later poses measure their motion against its bakes.
                foreach (string pose in new[] { "idle", "moving walk", "crouch", "sit", "gesture", "head turn" })
                {
                    // With a held pose only idle and that pose run; idle always runs because the
                    // others need its baseline.
                    if (!string.IsNullOrEmpty(hold) && pose != "idle" && pose != hold) continue;
                    // Each pose starts from the saved parameters, no pending triggers and the
                    // saved state restarted at time zero, so poses do not carry over into one
                    // another.
                    foreach (var kv in bools) animator.SetBool(kv.Key, kv.Value);
                    foreach (var kv in floats) animator.SetFloat(kv.Key, kv.Value);
                    foreach (var kv in ints) animator.SetInteger(kv.Key, kv.Value);
                    foreach (AnimatorControllerParameter p in pars.Where(p => p.type == AnimatorControllerParameterType.Trigger)) animator.ResetTrigger(p.name);
                    animator.Play(state.fullPathHash, 0, 0f); animator.Update(0f);
                    // State flags are cleared only when the controller has them, and onGround is
                    // forced true before the pose's own flag is set.
                    foreach (string flag in new[] { "attach_chair", "crouching", "inWater", "intro", "lying_down", "attach_bed", "dead" })
                        if (bools.ContainsKey(flag)) animator.SetBool(flag, false);
                    if (bools.ContainsKey("onGround")) animator.SetBool("onGround", true);
                    if (pose == "crouch" && bools.ContainsKey("crouching")) animator.SetBool("crouching", true);
                    if (pose == "sit" && bools.ContainsKey("attach_chair")) animator.SetBool("attach_chair", true);
                    if (pose == "gesture") animator.SetTrigger("emote_wave");
                    float travelledMetres = 0f;
                    // Sixteen manual updates of 0.1 s give 1.6 s of animation, with a yield each
                    // frame so the scene renders in between.
                    for (int frame = 0; frame < 16; frame++)
                    {
                        if (floats.ContainsKey("forward_speed")) animator.SetFloat("forward_speed", pose == "moving walk" ? 1 : 0);
                        if (floats.ContainsKey("sideway_speed")) animator.SetFloat("sideway_speed", 0);
                        animator.Update(.1f);
                        // Visual-only travel: 0.6 m split over 16 frames is 0.0375 m a frame,
                        // reaching 0.6 m on the last frame, along the parent's x axis; the
                        // gameplay root does not move.
                        if (pose == "moving walk") { travelledMetres = .6f * (frame + 1) / 16; visual.localPosition = visualPos + Vector3.right * travelledMetres; }
                        // The head is turned 30 degrees about the visual's up axis after each
                        // update, so that frame's bake sees the turned head.
                        if (pose == "head turn") { Transform head = animator.GetBoneTransform(HumanBodyBones.Head); head.rotation = Quaternion.AngleAxis(30, visual.up) * head.rotation; }
                        yield return null;
                    }
                    var clips = animator.GetCurrentAnimatorClipInfo(0).Select(c => new { name = c.clip.name, weight = c.weight }).ToArray();
                    // Idle and head turn both expect a clip containing "Idle"; a clip passes with
                    // more than half weight and a case-insensitive name match.
                    string expected = pose == "moving walk" ? "Walk" : pose == "crouch" ? "Crouch" : pose == "sit" ? "Sit_Chair" : pose == "gesture" ? "Wave" : "Idle";
                    if (!clips.Any(c => c.weight > .5f && c.name.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0)) throw new InvalidOperationException("Native clip mismatch for " + pose + ": " + string.Join(",", clips.Select(c => c.name)));
                    if (pose == "moving walk" && !clips.Any(c => c.weight > .5f && c.name.IndexOf("walk", StringComparison.OrdinalIgnoreCase) >= 0))
                    { result = new { running = false, ok = false, kind = "poses", stage = pose, clips }; yield break; }
                    foreach (BoundGarment g in outfit.Garments)
                    {
                        g.Skin.BakeMesh(baked, false); baked.RecalculateBounds(); Vector3[] v = baked.vertices;
                        // Rejects a bake with a NaN or infinite x or any vertex more than 4 m from
                        // the renderer origin.
                        if (v.Any(p => float.IsNaN(p.x) || float.IsInfinity(p.x) || p.magnitude > 4)) throw new InvalidOperationException("Invalid skin output: " + g.Data.name + " / " + pose);
                        // Largest per-vertex move from this garment's idle bake; it is zero during
                        // idle itself because no baseline exists yet.
                        float motionDistance = idle.TryGetValue(g.Data.name, out Vector3[] previous) ? v.Select((p, i) => Vector3.Distance(p, previous[i])).Max() : 0;
                        if (pose == "idle") idle[g.Data.name] = v;
                        // A walk that moves no vertex at least 1 mm from idle counts as a failure.
                        if (pose == "moving walk" && motionDistance < .001f) { result = new { running = false, ok = false, kind = "poses", stage = pose, garment = g.Data.name, delta = motionDistance }; yield break; }
                        // For non-idle poses, vertices are sorted by distance from idle, kept only
                        // if their rest position is high (y over 1.3), low (y under 0.6) or wide
                        // (|x| over 0.3), and the top 16 are reported. Height is tested first, so
                        // a vertex resting at (0.4, 1.4) is labelled shoulder/collar, not
                        // arm/cuff.
                        var probes = pose == "idle" ? null : Enumerable.Range(0, v.Length).OrderByDescending(i => Vector3.Distance(v[i], idle[g.Data.name][i])).Where(i => g.Data.positions[i * 3 + 1] > 1.3f || g.Data.positions[i * 3 + 1] < .6f || Mathf.Abs(g.Data.positions[i * 3]) > .3f).Take(16).Select(i => new { vertex = i, region = g.Data.positions[i * 3 + 1] > 1.3f ? "shoulder/collar" : Mathf.Abs(g.Data.positions[i * 3]) > .3f ? "arm/cuff" : "skirt/hem", restMetres = new[] { g.Data.positions[i * 3], g.Data.positions[i * 3 + 1], g.Data.positions[i * 3 + 2] }, posedMetres = V(v[i]), motionFromIdle = Vector3.Distance(v[i], idle[g.Data.name][i]) }).ToArray();
                        var landmarks = Landmarks.Select(point =>
                        {
                            // Nearest rest vertex to the landmark point; OrderBy is stable, so
                            // ties go to the lowest index.
                            int i = Enumerable.Range(0, v.Length).OrderBy(j => (new Vector3(g.Data.positions[j * 3], g.Data.positions[j * 3 + 1], g.Data.positions[j * 3 + 2]) - point.Item2).sqrMagnitude).First();
                            return new { landmark = point.Item1, vertex = i, restVisualMetres = new[] { g.Data.positions[i * 3], g.Data.positions[i * 3 + 1], g.Data.positions[i * 3 + 2] }, posedVisualMetres = V(v[i]), posedActorMetres = V(NpcVisuals.Edda().transform.InverseTransformPoint(g.Skin.transform.TransformPoint(v[i]))) };
                        }).ToArray();
                        snapshots.Add(new { pose, garment = g.Data.name, clips, bounds = V(baked.bounds.size), maxChangeFromIdle = motionDistance, visualTravelMetres = travelledMetres, originalGeometryMotionProbes = probes, originalGeometryLandmarks = landmarks });
                    }
                    // While held, result shows the pose as running, and the wait ends on Release
                    // or after 45 s of real time, which timeScale does not affect.
                    if (pose == hold)
                    {
                        result = new { running = true, holding = pose, snapshots };
                        float end = Time.realtimeSinceStartup + 45;
                        while (!release && Time.realtimeSinceStartup < end) yield return null;
                    }
                    // Resets the walk travel so the next pose starts from the original visual
                    // position.
                    visual.localPosition = visualPos;
                    passed.Add(pose + " produces finite native-animated layered skin");
                }
                if (NpcVisuals.Edda().GetComponent<ZNetView>().GetZDO().m_uid != nativeId || animator.avatar != avatar || animator.runtimeAnimatorController != controller)
                    throw new InvalidOperationException("Native actor/animation identity changed.");
                passed.Add("native Edda root/profile, avatar and controller retained");
                result = new { running = false, ok = true, fixtureOnly = true, kind = "poses", passed, snapshots, note = "Controlled native animation/Head samples and 0.6 m visual-only travel; not NPC navigation or final clipping approval. Sparse probes are original garment vertices, not intersection classifications. Gameplay root stays fixed." };
                // Also saved as indented JSON in the same config folder the candidate file is read
                // from.
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "FenraTro", "edda-wardrobe-motion-probes.private.json"), JsonConvert.SerializeObject(result, Formatting.Indented));
            }
            finally
            {
                // Restores parameters, clears triggers and replays the saved state at its saved
                // normalised time before putting the bones and animator settings back; enabled is
                // restored last.
                foreach (var kv in floats) animator.SetFloat(kv.Key, kv.Value);
                foreach (var kv in bools) animator.SetBool(kv.Key, kv.Value);
                foreach (var kv in ints) animator.SetInteger(kv.Key, kv.Value);
                foreach (AnimatorControllerParameter p in pars.Where(p => p.type == AnimatorControllerParameterType.Trigger)) animator.ResetTrigger(p.name);
                animator.Play(state.fullPathHash, 0, state.normalizedTime);
                animator.Update(0f);
                for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = pos[i]; bones[i].localRotation = rot[i]; bones[i].localScale = scale[i]; }
                visual.localPosition = visualPos; visual.localRotation = visualRot; animator.applyRootMotion = motion; animator.cullingMode = culling; animator.enabled = enabled;
                UnityEngine.Object.Destroy(baked); busy = false; hold = null;
            }
        }

        /// <summary>
        /// Swaps native items on Edda's VisEquipment to check the hand socket and the ledger prop,
        /// then restores the saved items in finally.
        /// </summary>
        private static IEnumerator Equipment()
        {
            EddaWardrobeMarker outfit = Outfit(); VisEquipment vis = outfit.Visual.GetComponentInChildren<VisEquipment>(true);
            EddaPropMarker ledger = outfit.Visual.GetComponentInChildren<EddaPropMarker>(true);
            // These checks run before the try, so busy must be cleared here by hand.
            if (ledger?.Ledger == null || ledger.HandSlot == null) { busy = false; throw new InvalidOperationException("Edda's existing ledger/socket is not ready."); }
            ZNetView view = (ZNetView)AccessTools.Field(typeof(VisEquipment), "m_nview").GetValue(vis);
            // Refuses any VisEquipment with a network view holding a ZDO, so the item swaps stay
            // local.
            if (view != null && view.GetZDO() != null) { busy = false; throw new InvalidOperationException("Refuse to change network-backed equipment during visual-only testing."); }
            // Saved hashes, variant and qualities are what finally writes back.
            int left = IntField(vis, "m_leftItem"), right = IntField(vis, "m_rightItem"), variant = IntField(vis, "m_leftItemVariant"), leftQuality = IntField(vis, "m_leftItemQuality"), rightQuality = IntField(vis, "m_rightItemQuality"), chest = IntField(vis, "m_chestItem"), legs = IntField(vis, "m_legItem");
            var passed = new List<string>();
            try
            {
                // The private UpdateEquipmentVisuals is called so the swap is applied now, and two
                // frames follow before the socket is checked.
                vis.SetLeftItem("Torch".GetStableHashCode(), 0, 1); AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals").Invoke(vis, null);
                yield return null; yield return null;
                // The torch must add a child to the hand socket and the ledger must be hidden;
                // otherwise the run stops with a failure result.
                if (ledger.HandSlot.childCount == 0 || ledger.Ledger.activeSelf) { result = new { running = false, ok = false, kind = "equipment", stage = "native Torch left-hand occupancy", children = ledger.HandSlot.childCount, ledger = ledger.Ledger.activeSelf }; yield break; }
                passed.Add("actual native Torch occupies left-hand socket and hides the cosmetic ledger");
                // The left hand goes back to its saved item while the right hand takes the axe at
                // quality 1.
                vis.SetLeftItem(left, variant, leftQuality); vis.SetRightItem("AxeFlint".GetStableHashCode(), 1); AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals").Invoke(vis, null);
                yield return null; yield return null;
                GameObject held = (GameObject)AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance").GetValue(vis);
                if (held == null || !ledger.Ledger.activeSelf) { result = new { running = false, ok = false, kind = "equipment", stage = "native AxeFlint and returned ledger", axe = held != null, ledger = ledger.Ledger.activeSelf }; yield break; }
                passed.Add("native AxeFlint renders in the right hand while the free left hand retains its ledger");
                if (hold == "equipment")
                { result = new { running = true, holding = "native AxeFlint and ledger" }; float end = Time.realtimeSinceStartup + 45; while (!release && Time.realtimeSinceStartup < end) yield return null; }
                // Chest and leg hashes must equal those saved at the start.
                if (IntField(vis, "m_chestItem") != chest || IntField(vis, "m_legItem") != legs) throw new InvalidOperationException("Wardrobe altered native equipment state.");
                passed.Add("native chest/leg equipment hashes retained under the reversible visual override");
                result = new { running = false, ok = true, fixtureOnly = true, kind = "equipment", passed, note = "Real native item graphics/socket occupancy on a stripped NPC visual; not earned inventory, combat/tool use or completed grip/clipping approval." };
            }
            finally { vis.SetLeftItem(left, variant, leftQuality); vis.SetRightItem(right, rightQuality); AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals").Invoke(vis, null); busy = false; hold = null; }
        }

        /// <summary>
        /// Steps the layer setting through several values, checks the body mesh swaps, then
        /// disables and re-enables the wardrobe and checks that native state returns exactly and
        /// only one outfit is rebuilt. Finally sets the layers back to 7 and enables the wardrobe.
        /// </summary>
        private static IEnumerator Lifecycle()
        {
            EddaWardrobeMarker outfit = Outfit(); SkinnedMeshRenderer body = outfit.Body; NpcComponent edda = NpcVisuals.Edda();
            ZDOID id = edda.GetComponent<ZNetView>().GetZDO().m_uid; Transform visual = outfit.Visual;
            Animator animator = body.GetComponentInParent<Animator>();
            Avatar avatar = animator.avatar;
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            var passed = new List<string>();
            try
            {
                // Per the messages, 4 is wrap-only, 1 underdress only, 2 overdress only and 7 all
                // layers.
                EddaWardrobe.Layers = 4; outfit.SetLayers(4);
                // The body mesh, materials and index count under wrap-only are the references
                // later compared after disabling.
                Mesh original = body.sharedMesh;
                Material[] materials = body.sharedMaterials;
                int originalIndexCount = body.sharedMesh.triangles.Length;
                if (body.sharedMesh.name == "RB_EddaCoveredBody" || !outfit.Underlayer.Restored)
                    throw new InvalidOperationException("Wrap-only did not restore the original native body/attachment visibility.");
                passed.Add("wrap-only restores native body/materials and leather underlayer");
                outfit.SetLayers(1);
                // Compares references, so any swapped body mesh counts as the mask being applied.
                if (body.sharedMesh == original) throw new InvalidOperationException("Underdress mask was not applied.");
                passed.Add("underdress-only applies a local conservative body mask");
                outfit.SetLayers(2);
                if (body.sharedMesh == original) throw new InvalidOperationException("Overdress mask was not applied.");
                passed.Add("overdress-only retains local coverage");
                outfit.SetLayers(7);
                // Two frames let destroyed wardrobe objects disappear before the search for
                // leftover markers.
                EddaWardrobe.Enabled.Value = false; EddaWardrobe.Clear(); yield return null; yield return null;
                // Restoring needs the same mesh reference, the same materials in order, the same
                // index count and no remaining marker.
                if (body.sharedMesh != original || !body.sharedMaterials.SequenceEqual(materials) || body.sharedMesh.triangles.Length != originalIndexCount || visual.GetComponentInChildren<EddaWardrobeMarker>(true) != null)
                    throw new InvalidOperationException("Native body/material references were not restored on disable.");
                passed.Add("disable removes every wardrobe renderer and restores exact native body/material references");
                // Re-enables with all layers and builds the outfit at once through Tick, then one
                // frame before counting markers.
                EddaWardrobe.Layers = 7; EddaWardrobe.Enabled.Value = true; EddaWardrobe.Tick(); yield return null;
                if (visual.GetComponentsInChildren<EddaWardrobeMarker>(true).Length != 1 || NpcVisuals.Edda().GetComponent<ZNetView>().GetZDO().m_uid != id || animator.avatar != avatar || animator.runtimeAnimatorController != controller)
                    throw new InvalidOperationException("Wardrobe recreation changed native identity/animation or duplicated the outfit.");
                passed.Add("reenable recreates one outfit and keeps the actual actor/avatar/controller");
                result = new { running = false, ok = true, fixtureOnly = true, kind = "lifecycle", passed };
            }
            finally { EddaWardrobe.Layers = 7; EddaWardrobe.Enabled.Value = true; busy = false; }
        }

        internal static object Visit()
        {
            Lab(); NpcComponent edda = NpcVisuals.Edda();
            // Places the player 2 m in front of Edda and 0.1 m up, facing back toward her.
            return Player.m_localPlayer.TeleportTo(edda.transform.position + edda.transform.forward * 2 + Vector3.up * .1f, Quaternion.LookRotation(-edda.transform.forward), true);
        }
        /// <summary>
        /// Places a free-fly camera 3.7 m from Edda and 1.05 m up at an angle measured from her
        /// hips' yaw, aimed 0.95 m above her root; with a hip yaw of 0 and an angle of 0 the camera
        /// sits on world +z looking back toward -z.
        /// </summary>
        internal static object Review(float angle)
        {
            Lab(); NpcComponent e = NpcVisuals.Edda();
            Transform hips = NpcVisuals.Visual(e).GetComponentInChildren<Animator>(true).GetBoneTransform(HumanBodyBones.Hips);
            Quaternion facing = Quaternion.Euler(0, hips.eulerAngles.y + angle, 0);
            Vector3 position = e.transform.position + facing * new Vector3(0, 1.05f, 3.7f);
            Quaternion rotation = Quaternion.LookRotation(e.transform.position + Vector3.up * .95f - position);
            GameCamera cam = GameCamera.instance;
            if (!GameCamera.InFreeFly()) cam.ToggleFreeFly();
            cam.SetFreeFlySmoothness(0);
            cam.GetComponent<Camera>().fieldOfView = 43;
            cam.transform.SetPositionAndRotation(position, rotation);
            // The private free-fly yaw and pitch are set to match the placed rotation as well as
            // the transform.
            AccessTools.Field(typeof(GameCamera), "m_freeFlyYaw").SetValue(cam, rotation.eulerAngles.y);
            AccessTools.Field(typeof(GameCamera), "m_freeFlyPitch").SetValue(cam, rotation.eulerAngles.x);
            return new { angle, at = V(position) };
        }
        /// <summary>
        /// Rest-space points in metres, negative x on the left, matched in Poses to each garment's
        /// nearest rest vertex.
        /// </summary>
        private static readonly (string, Vector3)[] Landmarks = {
            ("left shoulder", new Vector3(-.20f, 1.52f, -.06f)), ("right shoulder", new Vector3(.20f, 1.52f, -.06f)),
            ("front collar", new Vector3(0, 1.55f, .08f)), ("back collar", new Vector3(0, 1.57f, -.08f)),
            ("left cuff", new Vector3(-.52f, 1.07f, -.058f)), ("right cuff", new Vector3(.52f, 1.07f, -.058f)),
            ("front hem", new Vector3(0, .18f, .20f)), ("back hem", new Vector3(0, .18f, -.14f)),
            ("left hem", new Vector3(-.28f, .18f, .025f)), ("right hem", new Vector3(.28f, .18f, .025f)),
            ("left knee front", new Vector3(-.12f, .52f, .17f)), ("right knee front", new Vector3(.12f, .52f, .17f))
        };
        /// <summary>
        /// Steps the inner routine by hand because C# forbids yield return inside a try block that
        /// has a catch; only MoveNext and Current are inside the try.
        /// </summary>
        private static IEnumerator Guard(IEnumerator routine)
        {
            while (true)
            {
                bool next;
                object current = null;
                try { next = routine.MoveNext(); if (next) current = routine.Current; }
                catch (Exception e) { (routine as IDisposable)?.Dispose(); busy = false; hold = null; result = new { running = false, ok = false, error = e.GetBaseException().Message }; yield break; }
                if (!next) yield break;
                yield return current;
            }
        }

    }
}
