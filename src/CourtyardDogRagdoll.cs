/*
 * Gives the dog a physics ragdoll that is built lazily on the bones of its animated rig. Fall
 * hands those bones to physics, and after downSeconds Update triggers BeginRecovery. BeginRecovery
 * moves the root onto the NavMesh, freezes the bodies, and LateUpdate blends the fallen pose back
 * into the animation over recoverySeconds. On peers that only mirror, Apply shows a received pose
 * without simulating it, eases the bodies toward each new pose, and starts recovery when told the
 * dog is standing. Capture produces those poses from an active ragdoll. Simulating tells the
 * physics-driving instance apart from a mirror.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace ZenteTro
{
    [DefaultExecutionOrder(350)]
    public sealed class CourtyardDogRagdoll : MonoBehaviour
    {
        public float downSeconds = 2.3f;
        public float recoverySeconds = 0.65f;
        public AudioClip whine;

        private CourtyardDog dog;
        private Animator animator;
        private CapsuleCollider standingCollider;
        /// <summary>
        /// Every Transform under the animator, with the animator object's own transform first. All
        /// the pose arrays are indexed in parallel with it.
        /// </summary>
        private Transform[] bones;
        /// <summary>
        /// The local bind pose, recorded after animator.Update(0f) so the rig has been posed once.
        /// </summary>
        private Vector3[] initialPositions;
        private Vector3[] fallenPositions;
        private Quaternion[] initialRotations;
        private Quaternion[] fallenRotations;
        /// <summary>
        /// The latest pose received through Apply, one entry per body in Add order.
        /// </summary>
        private Vector3[] remotePositions;
        private Quaternion[] remoteRotations;
        private readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private readonly List<Collider> colliders = new List<Collider>();
        private float elapsed;

        public bool Active { get; private set; }
        public bool Recovering { get; private set; }
        public int FallCount { get; private set; }
        public bool Simulating { get; private set; }

        public int BodyCount => bodies.Count;

        private void Start()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Start, Fall and Apply all call this, so whichever runs first builds the ragdoll and
            // later calls return at once.
            if (bones != null) return;

            dog = GetComponent<CourtyardDog>();
            animator = dog.visual;
            standingCollider = GetComponent<CapsuleCollider>();
            animator.Update(0f);
            bones = animator.GetComponentsInChildren<Transform>();
            initialPositions = bones.Select(b => b.localPosition).ToArray();
            initialRotations = bones.Select(b => b.localRotation).ToArray();
            fallenPositions = new Vector3[bones.Length];
            fallenRotations = new Quaternion[bones.Length];

            // The parent argument is an index into bodies at the moment of the call: -1 means no
            // joint, 0 is this first spine body, 1 the second. "DEF-shin.L" passes 3, which is the
            // body added for "DEF-thigh.L". A parent must therefore be added before its children.
            Add("DEF-spine.004", "DEF-spine.008", -1, 0.12f, 9f);
            Add("DEF-spine.008", "DEF-spine.010", 0, 0.10f, 6f);
            Add("DEF-spine.011", "DEF-jaw", 1, 0.09f, 3f);
            Add("DEF-thigh.L", "DEF-shin.L", 0, 0.055f, 1.5f);
            Add("DEF-shin.L", "DEF-toe.L", 3, 0.04f, 1f);
            Add("DEF-thigh.R", "DEF-shin.R", 0, 0.055f, 1.5f);
            Add("DEF-shin.R", "DEF-toe.R", 5, 0.04f, 1f);
            Add("DEF-front_thigh.L", "DEF-front_shin.L", 1, 0.045f, 1f);
            Add("DEF-front_shin.L", "DEF-front_toe.L", 7, 0.035f, 0.75f);
            Add("DEF-front_thigh.R", "DEF-front_shin.R", 1, 0.045f, 1f);
            Add("DEF-front_shin.R", "DEF-front_toe.R", 9, 0.035f, 0.75f);
        }

        private void Add(string name, string endName, int parent, float radius, float mass)
        {
            // First throws if the rig has no bone with that name.
            var bone = bones.First(t => t.name == name);
            var end = bones.First(t => t.name == endName);
            // Bodies start kinematic, so the animator keeps driving the bones until Fall.
            var body = bone.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.mass = mass;
            body.linearDamping = 0.3f;
            body.angularDamping = 1.4f;
            body.solverIterations = 12;
            body.solverVelocityIterations = 4;
            body.maxAngularVelocity = 12f;

            // The proxy sits at the segment's midpoint, with its Y axis along the segment, which
            // is the capsule's default axis.
            var proxy = new GameObject("Dog ragdoll collider").transform;
            proxy.SetParent(bone, false);
            var segment = end.position - bone.position;
            proxy.position = bone.position + segment * 0.5f;
            proxy.rotation = Quaternion.FromToRotation(Vector3.up, segment.normalized);
            var capsule = proxy.gameObject.AddComponent<CapsuleCollider>();
            // Dividing by the proxy's world x scale turns world sizes into collider units. For
            // example, a 0.12 radius under a 0.01 scale becomes 12.
            var scale = proxy.lossyScale.x;
            capsule.radius = radius / scale;
            // The height is never less than the diameter. For a 0.05 segment with radius 0.04 the
            // height is 0.08.
            capsule.height = Mathf.Max(radius * 2f, segment.magnitude) / scale;
            capsule.enabled = false;

            if (parent >= 0)
            {
                var j = bone.gameObject.AddComponent<CharacterJoint>();
                j.connectedBody = bodies[parent];
                j.enableCollision = false;
                // Projection snaps a child back if it drifts more than 0.04 units or 12 degrees
                // from its joint.
                j.enableProjection = true;
                j.projectionDistance = 0.04f;
                j.projectionAngle = 12f;
                j.lowTwistLimit = new SoftJointLimit { limit = -30f };
                j.highTwistLimit = new SoftJointLimit { limit = 30f };
                // The joint between the two spine segments swings 45 degrees; limbs and head swing 65.
                j.swing1Limit = new SoftJointLimit { limit = bodies.Count < 2 ? 45f : 65f };
                j.swing2Limit = new SoftJointLimit { limit = 35f };
            }
            bodies.Add(body);
            colliders.Add(capsule);
        }

        /// <summary>
        /// Ignored while already active, which includes recovering and mirroring. Every body gets
        /// the same velocity. An impulse of (8,0,0) gives a linear velocity of (5,1.2,0) and an
        /// angular velocity of up × x̂ × 4 = (0,0,-4). A zero impulse only lifts at 1.2 with no
        /// spin.
        /// </summary>
        public void Fall(Vector3 impulse)
        {
            Initialize();
            if (Active) return;
            Active = Simulating = true;
            Recovering = false;
            elapsed = 0f;
            FallCount++;
            animator.enabled = false;
            standingCollider.enabled = false;
            dog.barkSource.Stop();
            dog.growlSource.Stop();
            if (whine != null) dog.barkSource.PlayOneShot(whine, 0.75f);
            // Pushes the current animated bone transforms into physics before the bodies turn
            // dynamic.
            Physics.SyncTransforms();
            for (var i = 0; i < bodies.Count; i++)
            {
                colliders[i].enabled = true;
                bodies[i].isKinematic = false;
                // Continuous detection covers the fast launch; StopBodies returns the bodies to
                // Discrete.
                bodies[i].collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                bodies[i].linearVelocity = Vector3.ClampMagnitude(impulse, 5f) + Vector3.up * 1.2f;
                bodies[i].angularVelocity = Vector3.Cross(Vector3.up, impulse.normalized) * 4f;
            }
            // Segments of the same dog never collide with one another; only the world stops them.
            // Disabling a collider drops its ignore pairs, so they are set on every fall, once the
            // capsules are enabled.
            for (var i = 0; i < colliders.Count; i++)
                for (var j = i + 1; j < colliders.Count; j++)
                    Physics.IgnoreCollision(colliders[i], colliders[j]);
        }

        private void Update()
        {
            if (!Active) return;
            // elapsed first measures time lying down. BeginRecovery resets it to time the blend.
            // If no NavMesh lies within 3 units, BeginRecovery returns without changing state, so
            // it is retried every frame and the dog stays down.
            elapsed += Time.deltaTime;

            // After the ragdoll has lain down long enough, blend back into the animated pose to stand.
            if (Simulating && !Recovering && elapsed >= downSeconds) BeginRecovery();
            // Recovery ends with the standing collider back on and every flag cleared, so Fall can
            // trigger again.
            if (Recovering && elapsed >= recoverySeconds)
            {
                Active = Simulating = Recovering = false;
                standingCollider.enabled = true;
            }
        }

        private void StopBodies()
        {
            for (var i = 0; i < bodies.Count; i++)
            {
                // Only dynamic bodies have their velocities cleared before all of them turn
                // kinematic with their colliders off.
                if (!bodies[i].isKinematic)
                {
                    bodies[i].linearVelocity = Vector3.zero;
                    bodies[i].angularVelocity = Vector3.zero;
                }
                bodies[i].collisionDetectionMode = CollisionDetectionMode.Discrete;
                bodies[i].isKinematic = true;
                colliders[i].enabled = false;
            }
        }

        private void BeginRecovery()
        {
            var root = transform.position;
            if (Simulating)
            {
                // The simulating instance moves the root onto the NavMesh within 3 units of the
                // first spine body. A mirror keeps its current root.
                if (!NavMesh.SamplePosition(bodies[0].position, out var hit, 3f, NavMesh.AllAreas)) return;
                root = hit.position;
            }
            StopBodies();
            // World poses are saved before the root moves and written back afterwards, so the
            // bones stay still in the world while the root jumps.
            var positions = bones.Select(t => t.position).ToArray();
            var rotations = bones.Select(t => t.rotation).ToArray();
            transform.position = root;
            for (var i = 0; i < bones.Length; i++) bones[i].SetPositionAndRotation(positions[i], rotations[i]);
            // The fallen local pose is stored, then the bones reset to the bind pose so the
            // animator evaluates from a clean rig. LateUpdate blends from the stored pose.
            for (var i = 0; i < bones.Length; i++)
            {
                fallenPositions[i] = bones[i].localPosition;
                fallenRotations[i] = bones[i].localRotation;
                bones[i].localPosition = initialPositions[i];
                bones[i].localRotation = initialRotations[i];
            }
            animator.enabled = true;
            animator.SetFloat("Speed", 0f);
            animator.Update(0f);
            Recovering = true;
            elapsed = 0f;
        }

        private void LateUpdate()
        {
            if (!Active) return;
            if (Recovering)
            {
                // The animator object itself is held at its rest local transform, so only the
                // bones below it blend.
                bones[0].localPosition = initialPositions[0];
                bones[0].localRotation = initialRotations[0];
                // SmoothStep eases the weight in and out. With recoverySeconds 0.65, elapsed
                // 0.1625 gives t = 0.25 and w ≈ 0.156, and elapsed 0.325 gives w = 0.5.
                var w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / recoverySeconds));
                for (var i = 0; i < bones.Length; i++)
                {
                    bones[i].localPosition = Vector3.Lerp(fallenPositions[i], bones[i].localPosition, w);
                    bones[i].localRotation = Quaternion.Slerp(fallenRotations[i], bones[i].localRotation, w);
                }
            }
            else if (!Simulating && remotePositions != null)
            {
                // Followers ease their bodies toward the last received ragdoll pose.
                var amount = 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime);
                // Exponential easing that does not depend on frame rate: at 60 fps each frame
                // closes about 31% of the remaining gap, since 1 - e^(-22/60) ≈ 0.31.
                for (var i = 0; i < bodies.Count; i++)
                    bodies[i].transform.SetPositionAndRotation(
                        Vector3.Lerp(bodies[i].position, remotePositions[i], amount),
                        Quaternion.Slerp(bodies[i].rotation, remoteRotations[i], amount));
            }
        }

        /// <summary>
        /// World poses of the bodies in Add order. An inactive ragdoll yields empty arrays, which
        /// Apply's length check rejects.
        /// </summary>
        public void Capture(out Vector3[] positions, out Quaternion[] rotations)
        {
            positions = Active ? bodies.Select(b => b.position).ToArray() : Array.Empty<Vector3>();
            rotations = Active ? bodies.Select(b => b.rotation).ToArray() : Array.Empty<Quaternion>();
        }

        public void Apply(bool fallen, Vector3[] positions, Quaternion[] rotations)
        {
            Initialize();
            // A fallen message is mirrored only when both arrays hold exactly one entry per body,
            // 11 with the bones added here. Otherwise it does nothing.
            if (fallen && positions != null && rotations != null && positions.Length == bodies.Count && rotations.Length == bodies.Count)
            {
                // The first fallen message has the same effects as Fall, except the bodies stay
                // kinematic with colliders off and snap straight to the received pose.
                if (!Active)
                {
                    Active = true;
                    Recovering = Simulating = false;
                    elapsed = 0f;
                    FallCount++;
                    animator.enabled = false;
                    standingCollider.enabled = false;
                    dog.barkSource.Stop();
                    dog.growlSource.Stop();
                    if (whine != null) dog.barkSource.PlayOneShot(whine, 0.75f);
                    for (var i = 0; i < bodies.Count; i++) bodies[i].transform.SetPositionAndRotation(positions[i], rotations[i]);
                }
                // Later messages only replace the targets that LateUpdate eases toward. The arrays
                // are kept by reference.
                remotePositions = positions;
                remoteRotations = rotations;
            }
            else if (!fallen && Active && !Recovering)
            {
                // A standing message starts recovery once. Because Simulating is false here, the
                // root is not moved to the NavMesh.
                BeginRecovery();
            }
        }
    }
}
