/*
 * Holds a fixed left-hand finger pose on top of animation, one frame at a time. After Bind finds
 * the hand's finger bones, LateUpdate saves each bone's current local rotation and writes the
 * stored pose. The next Update, or OnDisable, puts back the saved rotation so the animator's own
 * values return. The execution order of 500 runs these callbacks after scripts at the default
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenraTro;

[DefaultExecutionOrder(500)]
internal sealed class EddaLedgerGrip : MonoBehaviour
{
    internal static readonly Vector3 Anchor = new(-.004698173f, .1655864f, .115257524f);
    internal static readonly Quaternion Rotation = new(.69483656f, -.17579153f, -.67897785f, .15902387f);
    private static readonly Dictionary<string, Quaternion> Pose = new()
    {
        ["LeftHand"] = new(-.3137051f, -.06859772f, .025834654f, .94668686f),
        ["LeftHandThumb1"] = new(.47138304f, -.024534063f, -.25936693f, .8425704f),
        ["LeftHandThumb2"] = new(.025587222f, .17345595f, .6853451f, .70679593f),
        ["LeftHandThumb3"] = new(.0010091888f, -.15373889f, .77076334f, .61829376f),
        ["LeftHandIndex1"] = new(.028973857f, .0057203434f, -.108056836f, .993706f),
        ["LeftHandIndex2"] = new(.60197484f, .03770395f, .14970165f, .7834501f),
        ["LeftHandIndex3"] = new(.52829856f, -.019363f, .15291446f, .83495086f),
        ["LeftHandMiddle1"] = new(.034088034f, -.010370516f, -.02278864f, .9991052f),
        ["LeftHandMiddle2"] = new(.72170347f, .0055965777f, .047245584f, .6905656f),
        ["LeftHandMiddle3"] = new(.4576681f, .006787529f, .049022138f, .8877447f),
        ["LeftHandRing1"] = new(-.026229622f, -.004463259f, .026161833f, .9993036f),
        ["LeftHandRing2"] = new(.7779657f, -.010611248f, .019071221f, .6279276f),
        ["LeftHandRing3"] = new(.52627933f, -.017886478f, -.027781086f, .8496695f),
        ["LeftHandPinky1"] = new(.28975177f, .015923023f, .1638808f, .94283277f),
        ["LeftHandPinky2"] = new(.22588901f, .111820705f, -.05798877f, .9659749f),
        ["LeftHandPinky3"] = new(.61284935f, .09847976f, -.16342965f, .7668169f)
    };
    private Transform[] bones;
    private Quaternion[] targets, previous;
    private bool applied;

    internal void Bind(Transform hand)
    {
        var transforms = hand.GetComponentsInChildren<Transform>(true).Where(b => Pose.ContainsKey(b.name)).ToArray();
        // Binding needs exactly one bone for each pose entry, with no duplicate names. Otherwise
        // the component stays unbound and LateUpdate does nothing.
        if (transforms.Length != Pose.Count || transforms.Select(b => b.name).Distinct().Count() != Pose.Count) return;
        bones = transforms;
        targets = transforms.Select(b => Pose[b.name]).ToArray();
        previous = new Quaternion[transforms.Length];
    }

    private void Update() => Release();
    private void OnDisable() => Release();
    private void LateUpdate()
    {
        if (bones == null) return;
        for (var i = 0; i < bones.Length; i++)
        {
            // The saved value is whatever animation produced this frame, so Release returns
            // control to the animator and not to a stale pose.
            previous[i] = bones[i].localRotation;
            bones[i].localRotation = targets[i];
        }
        applied = true;
    }

    private void Release()
    {
        // The flag keeps Release from reading unset arrays before the first LateUpdate and from
        // restoring twice.
        if (!applied) return;
        applied = false;
        for (var i = 0; i < bones.Length; i++)
            if (bones[i] && Mathf.Abs(Quaternion.Dot(bones[i].localRotation, targets[i])) > .999999f)
                bones[i].localRotation = previous[i];
    }
}
