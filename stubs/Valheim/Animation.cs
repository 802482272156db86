// Stand-in for the game's player animation controller: its parameters, states and the clips' bone motions.
using System.Collections.Generic;
using UnityEngine;
using B = UnityEngine.HumanBodyBones;

public static class PlayerAnimations
{
    private static RuntimeAnimatorController s_controller;

    private static AnimationClip Clip(string name, float length, params (B, Vector3, Vector3, float)[] curves) => new() { name = name, length = length, curves = curves };
    private static Vector3 E(float x, float y, float z) => new(x, y, z);

    // One controller shared by every player-bodied character, like the game's asset.
    public static RuntimeAnimatorController Controller
    {
        get
        {
            if (s_controller != null) return s_controller;
            var z = Vector3.zero;
            AnimationClip idle = Clip("IdleTweaked", 2f, (B.Spine, E(2, 0, 0), z, 1), (B.Head, E(0, 3, 0), z, 1));
            AnimationClip walk = Clip("Walk New", 1f, (B.LeftUpperLeg, E(-25, 0, 0), z, 1), (B.RightUpperLeg, E(25, 0, 0), z, 1), (B.LeftLowerLeg, E(15, 0, 0), z, 1),
                (B.RightLowerLeg, E(-15, 0, 0), z, 1), (B.LeftUpperArm, E(0, 15, 0), z, 1), (B.RightUpperArm, E(0, 15, 0), z, 1), (B.Hips, E(0, 5, 0), z, 1));
            AnimationClip crouch = Clip("Crouch", 1f, (B.Hips, z, E(0, -0.3f, 0), 0), (B.LeftUpperLeg, E(-60, 0, 0), z, 0), (B.RightUpperLeg, E(-60, 0, 0), z, 0),
                (B.LeftLowerLeg, E(90, 0, 0), z, 0), (B.RightLowerLeg, E(90, 0, 0), z, 0), (B.Spine, E(20, 0, 0), z, 0));
            AnimationClip sit = Clip("Sit_Chair", 2f, (B.Hips, z, E(0, -0.45f, 0), 0), (B.LeftUpperLeg, E(-90, 0, 0), z, 0), (B.RightUpperLeg, E(-90, 0, 0), z, 0),
                (B.LeftLowerLeg, E(90, 0, 0), z, 0), (B.RightLowerLeg, E(90, 0, 0), z, 0));
            AnimationClip wave = Clip("Wave", 2.5f, (B.RightUpperArm, E(0, 0, 70), z, 0), (B.RightLowerArm, E(0, 0, 20), z, 3));
            AnimationClip axe = Clip("Axe_Swing", 0.9f, (B.RightUpperArm, E(0, 0, 80), z, 0.5f), (B.RightLowerArm, E(0, -40, 0), z, 0.5f), (B.Spine, E(0, -20, 0), z, 0.5f));
            // Only these parameters and six clips are defined, far fewer than the game's player
            // controller has. Any other parameter, trigger or state name has no entry in this
            // controller.
            var parameters = new List<AnimatorControllerParameter>();
            void Add(AnimatorControllerParameterType type, params string[] names) { foreach (string n in names) parameters.Add(new AnimatorControllerParameter { name = n, type = type }); }
            Add(AnimatorControllerParameterType.Float, "forward_speed", "sideway_speed", "turn_speed", "statef");
            Add(AnimatorControllerParameterType.Bool, "onGround", "crouching", "attach_chair", "attach_bed", "lying_down", "inWater", "intro", "dead");
            Add(AnimatorControllerParameterType.Int, "statei");
            Add(AnimatorControllerParameterType.Trigger, "emote_wave", "swing_axe");
            return s_controller = new RuntimeAnimatorController
            {
                name = "player", animationClips = new[] { idle, walk, crouch, sit, wave, axe }, parameters = parameters.ToArray(),
                states = new List<AnimatorState>
                {
                    new() { name = "Wave", clip = wave, trigger = "emote_wave" },
                    new() { name = "Axe_Swing", clip = axe, trigger = "swing_axe" },
                    new() { name = "Sit_Chair", clip = sit, when = a => a.GetBool("attach_chair") },
                    new() { name = "Crouch", clip = crouch, when = a => a.GetBool("crouching") },
                    new() { name = "Walk", clip = walk, when = a => a.GetFloat("forward_speed") > 0.1f },
                    new() { name = "Idle", clip = idle },
                },
            };
        }
    }
}
