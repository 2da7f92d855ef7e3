/*
 * Overlays a sitting pose on the dog's rig after animation each frame. The overlay is weighted by
 * a blend that SmoothDamps toward 1 while Mood is Sit and toward 0 otherwise. The hips lower and
 * tilt and the neck lifts. Two-bone IK keeps the front feet where the animation put them and tucks
 * the hind legs under the pelvis. The result is mixed with the animated pose saved at the start.
 * LateUpdate also sets the mesh height and sways the head of resting or sitting dogs. A dog that
 * is down resets the blend and is left untouched.
 */
using System.Linq;
using UnityEngine;

namespace ZenteTro
{
    /// <summary>Presents the existing shared sit state as a relaxed front-leg pose on every peer.</summary>
    [DefaultExecutionOrder(150)]
    public sealed class CourtyardDogRestPose : MonoBehaviour
    {
        private CourtyardDog dog;
        private Transform hips;
        private Transform neck;
        private Transform head;
        private Transform[] bones;
        /// <summary>
        /// Buffers for the animated local pose of each bone, refilled every frame before any edits.
        /// </summary>
        private Vector3[] positions;
        private Quaternion[] rotations;
        private float blend;
        private float blendVelocity;

        public float SitBlend => blend;

        private void Start()
        {
            dog = GetComponent<CourtyardDog>();
            bones = dog.visual.GetComponentsInChildren<Transform>();
            hips = Bone("DEF-spine.004");
            neck = Bone("DEF-spine.010");
            head = Bone("DEF-spine.011");
            positions = new Vector3[bones.Length];
            rotations = new Quaternion[bones.Length];
        }

        /// <summary>
        /// A linear search by name on every call, several times per frame. It throws if the bone is
        /// missing.
        /// </summary>
        private Transform Bone(string name) => bones.First(b => b.name == name);

        private void LateUpdate()
        {
            // Returning before any writes leaves the ragdoll's pose and the mesh height untouched
            // while the dog is down. The sit blend then restarts from 0.
            if (dog.IsDown) { blend = blendVelocity = 0f; return; }
            blend = Mathf.SmoothDamp(blend, dog.Mood == DogMood.Sit ? 1f : 0f, ref blendVelocity, 0.32f);
            if (blend > 0.001f)
            {
                for (var i = 0; i < bones.Length; i++)
                {
                    positions[i] = bones[i].localPosition;
                    rotations[i] = bones[i].localRotation;
                }

                // Keep the front feet where the animation placed them.
                var leftFoot = Bone("DEF-front_foot.L").position;
                var rightFoot = Bone("DEF-front_foot.R").position;
                var right = transform.right;
                var forward = transform.forward;
                // The foot targets are read before the hips move, so the IK pins the front feet to
                // their animated positions.
                hips.position += Vector3.down * 0.19f - forward * 0.055f;
                hips.rotation = Quaternion.AngleAxis(-32f, right) * hips.rotation;
                neck.rotation = Quaternion.AngleAxis(24f, right) * neck.rotation;
                // A pole of -forward bends the front joints backward.
                Solve(Bone("DEF-front_thigh.L"), Bone("DEF-front_shin.L"), Bone("DEF-front_foot.L"), leftFoot, -forward);
                Solve(Bone("DEF-front_thigh.R"), Bone("DEF-front_shin.R"), Bone("DEF-front_foot.R"), rightFoot, -forward);

                // The hind limbs tuck beneath the lowered pelvis, close to the ground.
                foreach (var side in new[] { "L", "R" })
                {
                    var upper = Bone("DEF-thigh." + side);
                    var lower = Bone("DEF-shin." + side);
                    var foot = Bone("DEF-foot." + side);
                    // The hind foot goal is 0.10 ahead of the thigh, at 0.08 above the dog's root
                    // height.
                    var goal = upper.position + forward * 0.10f;
                    goal.y = transform.position.y + 0.08f;
                    // The pole splays each hind knee outward, left by -0.65 and right by +0.65
                    // along the dog's right axis.
                    Solve(upper, lower, foot, goal, forward + right * (side == "L" ? -0.65f : 0.65f));
                }

                for (var i = 0; i < bones.Length; i++)
                {
                    // The blend mixes the saved animated pose (0) with the edited pose (1). At a
                    // blend of 0.5 each bone sits halfway between them.
                    bones[i].localPosition = Vector3.Lerp(positions[i], bones[i].localPosition, blend);
                    bones[i].localRotation = Quaternion.Slerp(rotations[i], bones[i].localRotation, blend);
                }
            }

            // Keep the mesh grounded, lowering it slightly while sitting.
            var localPosition = dog.visual.transform.localPosition;
            // The mesh sinks up to 0.06 at full blend. With GroundVisualHeight 0 that gives -0.06.
            localPosition.y = dog.GroundVisualHeight - 0.06f * blend;
            dog.visual.transform.localPosition = localPosition;

            // Idle and sitting dogs slowly glance around.
            if (dog.Mood == DogMood.Rest || dog.Mood == DogMood.Sit)
            {
                // Offsetting the phase by NetworkId % 23 keeps dogs from turning in unison. The
                // head sways ±12 degrees about world up, with a period of about 14.6 s.
                var yaw = Mathf.Sin(Time.time * 0.43f + dog.NetworkId % 23u) * 12f;
                head.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * head.rotation;
            }
        }

        /// <summary>
        /// A two-bone solver using the law of cosines. The distance is clamped just inside reach so
        /// the square root stays valid. With two 0.2 bones and a goal 0.3 away: along = (0.04 +
        /// 0.09 - 0.04) / 0.6 = 0.15, and the knee sits √0.0175 ≈ 0.13 off the line toward the
        /// pole.
        /// </summary>
        private static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Vector3 pole)
        {
            var upperLength = Vector3.Distance(upper.position, lower.position);
            var lowerLength = Vector3.Distance(lower.position, end.position);
            var toGoal = goal - upper.position;
            var distance = Mathf.Clamp(toGoal.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
            var direction = toGoal.normalized;
            var bend = Vector3.ProjectOnPlane(pole, direction).normalized;
            var along = (upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * distance);
            var knee = upper.position + direction * along + bend * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            // The upper bone turns first, which carries the lower bone and end with it. The lower
            // rotation is then computed from their updated positions.
            upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, knee - upper.position) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, goal - lower.position) * lower.rotation;
        }
    }
}
