// The player character as the Unity prefab held it: capsule, input, motor, the courtyard
// components, and a humanoid visual whose bones are named as HumanBodyBones values.
using StarterAssets;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using ZenteTro;
using ZenteTro.Multiplayer;
using static Yard.SceneKit;

namespace Yard
{
    /// <summary>
    /// Builds the player character in code, for both the networked player prefab and the offline
    /// scene player. Humanoid makes the animated visual: an Animator, a bone hierarchy named after
    /// HumanBodyBones, and box renderers, with two materials cached statically and shared by every
    /// rig. Build puts a CharacterController on the root, adds a camera target and the visual, then
    /// adds the input, motor and courtyard behaviours and links them to each other. When the rig is
    /// networked, Build also adds the Netcode components and disables the owner-only behaviours,
    /// leaving CourtyardNetworkPlayer to enable them.
    /// </summary>
    public static class PlayerRig
    {
        /// <summary>Bone name, parent name (null: the visual root), local position.</summary>
        static readonly (string bone, string parent, Vector3 position)[] Skeleton =
        {
            ("Hips", null, new Vector3(0f, 0.95f, 0f)),
            ("Spine", "Hips", new Vector3(0f, 0.10f, 0f)),
            ("Chest", "Spine", new Vector3(0f, 0.15f, 0f)),
            ("UpperChest", "Chest", new Vector3(0f, 0.12f, 0f)),
            ("Neck", "UpperChest", new Vector3(0f, 0.13f, 0f)),
            ("Head", "Neck", new Vector3(0f, 0.10f, 0f)),
            ("Jaw", "Head", new Vector3(0f, -0.03f, 0.06f)),
            ("LeftEye", "Head", new Vector3(-0.03f, 0.07f, 0.08f)),
            ("RightEye", "Head", new Vector3(0.03f, 0.07f, 0.08f)),
            ("LeftShoulder", "UpperChest", new Vector3(-0.05f, 0.10f, 0f)),
            ("LeftUpperArm", "LeftShoulder", new Vector3(-0.13f, 0f, 0f)),
            ("LeftLowerArm", "LeftUpperArm", new Vector3(-0.27f, 0f, 0f)),
            ("LeftHand", "LeftLowerArm", new Vector3(-0.25f, 0f, 0f)),
            ("RightShoulder", "UpperChest", new Vector3(0.05f, 0.10f, 0f)),
            ("RightUpperArm", "RightShoulder", new Vector3(0.13f, 0f, 0f)),
            ("RightLowerArm", "RightUpperArm", new Vector3(0.27f, 0f, 0f)),
            ("RightHand", "RightLowerArm", new Vector3(0.25f, 0f, 0f)),
            ("LeftUpperLeg", "Hips", new Vector3(-0.10f, -0.05f, 0f)),
            ("LeftLowerLeg", "LeftUpperLeg", new Vector3(0f, -0.42f, 0f)),
            ("LeftFoot", "LeftLowerLeg", new Vector3(0f, -0.42f, 0f)),
            ("LeftToes", "LeftFoot", new Vector3(0f, -0.05f, 0.12f)),
            ("RightUpperLeg", "Hips", new Vector3(0.10f, -0.05f, 0f)),
            ("RightLowerLeg", "RightUpperLeg", new Vector3(0f, -0.42f, 0f)),
            ("RightFoot", "RightLowerLeg", new Vector3(0f, -0.42f, 0f)),
            ("RightToes", "RightFoot", new Vector3(0f, -0.05f, 0.12f)),
        };

        /// <summary>
        /// Both materials are created on the first Humanoid call and reused by every later rig.
        /// </summary>
        static Material tracksuit, skin;

        /// <summary>
        /// The humanoid visual under parent: an Animator on "Character", the bones, and box
        /// renderers for the body and head.
        /// </summary>
        public static Animator Humanoid(GameObject parent)
        {
            tracksuit ??= Mat("Tracksuit_Blue", new Color(0.16f, 0.22f, 0.55f));
            skin ??= Mat("Skin", new Color(0.86f, 0.68f, 0.56f));
            var character = Child(parent, "Character", Vector3.zero);
            var animator = character.AddComponent<Animator>();
            animator.applyRootMotion = false;
            // The avatar and controller are new instances created here, each given only a name.
            animator.avatar = new Avatar { name = "Tracksuit guy avatar" };
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "Tracksuit guy locomotion" };
            var bones = new System.Collections.Generic.Dictionary<string, GameObject>();
            // Skeleton must list each parent before its children, or the bones lookup throws.
            foreach (var (bone, parentName, position) in Skeleton)
                bones[bone] = Child(parentName == null ? character : bones[parentName], bone, position);
            // Renderers sit beside the bones (a skinned mesh would deform with them).
            var body = Child(character, "Tracksuit body", Vector3.zero);
            // The body box is 1.45 tall and centred at 0.73, so it spans from about the ground to
            // 1.455.
            AddBoxVisual(body, new Vector3(0.46f, 1.45f, 0.28f), new Vector3(0f, 0.73f, 0f), tracksuit);
            // The rest-pose Head bone sits at 1.55 (0.95 + 0.10 + 0.15 + 0.12 + 0.13 + 0.10), so
            // the head box is centred near 1.65 and moves with the Head bone.
            var head = Child(bones["Head"], "Head mesh", new Vector3(0f, 0.1f, 0f));
            AddBoxVisual(head, new Vector3(0.2f, 0.25f, 0.22f), Vector3.zero, skin);
            return animator;
        }

        /// <summary>
        /// Adds the player components to root (inactive, or under an inactive holder). With
        /// networked set, the Netcode parts are added and the owner-only behaviours start
        /// disabled: CourtyardNetworkPlayer enables them for the owner once playing.
        /// </summary>
        public static GameObject Build(GameObject root, bool networked, CourtyardEnvironment environment,
            AnimationClip[] benchPoses, AnimationClip swingPose)
        {
            var capsule = root.AddComponent<CharacterController>();
            // The capsule is 1.8 tall and centred at 0.9, so its bottom is at the root's origin.
            capsule.height = 1.8f; capsule.radius = 0.5f; capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.stepOffset = 0.25f; capsule.slopeLimit = 45f; capsule.skinWidth = 0.02f;

            // The camera root at 1.375 becomes both the motor's camera target and the binding's
            // cameraTarget.
            var cameraRoot = Child(root, "PlayerCameraRoot", new Vector3(0f, 1.375f, 0f));
            var animator = Humanoid(root);

            var playerInput = root.AddComponent<PlayerInput>();
            var inputs = root.AddComponent<StarterAssetsInputs>();
            var motor = root.AddComponent<FirstPersonController>();
            motor.CinemachineCameraTarget = cameraRoot;
            root.AddComponent<CourtyardStumble>();

            var binding = root.AddComponent<CourtyardPlayerBinding>();
            binding.characterAnimator = animator;
            binding.cameraTarget = cameraRoot.transform;
            var pause = root.AddComponent<CourtyardPauseMenu>();
            var cheats = root.AddComponent<CourtyardCheatMenu>();
            cheats.environment = environment;
            var items = root.AddComponent<CourtyardItemInteraction>();
            var poses = root.AddComponent<CourtyardSeatedPoses>();
            // benchPoses needs at least five clips, because entries 0 to 4 map to these fixed
            // slots.
            poses.relaxedClip = benchPoses[0];
            poses.crossedLegsClip = benchPoses[1];
            poses.handsBehindHeadClip = benchPoses[2];
            poses.handsOnKneesClip = benchPoses[3];
            poses.sunflowerSeedsClip = benchPoses[4];
            poses.swingClip = swingPose;
            poses.clipSeatHeight = 0.55f;
            var seating = root.AddComponent<CourtyardBenchInteraction>();
            var footsteps = root.AddComponent<CourtyardFootsteps>();
            footsteps.environment = environment;
            var kick = root.AddComponent<CourtyardDogKick>();
            var netAnimator = root.AddComponent<NetworkCharacterAnimator>();
            // The network animator gets the motor and animator through SceneKit's Set, by field
            // name.
            Set(netAnimator, "motor", motor);
            Set(netAnimator, "animator", animator);

            // Without networked, none of this runs and every component keeps its default enabled
            // state, so the offline player is complete as built.
            if (networked)
            {
                root.AddComponent<NetworkObject>();
                var player = root.AddComponent<CourtyardNetworkPlayer>();
                player.visual = animator;
                // localBehaviours lists the owner-only components. CourtyardStumble, the footsteps
                // and the network animator are not in the list.
                player.localBehaviours = new Behaviour[] { playerInput, inputs, motor, binding, pause, cheats, items, poses, seating, kick };
                root.AddComponent<CourtyardNetworkActions>();
                root.AddComponent<CourtyardOwnerTransform>();
                // Owner-only parts wake disabled, as in the prefab; ApplyPlaying turns them on.
                foreach (var behaviour in player.localBehaviours) behaviour.enabled = false;
                // The footsteps start disabled as well, outside localBehaviours.
                footsteps.enabled = false;
            }
            return root;
        }
    }
}
