/*
 * Fixes small foot-to-ground gaps for two boots during idle, walk, jog and run clips, using
 * two-bone inverse kinematics on the thigh and shin. Bind builds one Leg per side. LateUpdate
 * places the feet after animation. Update and OnDisable restore the rotations from the previous
 * frame, but only where nothing else has overwritten them since.
 */
namespace FenraTro.Wardrobes
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// Order 500 makes this LateUpdate run after scripts with the default order.
    /// </summary>
    [DefaultExecutionOrder(500)]
    internal sealed class TorvaldFootPlacement : MonoBehaviour
    {
        private static readonly int Ground = LayerMask.GetMask("terrain", "piece", "static_solid", "Default"); private Animator animator; private Leg[] legs = System.Array.Empty<Leg>(); private readonly List<AnimatorClipInfo> clips = new();
        /// <summary>
        /// The foot bone must sit in a Foot, Leg, UpLeg chain. For side "Left", that is LeftFoot,
        /// whose parent is LeftLeg, whose parent is LeftUpLeg.
        /// </summary>
        internal static bool Supports(SkinnedMeshRenderer boot, string side) => boot && boot.sharedMesh && boot.bones.FirstOrDefault(b => b && b.name == side + "Foot") is Transform foot && foot.parent && foot.parent.name == side + "Leg" && foot.parent.parent && foot.parent.parent.name == side + "UpLeg";
        internal void Bind(SkinnedMeshRenderer body, SkinnedMeshRenderer leftBoot, SkinnedMeshRenderer rightBoot) { animator = body.GetComponentInParent<Animator>(); legs = new[] { new Leg(leftBoot, "Left"), new Leg(rightBoot, "Right") }; }
        private void Update() => ReleasePose(); private void OnDisable() => ReleasePose();
        /// <summary>
        /// Only the first clip on layer 0 with weight 0.5 or more decides. If that clip is not one
        /// of the four locomotion clips, no feet are placed this frame.
        /// </summary>
        private void LateUpdate(){ if (!animator || !animator.isActiveAndEnabled) return; animator.GetCurrentAnimatorClipInfo(0, clips); foreach (AnimatorClipInfo clip in clips) { if (clip.weight < .5f) continue; string name = clip.clip.name; if (name != "IdleTweaked" && name != "Walk New" && name != "Jog New Fast" && name != "Run New") break; PlaceFeet(); return; } }
        internal void ReleasePose() { foreach (Leg leg in legs) leg.Release(); }
        internal void PlaceFeet(){ foreach (Leg leg in legs) leg.Place(); }

        private sealed class Leg { private readonly Transform thigh, shin, foot; private readonly Transform[] bones; private readonly Matrix4x4[] bind, skin; private readonly Vector3[] points; private readonly BoneWeight[] weights; private readonly int[] sole; private Quaternion oldThigh, oldShin, oldFoot, setThigh, setShin, setFoot; private bool changed;
        /// <summary>
        /// Sole vertices are those within 0.013 of the lowest bind-space height. Vertices that
        /// share both position and bone weights, such as duplicates along seams, are kept only
        /// once.
        /// </summary>
        internal Leg(SkinnedMeshRenderer boot, string side) { foot = boot.bones.Single(b => b.name == side + "Foot"); shin = foot.parent; thigh = shin.parent; bones = boot.bones; bind = boot.sharedMesh.bindposes; skin = new Matrix4x4[bones.Length]; points = boot.sharedMesh.vertices; weights = boot.sharedMesh.boneWeights; float low = points.Min(v => v.y); sole = Enumerable.Range(0, points.Length).Where(i => points[i].y <= low + .013f).GroupBy(i => (points[i], weights[i])).Select(g => g.First()).ToArray(); }
        /// <summary>
        /// A bone is restored only while its rotation is still within 0.01 degrees of what Place
        /// set. A pose the animator has since written is left alone.
        /// </summary>
        internal void Release() { if (!changed) return; changed = false; if (!thigh || !shin || !foot) return; if (Quaternion.Angle(thigh.localRotation, setThigh) < .01f) thigh.localRotation = oldThigh; if (Quaternion.Angle(shin.localRotation, setShin) < .01f) shin.localRotation = oldShin; if (Quaternion.Angle(foot.localRotation, setFoot) < .01f) foot.localRotation = oldFoot; }
        /// <summary>
        /// Skins each sole vertex on the CPU with the blend of its four bone influences (bone world
        /// matrix times bindpose). It returns the lowest resulting world point.
        /// </summary>
        private Vector3 Lowest(){ for (int i = 0; i < bones.Length; i++) skin[i] = bones[i].localToWorldMatrix * bind[i]; Vector3 best = new(0, float.PositiveInfinity, 0); foreach (int i in sole) { Vector3 p = points[i]; BoneWeight w = weights[i]; Vector3 v = skin[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1 + skin[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3; if (v.y < best.y) best = v; } return best; }
        /// <summary>
        /// The ray tests from 0.1 above to 0.04 below the sole and needs almost flat ground. The
        /// blend is full up to a 0.01 gap and fades to zero at 0.026. For example, a gap of 0.02
        /// gives a blend of 0.316 and a correction of -0.006, while a depth of -0.03 gives a
        /// correction of +0.031. The knee stays in its current bend plane, and the foot keeps its
        /// world rotation, so moving the ankle moves the sole by the same amount.
        /// </summary>
        internal void Place(){ Vector3 origin = Lowest(); if (!Physics.Raycast(origin + Vector3.up * .1f, Vector3.down, out RaycastHit hit, .14f, Ground, QueryTriggerInteraction.Ignore) || hit.normal.y < .98f) return; float offset = origin.y - hit.point.y; if (offset < -.055f || offset >= .026f) return; float blend = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.01f, .026f, offset)); float correction = (.001f - offset) * blend; if (Mathf.Abs(correction) < .0003f) return; Vector3 hip = thigh.position, knee = shin.position, ankle = foot.position, target = ankle + Vector3.up * correction; Vector3 axis = (target - hip).normalized; float reach = Vector3.Distance(hip, knee), shank = Vector3.Distance(knee, ankle), distance = Mathf.Clamp(Vector3.Distance(hip, target), Mathf.Abs(reach - shank) + .0001f, reach + shank - .0001f); Vector3 side = Vector3.ProjectOnPlane(knee - hip, axis); if (side.sqrMagnitude < 1E-9f) return; float along = (reach * reach + distance * distance - shank * shank) / (2 * distance); Vector3 bent = hip + axis * along + side.normalized * Mathf.Sqrt(Mathf.Max(0, reach * reach - along * along)); Vector3 goal = hip + axis * distance; oldThigh = thigh.localRotation; oldShin = shin.localRotation; oldFoot = foot.localRotation; Quaternion heel = foot.rotation; thigh.rotation = Quaternion.FromToRotation(knee - hip, bent - hip) * thigh.rotation; shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, goal - shin.position) * shin.rotation; foot.rotation = heel; setThigh = thigh.localRotation; setShin = shin.localRotation; setFoot = foot.localRotation; changed = true; }
        }
    }
}
