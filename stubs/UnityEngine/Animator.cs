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
        /// <summary>
        /// Unity's finger bones, numbered between Jaw and UpperChest, are not defined in this stub.
        /// </summary>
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
        // What the clip moves (set by the game stand-in): degrees and metres added to a humanoid bone's rest, scaled by sin(2π·cycles·t), held when cycles is 0.
        public (HumanBodyBones bone, Vector3 euler, Vector3 move, float cycles)[] curves = System.Array.Empty<(HumanBodyBones, Vector3, Vector3, float)>();
        public AnimationClip() { m_name = ""; }
    }
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = System.Array.Empty<AnimationClip>();
        // The controller's parameters and layer-0 states (set by the game stand-in): a fired trigger plays its state once, otherwise the first state whose condition holds.
        public AnimatorControllerParameter[] parameters = System.Array.Empty<AnimatorControllerParameter>();
        public List<AnimatorState> states = new();
    }
    public sealed class AnimatorState
    {
        public string name, trigger;
        public AnimationClip clip;
        public System.Func<Animator, bool> when;
    }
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
        private readonly Dictionary<Transform, (Vector3 position, Quaternion rotation)> m_rest = new();
        private AnimatorState m_play;
        private int m_state; private float m_time;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public float speed = 1f;
        /// <summary>
        /// applyRootMotion, fireEvents and cullingMode (next line) are only stored: Update never
        /// reads them, whereas Unity acts on each.
        /// </summary>
        public bool applyRootMotion, fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public bool isHuman => avatar is not null ? avatar.isHuman : m_bones.Count > 0;
        // Clips the current state plays on layer 0 (set by the game stand-in).
        public List<AnimatorClipInfo> currentClips = new();

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return (int)h; }
        }
        private IEnumerable<AnimatorControllerParameter> Declared => runtimeAnimatorController?.parameters ?? System.Array.Empty<AnimatorControllerParameter>();
        public AnimatorControllerParameter[] parameters => Declared.Concat(m_params.Values).GroupBy(p => p.name).Select(g => g.First()).ToArray();
        private void Set(string name, AnimatorControllerParameterType type, object value)
        {
            // Setting a name the controller does not declare adds it as a new parameter of the
            // setter's type, where Unity warns that the parameter does not exist and changes
            // nothing.
            if (!m_params.ContainsKey(name)) m_params[name] = new AnimatorControllerParameter { name = name, type = type };
            m_values[name] = value;
        }
        private T Get<T>(string name) => m_values.TryGetValue(name, out object v) && v is T t ? t : default;
        /// <summary>
        /// Ids map back only to declared or already set names; an unknown id becomes its own
        /// decimal text as a name, so Unity's warning for a missing parameter never appears.
        /// </summary>
        private string Name(int hash) => parameters.Select(p => p.name).FirstOrDefault(k => StringToHash(k) == hash) ?? hash.ToString();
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
        public void SetBoneTransform(HumanBodyBones bone, Transform t) { m_bones[bone] = t; m_rest[t] = (t.localPosition, t.localRotation); }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // The layer argument is ignored and a matching state is entered at once, so clip info
            // changes before any Update, unlike Unity, which applies Play on its next evaluation.
            m_state = stateNameHash; if (!float.IsNegativeInfinity(normalizedTime)) m_time = normalizedTime;
            var state = runtimeAnimatorController?.states.FirstOrDefault(s => StringToHash(s.name) == stateNameHash);
            if (state is not null) Enter(state, m_time);
        }
        private void Enter(AnimatorState state, float time)
        {
            m_play = state; m_state = StringToHash(state.name); m_time = time;
            currentClips.Clear(); currentClips.Add(new AnimatorClipInfo(state.clip, 1f));
        }
        // Evaluates the controller: a fired trigger's state plays once, then the first state whose condition holds; the clip then moves the humanoid bones.
        public void Update(float deltaTime)
        {
            var states = runtimeAnimatorController?.states;
            if (states is { Count: > 0 })
            {
                // States switch instantly at time 0 with no transition duration or blending,
                // unlike the crossfades a Unity controller's transitions can define.
                var fired = states.FirstOrDefault(s => s.trigger is not null && Get<bool>(s.trigger));
                if (fired is not null) { m_values[fired.trigger] = false; Enter(fired, 0f); }
                else if (m_play?.trigger is null || m_time >= 1f)
                {
                    var next = states.FirstOrDefault(s => s.trigger is null && (s.when is null || s.when(this)));
                    if (next is not null && next != m_play) Enter(next, 0f);
                }
            }
            float len = currentClips.Count > 0 && currentClips[0].clip is not null ? Mathf.Max(currentClips[0].clip.length, 1E-3f) : 1f;
            m_time += deltaTime * speed / len;
            if (m_play is null) return;
            float t = m_play.trigger is null ? m_time - Mathf.Floor(m_time) : Mathf.Min(m_time, 1f);
            foreach (var (id, bone) in m_bones)
            {
                if (bone is null || !m_rest.TryGetValue(bone, out var rest)) continue;
                Vector3 euler = Vector3.zero, move = Vector3.zero;
                foreach (var c in m_play.clip.curves)
                {
                    if (c.bone != id) continue;
                    float w = c.cycles == 0f ? 1f : Mathf.Sin(2f * Mathf.PI * c.cycles * t);
                    euler += c.euler * w; move += c.move * w;
                }
                bone.localPosition = rest.position + move; bone.localRotation = rest.rotation * Quaternion.Euler(euler);
            }
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // Before any evaluation the controller's default state (the first without trigger or condition) is current.
            var entry = m_play is null ? runtimeAnimatorController?.states.FirstOrDefault(s => s.trigger is null && s.when is null) : null;
            if (entry is not null) Enter(entry, m_time);
            return new() { m_fullPath = m_state, m_time = m_time };
        }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => currentClips.ToArray();
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) { clips.Clear(); clips.AddRange(currentClips); }
    }
}
