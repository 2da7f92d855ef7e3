/*
 * Turns a click of the left mouse button or the gamepad right shoulder into a half-second kick by
 * the local player. TryKick starts the kick and enforces the cooldown. LateUpdate then plays a
 * procedural leg swing and, 0.15 s in, resolves a single hit on the closest standing dog or
 * playing player in a cone ahead. With a networked player the hit goes to the server as an RPC.
 * Offline, the dog is kicked directly and an impact sound plays. nextKick, kickStarted and
 * delivered are the state that TryKick hands to LateUpdate, and OnGUI shows a prompt whenever
 * Nearest finds a target.
 */
using ZenteTro.Multiplayer;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro
{
    /// <summary>Kicks the nearest dog or player in front of the local player.</summary>
    [DefaultExecutionOrder(400)]
    public sealed class CourtyardDogKick : MonoBehaviour
    {
        /// <summary>
        /// The maximum distance to a target. Nearest also uses it as the starting best distance, so
        /// a target at exactly this range is excluded.
        /// </summary>
        public float range = 2.2f;
        public float cooldown = 1.1f;
        [Range(0f, 1f)] public float playerKnockdownChance = 0.45f;

        private CourtyardPlayerBinding binding;
        private CourtyardStumble stumble;
        private FirstPersonController motor;
        private CourtyardNetworkPlayer networkPlayer;
        private Animator animator;
        private CourtyardItemInteraction items;
        /// <summary>
        /// Update only accepts input when capture held on both the previous frame and this one. The
        /// press that captures the cursor therefore cannot also start a kick.
        /// </summary>
        private bool capturedLastFrame;
        /// <summary>
        /// The earliest Time.time at which another kick may start. For example, a kick at t = 3.0
        /// with a cooldown of 1.1 blocks new kicks until t = 4.1.
        /// </summary>
        private float nextKick;
        private float kickStarted = -10f;
        /// <summary>
        /// Set once the hit for the current swing has been resolved, so each swing strikes at most
        /// once.
        /// </summary>
        private bool delivered;

        public int ReceivedHits { get; private set; }

        /// <summary>
        /// Counts hits this player has taken and keeps the impact variant of the latest one.
        /// LastHurtVariant stays -1 until the first hit.
        /// </summary>
        public void RecordHit(int variant)
        {
            ReceivedHits++;
            LastHurtVariant = variant;
        }

        public int LastHurtVariant { get; private set; } = -1;
        public int KickCount { get; private set; }

        private void Awake()
        {
            binding = GetComponent<CourtyardPlayerBinding>();
            stumble = GetComponent<CourtyardStumble>();
            motor = GetComponent<FirstPersonController>();
            networkPlayer = GetComponent<CourtyardNetworkPlayer>();
            animator = GetComponentInChildren<Animator>();
            items = GetComponent<CourtyardItemInteraction>();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true offline (no network player) or when
        /// the player is spawned, owned here and in play.
        /// </summary>
        private bool Local => networkPlayer == null || networkPlayer.IsSpawned && networkPlayer.IsOwner && networkPlayer.Playing.Value;
        /// <summary>
        /// LateUpdate checks this every frame. Falling, sitting or leaving the ground mid-swing
        /// therefore stops both the pending hit and the leg animation.
        /// </summary>
        private bool CanKick => Local && !stumble.IsFallen && !motor.IsSeated && motor.Grounded;

        private void Update()
        {
            // An open menu that blocks input counts as not captured, so it also resets the
            // two-frame capture check.
            var capturedNow = binding.IsCaptured && !binding.MenuBlocksInput;
            var captureHeld = capturedLastFrame && capturedNow;
            capturedLastFrame = capturedNow;
            // Holding an item blocks kicking; the item test reads as "items exists and it holds
            // something".
            if (!CanKick || !captureHeld || items != null && items.HeldItem != null) return;

            var mouseKick = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
            var controllerKick = Gamepad.current != null && Gamepad.current.rightShoulder.wasPressedThisFrame;
            // TryKick rechecks the conditions and the cooldown, so a press here can still be
            // rejected without any feedback.
            if (mouseKick || controllerKick) TryKick();
        }

        public bool TryKick()
        {
            // The cooldown is measured from the start of the previous kick, not from its hit.
            if (!CanKick || items != null && items.HeldItem != null || Time.time < nextKick) return false;
            nextKick = Time.time + cooldown;
            // Starts the 0.5 s swing that LateUpdate plays. The starting value of -10 keeps
            // sinceKick far outside that window until the first kick.
            kickStarted = Time.time;
            // Clearing this lets LateUpdate resolve one new hit for this swing.
            delivered = false;
            KickCount++;
            return true;
        }

        private void LateUpdate()
        {
            if (!CanKick) return;

            // sinceKick stays outside the 0 to 0.5 s window except during a swing, so LateUpdate
            // does nothing between kicks.
            var sinceKick = Time.time - kickStarted;
            if (sinceKick < 0f || sinceKick > 0.5f) return;

            // The hit lands 0.15 s into the swing, once, and uses whatever target Nearest finds at
            // that moment.
            if (!delivered && sinceKick >= 0.15f)
            {
                delivered = true;
                var target = Nearest();
                if (target != null)
                {
                    var dog = target.GetComponent<CourtyardDog>();
                    // When networked the server resolves the hit: a dog is sent by NetworkId, and
                    // any other target must be a player whose OwnerClientId is sent.
                    if (networkPlayer != null)
                    {
                        var actions = GetComponent<CourtyardNetworkActions>();
                        if (dog != null) actions.KickDogServerRpc(dog.NetworkId);
                        else actions.KickPlayerServerRpc(target.GetComponent<CourtyardNetworkPlayer>().OwnerClientId);
                    }
                    else if (dog != null && dog.TryKick(transform))
                    {
                        // Offline, the sound only plays if the dog accepted the kick. It plays 0.4
                        // units above the dog, with an integer Random.Range variant from 0 up to
                        // ImpactVariants - 1.
                        CourtyardCombatAudio.Play(dog.transform.position + Vector3.up * 0.4f,
                            Random.Range(0, CourtyardCombatAudio.ImpactVariants));
                    }
                }
            }

            // A sine over 0 to π across 0.5 s: 0 at the start, 1 at 0.25 s and 0 again at 0.5 s.
            // At 0.125 s it is sin(π/4) ≈ 0.71.
            var swing = Mathf.Sin(Mathf.Clamp01(sinceKick / 0.5f) * Mathf.PI);
            var rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            var rightLower = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            var swingAxis = transform.right;
            // The rotations are layered on the pose the Animator produced this frame, about the
            // player's right axis, up to 65 degrees at the peak for the thigh.
            rightUpper.rotation = Quaternion.AngleAxis(-65f * swing, swingAxis) * rightUpper.rotation;
            // The knee term fades linearly to zero by 0.3 s, so the shin straightens during the
            // strike. At 0.15 s, swing = sin(0.3π) ≈ 0.81 and the fade factor is 0.5, giving about
            // 14 degrees.
            rightLower.rotation = Quaternion.AngleAxis(35f * swing * (1f - Mathf.Clamp01(sinceKick / 0.3f)), swingAxis) * rightLower.rotation;
        }

        /// <summary>
        /// Dogs and players share one bestDistance, so the single closest valid target wins. The
        /// dot product must exceed 0.15, which is within about 81 degrees of forward. A zero offset
        /// normalises to zero and is skipped. Returns null when nothing qualifies.
        /// </summary>
        private Transform Nearest()
        {
            Transform best = null;
            var bestDistance = range;
            foreach (var dog in CourtyardDog.Dogs)
            {
                if (dog == null || !dog.isActiveAndEnabled || dog.IsDown) continue;
                var offset = dog.transform.position - transform.position;
                var distance = offset.magnitude;
                if (distance >= bestDistance || Vector3.Dot(transform.forward, offset.normalized) <= 0.15f) continue;
                bestDistance = distance;
                best = dog.transform;
            }

            foreach (var player in CourtyardNetworkPlayer.Players)
            {
                // The local player's own network object is skipped, as are players not in play and
                // players shown as fallen.
                if (player == null || player == networkPlayer || !player.Playing.Value || player.ReplicatedFallen) continue;
                var offset = player.transform.position - transform.position;
                var distance = offset.magnitude;
                if (distance >= bestDistance || Vector3.Dot(transform.forward, offset.normalized) <= 0.15f) continue;
                bestDistance = distance;
                best = player.transform;
            }
            return best;
        }

        private void OnGUI()
        {
            if (!CanKick || !binding.IsCaptured || binding.MenuBlocksInput) return;
            if (items != null && items.HeldItem != null) return;
            // Nearest runs again on every OnGUI event, so the prompt appears only while a kick
            // would have a target.
            if (Nearest() == null) return;
            GUI.Box(new Rect(Screen.width * 0.5f - 130f, Screen.height - 140f, 260f, 30f), "ЛКМ / RB — пнуть");
        }
    }
}
