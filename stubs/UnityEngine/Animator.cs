// Stand-in for Unity's animation types (UnityEngine): Animator parameters, state, clips and the humanoid bone map.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder,
        LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
    }
    public sealed class AnimationClip : Object
    {
        public float length = 1f;
        public AnimationClip() { m_name = ""; }
    }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = System.Array.Empty<AnimationClip>(); }
    public sealed class Avatar : Object { public bool isHuman { get; set; } }
    public struct AnimatorClipInfo
    {
        internal AnimationClip m_clip; internal float m_weight;
        public AnimatorClipInfo(AnimationClip clip, float weight) { m_clip = clip; m_weight = weight; }
        public AnimationClip clip => m_clip;
        public float weight => m_weight;
    }
    public struct AnimatorStateInfo
    {
        internal int m_fullPath; internal float m_time;
        public int fullPathHash => m_fullPath;
        public float normalizedTime => m_time;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, AnimatorControllerParameter> m_params = new();
        private readonly Dictionary<string, object> m_values = new();
        private readonly Dictionary<HumanBodyBones, Transform> m_bones = new();
        private int m_state; private float m_time;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public float speed = 1f;
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public bool isHuman => avatar is not null ? avatar.isHuman : m_bones.Count > 0;
        // Clips the current state plays on layer 0 (set by the game stand-in).
        public List<AnimatorClipInfo> currentClips = new();

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return (int)h; }
        }
        public AnimatorControllerParameter[] parameters => m_params.Values.ToArray();
        private void Set(string name, AnimatorControllerParameterType type, object value)
        {
            if (!m_params.ContainsKey(name)) m_params[name] = new AnimatorControllerParameter { name = name, type = type };
            m_values[name] = value;
        }
        private T Get<T>(string name) => m_values.TryGetValue(name, out object v) && v is T t ? t : default;
        private string Name(int hash) => m_params.Keys.FirstOrDefault(k => StringToHash(k) == hash) ?? hash.ToString();
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => SetFloat(Name(id), value);
        public float GetFloat(string name) => Get<float>(name);
        public float GetFloat(int id) => GetFloat(Name(id));
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public void SetBool(int id, bool value) => SetBool(Name(id), value);
        public bool GetBool(string name) => Get<bool>(name);
        public bool GetBool(int id) => GetBool(Name(id));
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => SetInteger(Name(id), value);
        public int GetInteger(string name) => Get<int>(name);
        public int GetInteger(int id) => GetInteger(Name(id));
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
        public void SetTrigger(int id) => SetTrigger(Name(id));
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, false);
        public void ResetTrigger(int id) => ResetTrigger(Name(id));

        public Transform GetBoneTransform(HumanBodyBones bone) => isHuman && m_bones.TryGetValue(bone, out Transform t) ? t : null;
        // Fills the humanoid bone map (the game stand-in does this; not a Unity API).
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => m_bones[bone] = t;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { m_state = stateNameHash; if (!float.IsNegativeInfinity(normalizedTime)) m_time = normalizedTime; }
        public void Update(float deltaTime)
        {
            float len = currentClips.Count > 0 && currentClips[0].clip is not null ? Mathf.Max(currentClips[0].clip.length, 1E-3f) : 1f;
            m_time += deltaTime * speed / len;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { m_fullPath = m_state, m_time = m_time };
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => currentClips.ToArray();
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) { clips.Clear(); clips.AddRange(currentClips); }
    }
}
