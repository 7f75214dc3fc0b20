// Stands in for UnityEngine's animation surface: Animator as a store of humanoid bones, IK goals and
// hints, body pose and layer states (StandIn.Frames runs its IK pass), plus Avatar,
// RuntimeAnimatorController, AnimatorStateInfo and the humanoid enums.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public enum AvatarIKHint { LeftKnee, RightKnee, LeftElbow, RightElbow }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    /// <summary>Rig description; the game's stand-in creates one per character.</summary>
    public class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; } = true;
    }

    public class RuntimeAnimatorController : Object { }

    /// <summary>State of one layer; only the tag is modelled.</summary>
    public struct AnimatorStateInfo
    {
        readonly string _tag;
        public AnimatorStateInfo(string tag) { _tag = tag; }
        public bool IsTag(string tag) => _tag != null && _tag == tag;
    }

    /// <summary>
    /// Humanoid animator. Bones come from a table the game fills (SetBoneTransform); IK goals start each pass
    /// at the matching bone with weight 0 and keep what OnAnimatorIK sets until the next pass;
    /// SetBoneLocalRotation is applied to the bone after the pass and undone before the next one (the
    /// animation would overwrite it).
    /// </summary>
    public class Animator : Behaviour
    {
        struct Goal { public Vector3 Position; public Quaternion Rotation; public float PositionWeight, RotationWeight; }

        readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        readonly Goal[] _goals = new Goal[4];
        readonly Vector3[] _hints = new Vector3[4];
        readonly float[] _hintWeights = new float[4];
        readonly Dictionary<HumanBodyBones, Quaternion> _boneOverrides = new Dictionary<HumanBodyBones, Quaternion>();
        readonly Dictionary<Transform, Quaternion> _restore = new Dictionary<Transform, Quaternion>();
        readonly Dictionary<int, (string current, string next, bool transition)> _states = new Dictionary<int, (string, string, bool)>();

        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman && avatar.isValid;
        public Vector3 bodyPosition { get; set; }
        public Quaternion bodyRotation { get; set; } = Quaternion.identity;
        /// <summary>Driver hook: the number of layers (IK passes run for each).</summary>
        public int layerCount { get; set; } = 1;

        public Transform GetBoneTransform(HumanBodyBones bone) =>
            isHuman && _bones.TryGetValue(bone, out Transform t) && t != null ? t : null;

        /// <summary>Driver hook: the game's rig registers its bone transforms here.</summary>
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => _bones[bone] = t;

        public Vector3 GetIKPosition(AvatarIKGoal g) => _goals[(int)g].Position;
        public Quaternion GetIKRotation(AvatarIKGoal g) => _goals[(int)g].Rotation;
        public float GetIKPositionWeight(AvatarIKGoal g) => _goals[(int)g].PositionWeight;
        public float GetIKRotationWeight(AvatarIKGoal g) => _goals[(int)g].RotationWeight;
        public void SetIKPosition(AvatarIKGoal g, Vector3 p) => _goals[(int)g].Position = p;
        public void SetIKRotation(AvatarIKGoal g, Quaternion r) => _goals[(int)g].Rotation = r;
        public void SetIKPositionWeight(AvatarIKGoal g, float w) => _goals[(int)g].PositionWeight = Mathf.Clamp01(w);
        public void SetIKRotationWeight(AvatarIKGoal g, float w) => _goals[(int)g].RotationWeight = Mathf.Clamp01(w);
        public Vector3 GetIKHintPosition(AvatarIKHint h) => _hints[(int)h];
        public float GetIKHintPositionWeight(AvatarIKHint h) => _hintWeights[(int)h];
        public void SetIKHintPosition(AvatarIKHint h, Vector3 p) => _hints[(int)h] = p;
        public void SetIKHintPositionWeight(AvatarIKHint h, float w) => _hintWeights[(int)h] = Mathf.Clamp01(w);
        public void SetBoneLocalRotation(HumanBodyBones bone, Quaternion rotation) => _boneOverrides[bone] = rotation;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo(_states.TryGetValue(layer, out var s) ? s.current : null);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => new AnimatorStateInfo(_states.TryGetValue(layer, out var s) ? s.next : null);
        public bool IsInTransition(int layer) => _states.TryGetValue(layer, out var s) && s.transition;

        /// <summary>Driver hook: what state (by tag) a layer is in, and whether it is blending to another.</summary>
        public void SetStateTag(int layer, string currentTag, string nextTag = null, bool inTransition = false) =>
            _states[layer] = (currentTag, nextTag, inTransition);

        /// <summary>Start of an IK pass: undo last pass's bone overrides, goals back to the animated pose.</summary>
        internal void BeginIKPass()
        {
            foreach (KeyValuePair<Transform, Quaternion> r in _restore) if (r.Key != null) r.Key.localRotation = r.Value;
            _restore.Clear();
            _boneOverrides.Clear();
            Transform hips = GetBoneTransform(HumanBodyBones.Hips);
            bodyPosition = hips != null ? hips.position : transform.position;
            bodyRotation = hips != null ? hips.rotation : transform.rotation;
            HumanBodyBones[] ends = { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.LeftHand, HumanBodyBones.RightHand };
            HumanBodyBones[] mids = { HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm };
            for (int i = 0; i < 4; i++)
            {
                Transform end = GetBoneTransform(ends[i]), mid = GetBoneTransform(mids[i]);
                _goals[i] = new Goal { Position = end != null ? end.position : transform.position, Rotation = end != null ? end.rotation : transform.rotation };
                _hints[i] = mid != null ? mid.position : transform.position;
                _hintWeights[i] = 0f;
            }
        }

        /// <summary>End of an IK pass: the bone rotations set during it take effect.</summary>
        internal void EndIKPass()
        {
            foreach (KeyValuePair<HumanBodyBones, Quaternion> o in _boneOverrides)
            {
                Transform bone = GetBoneTransform(o.Key);
                if (bone == null) continue;
                if (!_restore.ContainsKey(bone)) _restore[bone] = bone.localRotation;
                bone.localRotation = o.Value;
            }
        }
    }
}
