// Stand-in for Unity's animation (Animator, HumanBodyBones, Avatar, RuntimeAnimatorController, AnimationClip, AnimationEvent): the Animator keeps its parameters and state and finds humanoid bones by name; clips hold length and events; a clip has no curves, so sampling puts the rig back in the pose it had when it was first sampled.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }

    /// <summary>Unity's standard humanoid slots, in their usual order.</summary>
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public partial class Avatar : Object
    {
        public Avatar() { name = ""; }
        public bool isHuman { get; set; } = true;
    }

    public partial class RuntimeAnimatorController : Object
    {
        /// <summary>Host-side: a controller for the scene to hand to an Animator.</summary>
        public RuntimeAnimatorController() { name = ""; }
    }

    public partial class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
        public AnimationEvent() { }
        internal AnimationEvent Copy() => (AnimationEvent)MemberwiseClone();
    }

    public partial class AnimationClip : Object
    {
        readonly List<AnimationEvent> eventList = new List<AnimationEvent>();
        public AnimationClip() { name = ""; }
        /// <summary>Seconds. Settable here so the host can describe a placeholder clip.</summary>
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping { get; set; }

        /// <summary>Copies of the events, by time.</summary>
        public AnimationEvent[] events
        {
            get { var a = new AnimationEvent[eventList.Count]; for (int i = 0; i < a.Length; i++) a[i] = eventList[i].Copy(); return a; }
            set { eventList.Clear(); if (value != null) foreach (var e in value) if (e != null) AddEvent(e); }
        }

        public void AddEvent(AnimationEvent evt)
        {
            var e = evt.Copy();
            int i = eventList.Count;
            while (i > 0 && eventList[i - 1].time > e.time) i--;
            eventList.Insert(i, e);
        }

        static readonly ConditionalWeakTable<GameObject, List<(Transform bone, Vector3 position, Quaternion rotation, Vector3 scale)>> firstPoses =
            new ConditionalWeakTable<GameObject, List<(Transform, Vector3, Quaternion, Vector3)>>();

        /// <summary>
        /// The clip holds no curves, so it holds one pose: sampling puts the rig back in the pose
        /// it had when that rig was first sampled.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (firstPoses.TryGetValue(go, out var pose))
            {
                foreach (var b in pose)
                    if (b.bone != null) { b.bone.localPosition = b.position; b.bone.localRotation = b.rotation; b.bone.localScale = b.scale; }
                return;
            }
            pose = new List<(Transform, Vector3, Quaternion, Vector3)>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) pose.Add((t, t.localPosition, t.localRotation, t.localScale));
            firstPoses.Add(go, pose);
        }
    }

    public partial class Animator : Behaviour
    {
        sealed class State
        {
            public Animator owner;
            public readonly Dictionary<int, float> values = new Dictionary<int, float>();
            public readonly Dictionary<int, string> names = new Dictionary<int, string>();
            public readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
            public int stateHash; public float stateTime; public float transition;
            public State Copy(Animator o)
            {
                var s = new State { owner = o, stateHash = stateHash, stateTime = stateTime, transition = transition };
                foreach (var p in values) s.values[p.Key] = p.Value;
                foreach (var p in names) s.names[p.Key] = p.Value;
                foreach (var p in layerWeights) s.layerWeights[p.Key] = p.Value;
                return s;
            }
        }

        State state;
        State S { get { if (state == null) state = new State { owner = this }; else if (state.owner != this) state = state.Copy(this); return state; } }

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }

        /// <summary>Humanoid when the avatar says so, or (without an avatar) when a descendant is named "Hips".</summary>
        public bool isHuman => avatar != null ? avatar.isHuman && FindBone("Hips") != null : FindBone("Hips") != null;

        /// <summary>The descendant named as the HumanBodyBones value (e.g. "LeftUpperLeg"), or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            return FindBone(humanBoneId.ToString());
        }

        Transform FindBone(string boneName)
        {
            if (transform == null) return null;
            var stack = new Stack<Transform>();
            for (int i = transform.childCount - 1; i >= 0; i--) stack.Push(transform.GetChild(i));
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t.name == boneName) return t;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return null;
        }

        /// <summary>Unity-style hash: CRC-32 of the UTF-8 name, the same in every run.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        int Id(string name) { int id = StringToHash(name); S.names[id] = name; return id; }
        float Get(int id) => S.values.TryGetValue(id, out var v) ? v : 0f;
        void Set(int id, float v) => S.values[id] = v;

        public void SetFloat(string name, float value) => Set(Id(name), value);
        public void SetFloat(int id, float value) => Set(id, value);
        /// <summary>Moves toward the value over dampTime (exponential smoothing by deltaTime).</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(Id(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = Get(id);
            Set(id, dampTime <= 0f ? value : current + (value - current) * (1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) / dampTime)));
        }
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);

        /// <summary>Advances the current state's time by deltaTime × speed; no pose is written.</summary>
        public void Update(float deltaTime)
        {
            float dt = Mathf.Max(0f, deltaTime) * speed;
            S.stateTime += dt;
            S.transition = Mathf.Max(0f, S.transition - dt);
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookAnimators()
        {
            EngineLoop.AfterUpdate += dt =>
            {
                foreach (Animator a in EngineLoop.All<Animator>())
                    if (a != null && a.isActiveAndEnabled) a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : dt);
            };
        }
    }
}
