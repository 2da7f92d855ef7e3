/*
 * Makes a rigidbody object that players can hold, throw and drop, and that dogs react to. Take
 * turns the body kinematic and disables its colliders, remembering their enabled states; Release
 * or SetNetworkHeld restores them. MarkThrownBy opens a five-second window in which collisions
 * notify every active dog once per reaction kind. When CourtyardWorldSync marks this instance as a
 * mirror, local physics handling is skipped and the body stays kinematic.
 */
using ZenteTro.Multiplayer;
using UnityEngine;

namespace ZenteTro
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody))]
    public sealed class CourtyardPickupItem : MonoBehaviour
    {
        public string displayName = "Предмет";
        [Min(0.02f)] public float radius = 0.1f;

        public Rigidbody Body { get; private set; }
        public bool IsHeld { get; private set; }
        public Transform Thrower { get; private set; }
        /// <summary>
        /// True only for a free item within five seconds of a throw that recorded a thrower.
        /// </summary>
        public bool RecentlyThrown => !IsHeld && Time.time < thrownUntil && Thrower != null;

        private float thrownUntil;
        /// <summary>
        /// Dog ids already notified by this throw, kept in separate sets for indirect and direct
        /// reactions.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<uint> heardBy = new System.Collections.Generic.HashSet<uint>();
        private readonly System.Collections.Generic.HashSet<uint> hitDogs = new System.Collections.Generic.HashSet<uint>();
        private Collider[] colliders;
        private Renderer[] visuals;
        /// <summary>
        /// Each collider's enabled state saved by Take, so a release restores the original pattern
        /// instead of enabling every collider.
        /// </summary>
        private bool[] colliderStates;
        private Vector3 homePosition;
        private Quaternion homeRotation;

        public void MarkThrownBy(Transform player, Vector3 velocity)
        {
            // Slow throws record no thrower: a velocity of (1, 1, 0) has magnitude 1.41, so
            // RecentlyThrown stays false and no dog is notified.
            Thrower = velocity.magnitude >= 2f ? player : null;
            thrownUntil = Time.time + 5f;
            heardBy.Clear();
            hitDogs.Clear();
        }

        /// <summary>
        /// Returns true only the first time a given dog id is marked for that kind during the
        /// current throw, because HashSet.Add returns false for a duplicate.
        /// </summary>
        public bool MarkDogReaction(uint id, bool direct)
        {
            return direct ? hitDogs.Add(id) : heardBy.Add(id);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Mirrors skip this handler. The first contact point is used, or the item's own
            // position when the collision has no contacts.
            if (!RecentlyThrown || (CourtyardWorldSync.Instance != null && CourtyardWorldSync.Instance.IsMirror)) return;
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            CourtyardDog hitDog = collision.collider.GetComponentInParent<CourtyardDog>();
            foreach (var dog in CourtyardDog.Dogs)
                if (dog != null && dog.isActiveAndEnabled)
                    dog.ThrownImpact(this, point, collision.relativeVelocity.magnitude, hitDog == dog);
        }

        private void Awake()
        {
            Body = GetComponent<Rigidbody>();
            colliders = GetComponentsInChildren<Collider>();
            visuals = GetComponentsInChildren<Renderer>();
            colliderStates = new bool[colliders.Length];
            // The spawn pose is captured once and used as the reset target when the item falls out
            // of the world.
            homePosition = transform.position;
            homeRotation = transform.rotation;
        }

        private void Start()
        {
            if (!IsHeld) Body.Sleep();
        }

        private void FixedUpdate()
        {
            if (CourtyardWorldSync.Instance != null && CourtyardWorldSync.Instance.IsMirror) return;
            // A free item that drops below y = -8 is teleported back to its spawn pose and put to
            // sleep. Velocity is cleared only when the body is not kinematic.
            if (!IsHeld && transform.position.y < -8f)
            {
                if (!Body.isKinematic) Body.linearVelocity = Body.angularVelocity = Vector3.zero;
                Body.position = homePosition;
                Body.rotation = homeRotation;
                Body.Sleep();
            }
        }

        public void SetNetworkPhysics(bool mirror)
        {
            if (Body == null) Body = GetComponent<Rigidbody>();
            // The body stays kinematic while held or while mirrored; otherwise physics drives it.
            Body.isKinematic = mirror || IsHeld;
        }

        public void SetNetworkHeld(bool held, bool mirror)
        {
            if (held && !IsHeld) Take();
            else if (!held && IsHeld) { Show(true); for (int i=0;i<colliders.Length;i++) colliders[i].enabled = colliderStates[i]; IsHeld = false; }
            SetNetworkPhysics(mirror);
        }

        /// <summary>
        /// Returns false if the item is already held. Visibility is not changed here; callers use
        /// Show for that.
        /// </summary>
        public bool Take()
        {
            if (IsHeld) return false;
            IsHeld = true;
            Thrower = null;
            if (!Body.isKinematic) Body.linearVelocity = Body.angularVelocity = Vector3.zero;
            Body.isKinematic = true;
            for (int i = 0; i < colliders.Length; i++)
            {
                colliderStates[i] = colliders[i].enabled;
                colliders[i].enabled = false;
            }
            return true;
        }

        public void Show(bool visible)
        {
            foreach (var visual in visuals) if (visual != null) visual.forceRenderingOff = !visible;
        }

        public void Release(Vector3 position, Vector3 velocity, Vector3 spin)
        {
            var sync = CourtyardWorldSync.Instance;
            // In a networked game, outside of sync.Applying, a release only sends a request to the
            // server, and only when the local client owns the item. Otherwise it is applied
            // locally below.
            if (sync != null && sync.Networked && !sync.Applying)
            {
                int id = sync.ItemId(this);
                if (sync.ItemOwner(id) == sync.LocalId) sync.LocalActions?.ReleaseServerRpc(id, position, velocity, spin);
                return;
            }
            Show(true);
            Body.position = position;
            // Both the body and the transform are moved so the item is placed at once, before its
            // colliders come back on.
            transform.position = position;
            for (int i = 0; i < colliders.Length; i++) colliders[i].enabled = colliderStates[i];
            Body.isKinematic = false;
            Body.linearVelocity = velocity;
            Body.angularVelocity = spin;
            IsHeld = false;
            Body.WakeUp();
        }
    }
}
