/*
 * Runs local test fixtures for a skinned garment overlay on one NPC. Every entry point first calls
 * Yrsa, which refuses to run unless this peer is hosting, the world name matches the construction
 * copy and the story service is ready, and which requires exactly one NPC with the matching
 * profile. Snapshot, Export and Materials return anonymous report objects, and Export also writes
 * JSON under the BepInEx config folder. Toggle changes the garment config, and Visit and Review
 * move the player or the free-fly camera to the NPC. Poses starts the Sample coroutine, which
 * shares the posing flag and poseStatus with the other methods; PoseStatus is polled for its
 * outcome.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using TravsServerNPCs.Npc;

namespace FenraTro
{
    /// Private, local-only verifier for the mantle bound to the native NPC.
    internal static class GarmentFixtures
    {
        /// <summary>
        /// Holds the latest pose-test result. It is null until Poses first runs, then replaced at
        /// each failure stage or with the final outcome.
        /// </summary>
        private static object poseStatus;
        /// <summary>
        /// Poses sets this and only Sample's finally block clears it. While it is set, Toggle and a
        /// second Poses throw.
        /// </summary>
        private static bool posing;

        private static NpcComponent Yrsa()
        {
            // Every fixture goes through this guard, so none of them acts outside a hosted session
            // in that exact world.
            if (!ChapterRuntime.Host || ZNet.instance.GetWorldName() != "RPGTestB04Construction" || !StoryService.Ready)
                throw new InvalidOperationException("Garment fixtures require the isolated construction copy.");
            // Single throws if no NPC, or more than one, carries the profile. Every NpcComponent
            // in the scene is read through its ZNetView's ZDO.
            return UnityEngine.Object.FindObjectsByType<NpcComponent>(UnityEngine.FindObjectsSortMode.None).Single(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", "") == "rb_yrsa");
        }

        /// <summary>
        /// Inactive children are searched too, so a disabled marker still counts. A missing marker
        /// means binding has not happened yet and is raised as an exception.
        /// </summary>
        private static YrsaMantleMarker Mantle() =>
            NpcVisuals.Visual(Yrsa()).GetComponentInChildren<YrsaMantleMarker>(true) ??
            throw new InvalidOperationException("Wait for the mantle to bind.");

        /// <summary>
        /// Flattens row by row: index i reads row i/4, column i%4, so element 1 is m[0,1]. This
        /// matches the "row-major" layout that Export declares.
        /// </summary>
        private static float[] Matrix(UnityEngine.Matrix4x4 m) => Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4]).ToArray();
        private static float[] V(UnityEngine.Vector3 v) => new[] { v.x, v.y, v.z };

        internal static object Snapshot()
        {
            var npc = Yrsa(); var visual = NpcVisuals.Visual(npc);
            // Single throws unless exactly one renderer named body exists under the visual,
            // inactive ones included.
            var body = visual.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true).Single(r => r.name == "body");
            var animator = body.GetComponentInParent<UnityEngine.Animator>();
            // nativeBodyToVisual gives the body renderer's current local space in the visual's
            // local space. Clip info covers animator layer 0 only.
            return new
            {
                cosmetic = SkinnedGarments.Status(),
                profile = npc.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", ""),
                npc = npc.GetComponent<ZNetView>().GetZDO().m_uid.ToString(),
                rootColliders = npc.GetComponents<UnityEngine.Collider>().Length,
                animator = animator.runtimeAnimatorController.name,
                human = animator.isHuman,
                avatar = animator.avatar.name,
                bodyMesh = body.sharedMesh.name,
                bodyBounds = V(body.bounds.size),
                nativeBodyToVisual = Matrix(visual.transform.worldToLocalMatrix * body.transform.localToWorldMatrix),
                parameters = animator.parameters.Select(p => new { name = p.name, type = p.type.ToString() }).ToArray(),
                clips = animator.GetCurrentAnimatorClipInfo(0).Select(c => new { name = c.clip.name, weight = c.weight }).ToArray()
            };
        }

        /// Export is private and local. It contains native rig transforms,
        /// bind poses, names and body-mesh facts only; no meshes, clips or sprites.
        internal static object Export()
        {
            // Mantle throws before anything is gathered if no marker has bound.
            var m = Mantle(); var visual = m.Visual; var body = m.Body; var animator = body.GetComponentInParent<UnityEngine.Animator>();
            // rendererToVisual is the matrix the marker stored, and currentRendererToVisual is
            // recomputed now, so any drift between the two shows. Transforms named with the RB_
            // prefix are skipped. For each body bone, the bindpose inverse maps bone space to mesh
            // space at rest, and BodyToVisual then maps that into visual space. This is the same
            // rest matrix Sample rebuilds. garmentBones pairs each overlay bone with its body
            // index from NativeBodyIndices.
            var reference = new {
                engine = UnityEngine.Application.unityVersion, profile = "rb_yrsa", matrixLayout = "row-major",
                units = "metres",
                formula = "overlayBindpose = nativeBodyBindpose * body.worldToLocal * overlay.localToWorld; native rest, never current animated bone inverses",
                bodyMesh = body.sharedMesh.name, rootBone = NpcVisuals.Path(body.rootBone, visual),
                rendererPath = NpcVisuals.Path(body.transform, visual), rendererToVisual = Matrix(m.BodyToVisual),
                currentRendererToVisual = Matrix(visual.worldToLocalMatrix * body.transform.localToWorldMatrix),
                animator = animator.runtimeAnimatorController.name, avatar = animator.avatar.name,
                transforms = visual.GetComponentsInChildren<UnityEngine.Transform>(true)
                    .Where(t => !t.name.StartsWith("RB_")).Select(t => new {
                        path = NpcVisuals.Path(t, visual), position = V(t.localPosition),
                        rotation = new[] { t.localRotation.x, t.localRotation.y, t.localRotation.z, t.localRotation.w },
                        scale = V(t.localScale) }).ToArray(),
                bones = body.bones.Select((b, i) => new {
                    name = b.name, path = NpcVisuals.Path(b, visual),
                    parent = NpcVisuals.Path(b.parent, visual), bindpose = Matrix(body.sharedMesh.bindposes[i]),
                    nativeRestToVisual = Matrix(m.BodyToVisual * body.sharedMesh.bindposes[i].inverse) }).ToArray(),
                garmentBones = m.Skin.bones.Select((b, i) => new {
                    name = b.name, bodyIndex = m.NativeBodyIndices[i],
                    overlayBindpose = Matrix(m.Mesh.bindposes[i]) }).ToArray(),
                nativeMaterials = body.sharedMaterials.Select(material => new { name = material.name, shader = material.shader.name,
                    properties = Enumerable.Range(0, material.shader.GetPropertyCount()).Select(i => new {
                        name = material.shader.GetPropertyName(i), type = material.shader.GetPropertyType(i).ToString() }).ToArray() }).ToArray(),
                garmentMaterial = new { shader = m.Material.shader.name, albedo = m.Material.GetTexture("_MainTex").name,
                    tint = m.Material.GetColor("_Color").ToString() }
            };
            // WriteAllText does not create directories, so the FenraTro folder under the config
            // path must already exist. Each call overwrites the previous file.
            var path = System.IO.Path.Combine(Paths.ConfigPath, "FenraTro", "n03-native-skin-reference.private.json");
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(reference, Formatting.Indented));
            // Only counts and the file path come back to the caller. The full data stays in the
            // file.
            return new { file = path, bones = body.bones.Length, garmentBones = m.Skin.bones.Length, note = "Private transforms/binding/material metadata only. No native mesh, texture, rig asset or clip exported." };
        }

        internal static object Toggle(bool on)
        {
            // Called only for its guard; the NPC itself is not used.
            Yrsa();
            // Sample reads the mantle and bones across many frames, so the config cannot change
            // mid-sample.
            if (posing) throw new InvalidOperationException("Wait for animation sampling.");
            SkinnedGarments.YrsaEnabled.Value = on;
            // Retry runs only when enabling. Disabling just stores the config value.
            if (on) SkinnedGarments.Retry();
            return SkinnedGarments.Status();
        }

        internal static object Poses()
        {
            // Fails fast if the mantle is unbound, before the flag is set.
            Mantle();
            if (posing) throw new InvalidOperationException("Pose test already running.");
            posing = true;
            poseStatus = new { running = true };
            // StartCoroutine runs Sample synchronously up to its first yield. If Sample ends
            // before then, poseStatus has already been replaced with its result. The value
            // returned on the next line can therefore be a final failure rather than the running
            // marker.
            Plugin.Instance.StartCoroutine(Sample());
            return poseStatus;
        }

        /// <summary>
        /// Poll this after Poses to read progress or the final report.
        /// </summary>
        internal static object PoseStatus() => poseStatus;

        internal static object Visit()
        {
            var npc = Yrsa();
            // Places the player 2 m in front of the NPC and 0.1 m up. The rotation faces back
            // along the NPC's forward axis, toward it.
            var target = npc.transform.position + npc.transform.forward * 2f + UnityEngine.Vector3.up * .1f;
            return new { fixtureOnly = true, teleportStarted = Player.m_localPlayer.TeleportTo(target, UnityEngine.Quaternion.LookRotation(-npc.transform.forward), true) };
        }

        private static object MaterialSample(UnityEngine.Material material) => new
        {
            name = material.name,
            shader = material.shader.name,
            color = material.HasProperty("_Color") ? material.GetColor("_Color").ToString() : null,
            properties = Enumerable.Range(0, material.shader.GetPropertyCount())
                .Select(i => material.shader.GetPropertyName(i)).ToArray()
        };

        internal static object Materials()
        {
            Yrsa();
            var ids = new[] { "CapeLinen", "CapeDeerHide", "CapeTrollHide" };
            return ids.Select(id =>
            {
                var prefab = ObjectDB.instance.GetItemPrefab(id);
                return new
                {
                    id,
                    renderers = prefab == null ? null : prefab.GetComponentsInChildren<UnityEngine.Renderer>(true)
                        .Select(r => new
                        {
                            name = r.name,
                            materials = r.sharedMaterials.Select(MaterialSample).ToArray()
                        }).ToArray()
                };
            }).ToArray();
        }
        /// <summary>
        /// Saves every animator setting, parameter and bone transform it will touch. It then forces
        /// the native rest pose and checks the garment bake against the stored vertices, and drives
        /// idle and walk by hand, checking each bake. The finally block restores everything,
        /// including after any yield break.
        /// </summary>
        private static IEnumerator Sample()
        {
            var m = Mantle(); var animator = m.Body.GetComponentInParent<UnityEngine.Animator>();
            var enabled = animator.enabled;
            // Distinct so each transform is saved and restored once even if the bone array lists
            // it more than once.
            var bones = m.Body.bones.Distinct().ToArray();
            var positions = bones.Select(b => b.localPosition).ToArray();
            var rotations = bones.Select(b => b.localRotation).ToArray();
            var scales = bones.Select(b => b.localScale).ToArray();
            // Triggers are left out because they have no readable value to restore.
            var parameters = animator.parameters.Where(p => p.type != UnityEngine.AnimatorControllerParameterType.Trigger).ToArray();
            var floats = parameters.Where(p => p.type == UnityEngine.AnimatorControllerParameterType.Float).ToDictionary(p => p.name, p => animator.GetFloat(p.name));
            var bools = parameters.Where(p => p.type == UnityEngine.AnimatorControllerParameterType.Bool).ToDictionary(p => p.name, p => animator.GetBool(p.name));
            var ints = parameters.Where(p => p.type == UnityEngine.AnimatorControllerParameterType.Int).ToDictionary(p => p.name, p => animator.GetInteger(p.name));
            var rootMotion = animator.applyRootMotion; var culling = animator.cullingMode;
            var animPosition = animator.transform.localPosition; var animRotation = animator.transform.localRotation;
            // Layer-0 state, replayed at the same normalized time in finally.
            var state = animator.GetCurrentAnimatorStateInfo(0);
            var snapshots = new List<object>(); var passed = new List<string>();
            var baked = new UnityEngine.Mesh();
            UnityEngine.Vector3[] idle = null;
            // References kept to confirm at the end that no identity or animation asset was
            // swapped.
            var bodyMesh = m.Body.sharedMesh; var avatar = animator.avatar; var controller = animator.runtimeAnimatorController;
            var npc = Yrsa(); var nativeId = npc.GetComponent<ZNetView>().GetZDO().m_uid;
            try {
                // The animator is disabled so it cannot overwrite the bones placed by hand. Root
                // motion off keeps the manual updates from moving the actor, and AlwaysAnimate
                // stops culling from skipping them.
                animator.enabled = false; animator.applyRootMotion = false; animator.cullingMode = UnityEngine.AnimatorCullingMode.AlwaysAnimate;
                // Put native-rig transforms at rest by parent order.
                foreach (var i in Enumerable.Range(0, m.Body.bones.Length)
                    .OrderBy(k => NpcVisuals.Path(m.Body.bones[k], m.Visual).Count(c => c == '/')))
                {
                    // Bone rest world matrix is visual-to-world × body-to-visual × inverse
                    // bindpose. Bones are visited by path depth (slash count), so a parent is
                    // placed before its children and does not move an already placed child. Only
                    // position and rotation are set, not scale.
                    var world = m.Visual.localToWorldMatrix * m.BodyToVisual * m.Body.sharedMesh.bindposes[i].inverse;
                    m.Body.bones[i].position = world.GetColumn(3);
                    m.Body.bones[i].rotation = world.rotation;
                }
                m.Skin.BakeMesh(baked, false); baked.RecalculateBounds();
                var v = baked.vertices;
                var original = SkinnedGarments.Vertices;
                // Compared index by index against SkinnedGarments.Vertices, so the bake must have
                // at least as many vertices as it. Max throws on an empty bake.
                float rest = v.Select((p, k) => UnityEngine.Vector3.Distance(p, original[k])).Max();
                // Limit is 0.002 m: a vertex 1.5 mm off passes, one 3 mm off fails.
                if (rest > .002f)
                {
                    poseStatus = new { running = false, ok = false, stage = "native rest reconstruction", maxRootVertexError = rest }; yield break;
                }
                passed.Add("native rest bake agrees with original actor-root garment within 2 mm");
                snapshots.Add(new { pose = "native mesh rest", maxRootVertexError = rest, bounds = V(baked.bounds.size) });
                // Real-time wait, so it is unaffected by the game time scale.
                yield return new UnityEngine.WaitForSecondsRealtime(.25f);
                // Restores the saved local pose so animation starts from the actor's own pose
                // rather than the forced rest.
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i].localPosition = positions[i]; bones[i].localRotation = rotations[i]; bones[i].localScale = scales[i];
                }
                foreach (var pose in new[] { "idle", "walk" })
                {
                    // Twelve manual updates of 0.1 s give 1.2 s of animation, one per rendered
                    // frame. Walk sets forward_speed to 1; every other present speed parameter is
                    // 0.
                    for (int frame = 0; frame < 12; frame++)
                    {
                        foreach (var n in new[] { "forward_speed", "sideway_speed", "turn_speed" })
                            if (floats.ContainsKey(n)) animator.SetFloat(n, pose == "walk" && n == "forward_speed" ? 1f : 0f);
                        animator.Update(.1f); yield return null;
                    }
                    m.Skin.BakeMesh(baked, false); baked.RecalculateBounds();
                    var vertices = baked.vertices;
                // Rejects the bake if any vertex has a NaN or infinite x, or lies more than 4 m
                // from the mesh origin.
                if (vertices.Any(p => float.IsNaN(p.x) || float.IsInfinity(p.x) || p.magnitude > 4f))
                {
                        poseStatus = new { running = false, ok = false, stage = pose, note = "Invalid skin output" }; yield break;
                    }
                var clips = animator.GetCurrentAnimatorClipInfo(0).Select(c => new { name = c.clip.name, weight = c.weight }).ToArray();
                // Walk must reach a layer-0 clip weighted above 0.5 whose name contains "walk" in
                // any case.
                if (pose == "walk" && !clips.Any(c => c.weight > .5f && c.name.IndexOf("walk", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                        poseStatus = new { running = false, ok = false, stage = pose, clips, note = "No native walking clip reached" }; yield break;
                    }
                // Idle runs first, so its deviation is 0 and its vertices become the baseline.
                // Walk then reports the largest per-vertex move from idle and fails under 1 mm.
                var deviation = idle == null ? 0f : vertices.Select((p, k) => UnityEngine.Vector3.Distance(p, idle[k])).Max();
                    if (idle == null) idle = vertices;
                    if (pose == "walk" && deviation < .001f)
                    {
                        poseStatus = new { running = false, ok = false, stage = pose, clips, maxChangeFromIdle = deviation, note = "Walking clip did not deform the garment; check native animator culling" }; yield break;
                    }
                    snapshots.Add(new { pose, clips, bounds = V(baked.bounds.size), maxChangeFromIdle = deviation });
                    passed.Add("native " + pose + " clip produces finite bounded garment vertices");
                }
                // Checks that the avatar, controller, body mesh and NPC ZDO id are the same as at
                // the start.
                if (animator.avatar != avatar || animator.runtimeAnimatorController != controller || m.Body.sharedMesh != bodyMesh ||
                    npc.GetComponent<ZNetView>().GetZDO().m_uid != nativeId)
                {
                        poseStatus = new { running = false, ok = false, stage = "identity", note = "Native identity/animation/body changed." }; yield break;
                    }
                passed.Add("native NPC identity, body mesh, avatar and controller retained");
                poseStatus = new { running = false, ok = true, fixtureOnly = true, passed, snapshots,
                    note = "Stationary NPC sampled with native animator parameters; this is animation deformation, not walking navigation. No body mask applied." };
            }
            finally
            {
                // Parameters go back first, then the saved state is replayed and Update(0) applies
                // it. The saved bone transforms are written after that so their values win over
                // the evaluated pose.
                foreach (var item in floats) animator.SetFloat(item.Key, item.Value);
                foreach (var item in bools) animator.SetBool(item.Key, item.Value);
                foreach (var item in ints) animator.SetInteger(item.Key, item.Value);
                animator.Play(state.fullPathHash, 0, state.normalizedTime); animator.Update(0);
                for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = positions[i]; bones[i].localRotation = rotations[i]; bones[i].localScale = scales[i]; }
                animator.transform.localPosition = animPosition; animator.transform.localRotation = animRotation;
                // The animator is re-enabled last, after all state is back.
                animator.applyRootMotion = rootMotion; animator.cullingMode = culling; animator.enabled = enabled;
                // Frees the temporary bake mesh. The flag is cleared last so no new sample can
                // start before the restore is done.
                UnityEngine.Object.Destroy(baked);
                posing = false;
            }
        }

        internal static object Review(bool back = false)
        {
            var npc = Yrsa(); var cam = GameCamera.instance;
            // Needs a humanoid avatar with a mapped hips bone.
            var hips = NpcVisuals.Visual(npc).GetComponentInChildren<UnityEngine.Animator>(true).GetBoneTransform(UnityEngine.HumanBodyBones.Hips);
            // Keeps only the hips' yaw, so the camera frame follows the body's heading but not its
            // tilt.
            var aligned = UnityEngine.Quaternion.Euler(0, hips.eulerAngles.y, 0);
            // Front view is 0.5 m right, 1.5 m up and 2.6 m ahead in that frame. Back view is 0.4
            // m right and 2.6 m behind.
            var pos = npc.transform.position + aligned * new UnityEngine.Vector3(back ? .4f : .5f, 1.5f, back ? -2.6f : 2.6f);
            // Aims at a point 1.3 m above the NPC's origin.
            var rot = UnityEngine.Quaternion.LookRotation(npc.transform.position + UnityEngine.Vector3.up * 1.3f - pos);
            if (!GameCamera.InFreeFly()) cam.ToggleFreeFly();
            cam.SetFreeFlySmoothness(0); cam.transform.SetPositionAndRotation(pos, rot);
            cam.GetComponent<UnityEngine.Camera>().fieldOfView = 40;
            // Writes the free-fly yaw and pitch fields to match the new rotation, so free-fly
            // control continues from this view.
            AccessTools.Field(typeof(GameCamera), "m_freeFlyYaw").SetValue(cam, rot.eulerAngles.y);
            AccessTools.Field(typeof(GameCamera), "m_freeFlyPitch").SetValue(cam, rot.eulerAngles.x);
            return new { back, position = V(pos) };
        }
    }
}
