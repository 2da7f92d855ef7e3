/*
 * Relays one player's interactions between the owning client and the server: taking and holding
 * items, sitting on benches and rides, vehicle lights, kicks at dogs and other players, dog bites,
 * and footstep and seed effects. Owner-side methods throttle on unscaled time and send server
 * RPCs. Server RPCs check state through the shared CourtyardWorldSync instance and answer with
 * client RPCs that apply results or play effects on the clients. Each throttle field belongs to
 * this one player object, so the limits apply per player. Sibling components are cached in Awake,
 * and most later calls assume they exist.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    [DefaultExecutionOrder(550)]
    public sealed partial class CourtyardNetworkActions : NetworkBehaviour
    {
        CourtyardWorldSync World => CourtyardWorldSync.Instance;
        CourtyardNetworkPlayer player;
        CourtyardItemInteraction items;
        CourtyardBenchInteraction seating;
        /// <summary>
        /// Each field is the unscaled time before which the matching action is dropped; nextRequest
        /// is shared by take and seat requests, so either one blocks the other for 0.25 s.
        /// </summary>
        float nextSend, nextRequest, nextServerStep, nextServerSeed, nextKick, nextVehicleLight;
        /// <summary>
        /// Index of the last hurt variant chosen on this instance, -1 until the first hit; it keeps
        /// the same variant from repeating twice in a row.
        /// </summary>
        int lastHurtVariant = -1;
        /// <summary>
        /// Server-side map from item id to the time this player last pushed that item, so repeated
        /// pushes on one item are limited while other items stay free.
        /// </summary>
        readonly Dictionary<int, float> lastPush = new();

        [ServerRpc]
        public void ToggleVehicleLightServerRpc(int id, bool instruments)
        {
            // A second toggle within 0.15 s of an accepted one is ignored.
            if (Time.unscaledTime < nextVehicleLight)
                return;
            nextVehicleLight = Time.unscaledTime + 0.15f;
            World.ToggleVehicleLight(this, id, instruments);
        }

        [ClientRpc]
        public void VehicleLightsClientRpc(byte[] states)
        {
            World.ApplyVehicleLights(states);
        }

        /// <summary>
        /// Yields -1 when the item component is missing or nothing is held, otherwise the world's
        /// id for the held item.
        /// </summary>
        public int HeldItemId => items && items.HeldItem
            ? World.ItemId(items.HeldItem)
            : -1;
        /// <summary>
        /// False when the player component is missing, the player is not playing, or the player is
        /// replicated as fallen.
        /// </summary>
        public bool CanInteract => player && player.Playing.Value && !player.ReplicatedFallen;
        void Awake()
        {
            player = GetComponent<CourtyardNetworkPlayer>();
            items = GetComponent<CourtyardItemInteraction>();
            seating = GetComponent<CourtyardBenchInteraction>();
        }
        /// <summary>
        /// Returns false without sending when this is not the owner, the object is not spawned, or
        /// the call comes within 0.25 s of the last take or seat request; true only means the
        /// request went out, and the answer comes back as TakeClientRpc or a notice.
        /// </summary>
        public bool RequestTake(CourtyardPickupItem item)
        {
            if (!IsOwner || !IsSpawned || Time.unscaledTime < nextRequest)
                return false;
            nextRequest = Time.unscaledTime + 0.25f;
            TakeServerRpc(World.ItemId(item));
            return true;
        }
        public bool RequestSeat(CourtyardBench bench, int seat)
        {
            if (!IsOwner || !IsSpawned || Time.unscaledTime < nextRequest)
                return false;
            nextRequest = Time.unscaledTime + 0.25f;
            SitServerRpc(World.BenchId(bench), seat);
            return true;
        }
        /// <summary>
        /// The owner sends at most once per 0.05 s (about 20 per second) the held item's pose and,
        /// when seated on a bench with a ride, a captured ride state.
        /// </summary>
        void LateUpdate()
        {
            if (!IsSpawned || !IsOwner || !player.Playing.Value || !World || Time.unscaledTime < nextSend)
                return;
            nextSend = Time.unscaledTime + 0.05f;
            if (items.HeldItem)
                HeldPoseServerRpc(World.ItemId(items.HeldItem),
                    items.HeldItem.transform.position,
                    items.HeldItem.transform.rotation);
            if (seating.IsSeated && seating.CurrentBench && seating.CurrentBench.ride)
                RideServerRpc(World.CaptureRide(World.RideId(seating.CurrentBench.ride)));
        }

        /// <summary>
        /// On success the captured item state is broadcast to all clients; on failure only the
        /// requester sees the notice, because NoticeClientRpc shows it only on the owner.
        /// </summary>
        [ServerRpc]
        void TakeServerRpc(int id)
        {
            if (World.TryTake(this, id))
                TakeClientRpc(World.CaptureItem(id));
            else
                NoticeClientRpc("Предмет уже занят или слишком далеко.");
        }
        /// <summary>
        /// Sent unreliably, so a lost pose is simply replaced by the next one 0.05 s later.
        /// </summary>
        [ServerRpc(Delivery = RpcDelivery.Unreliable)]
        void HeldPoseServerRpc(int id, Vector3 p, Quaternion q) =>
            World.OwnerHeldPose(this, id, p, q);
        [ServerRpc]
        public void ReleaseServerRpc(int id, Vector3 p, Vector3 v,
            Vector3 spin)
        {
            World.ReleaseItem(this, id, p, v, spin);
        }
        [ServerRpc]
        public void PushServerRpc(int id, Vector3 force)
        {
            // For example, pushes at 1.00 s and 1.05 s: the second is dropped, and one at 1.12 s
            // passes. The time is recorded only after ValidItem accepts the id, so invalid ids add
            // no entries.
            if (lastPush.TryGetValue(id, out var time) &&
                Time.unscaledTime - time < 0.1f)
                return;
            if (!World.ValidItem(id))
                return;
            lastPush[id] = Time.unscaledTime;
            World.Push(this, id, force);
        }
        [ServerRpc]
        void SitServerRpc(int id, int seat)
        {
            // The occupant sent to clients is this object's owner client id, which tells them who
            // holds the seat.
            if (World.TrySeat(this, id, seat))
                SeatClientRpc(id, seat, OwnerClientId);
            else NoticeClientRpc("Это место уже занято или недоступно.");
        }

        [ClientRpc] public void SeatClientRpc(int id, int seat, ulong occupant)
            => World.ApplySeat(id, seat, occupant);

        /// <summary>
        /// The server stands the player up by owner client id, with no bench or seat given.
        /// </summary>
        [ServerRpc] public void StandServerRpc() => World.Stand(OwnerClientId);
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void ItemsClientRpc(YardItemState[] states)
        {
            World.ApplyItems(states);
        }

        [ServerRpc]
        public void KickDogServerRpc(uint id)
        {
            // Refused while seated or holding an item; nextKick is shared with
            // KickPlayerServerRpc, so a dog kick also blocks a player kick for 1.1 s.
            if (!CanInteract || seating.IsSeated || World.HasItem(OwnerClientId) ||
                Time.unscaledTime < nextKick)
                return;
            nextKick = Time.unscaledTime + 1.1f;
            // The cooldown is already spent here, so a failed TryKick or an unknown id still costs
            // the full 1.1 s; the impact sound plays only on a successful kick.
            foreach (var dog in CourtyardDog.Dogs)
                if (dog != null && dog.NetworkId == id)
                {
                    if (dog.TryKick(transform))
                        ImpactClientRpc(dog.transform.position +
                            Vector3.up * 0.4f,
                            Random.Range(0, CourtyardCombatAudio.ImpactVariants));
                    return;
                }
        }

        [ServerRpc]
        public void KickPlayerServerRpc(ulong targetId)
        {
            if (!CanInteract || seating.IsSeated || World.HasItem(OwnerClientId) ||
                Time.unscaledTime < nextKick)
                return;
            nextKick = Time.unscaledTime + 1.1f;
            foreach (var target in CourtyardNetworkPlayer.Players)
            {
                // Skips entries that do not match the id, the kicker itself, and targets that are
                // not playing or are fallen.
                if (!target || target.OwnerClientId != targetId || target == player ||
                    !target.Playing.Value || target.ReplicatedFallen)
                    continue;
                var offset = target.transform.position - transform.position;
                // Reach is 2.35 m and the target must be roughly in front, with a cosine of at
                // least 0.1 (about 84 degrees off forward); failing either ends the kick with no
                // effect.
                if (offset.magnitude > 1.35f + 1f ||
                    Vector3.Dot(transform.forward, offset.normalized) < 0.1f)
                    return;
                // Casts from 0.8 m up toward the target on all layers; any hit not belonging to
                // the kicker or the target counts as blocking and cancels the kick.
                foreach (var hit in Physics.RaycastAll(
                    transform.position + Vector3.up * 0.8f, offset.normalized,
                    offset.magnitude, ~0, QueryTriggerInteraction.Ignore))
                    if (!hit.transform.IsChildOf(transform) &&
                        !hit.transform.IsChildOf(target.transform))
                        return;
                bool knockdown = Random.value < GetComponent<CourtyardDogKick>()
                    .playerKnockdownChance;
                int hurtVariants = CourtyardCombatAudio.HurtVariants;
                // Picks a variant other than the last: with 4 variants and a last of 2,
                // Random.Range(1, 4) gives 1 to 3, so (2 + 1..3) % 4 is 3, 0 or 1. On the first
                // hit (-1) the result is 0 to 2.
                int hurt = hurtVariants > 1
                    ? (lastHurtVariant + Random.Range(1, hurtVariants)) %
                      hurtVariants
                    : 0;
                lastHurtVariant = hurt;
                // The RPC goes through the target's own component, so the sound and knockdown act
                // on the target's object; the impulse is 3.8 along the direction from kicker to
                // target.
                target.GetComponent<CourtyardNetworkActions>()
                    .KickedClientRpc(offset.normalized * 3.8f, knockdown,
                        Random.Range(0, CourtyardCombatAudio.ImpactVariants),
                        hurt,
                        Random.Range(1.03f, 1.18f));
                return;
            }
        }

        [ClientRpc]
        void KickedClientRpc(Vector3 impulse, bool knockdown, int impact,
            int hurt, float pitch)
        {
            CourtyardCombatAudio.Play(transform.position + Vector3.up * 0.8f,
                impact, hurt, pitch);
            GetComponent<CourtyardDogKick>().RecordHit(hurt);
            // Sound and hit record run on every client, but only the target's owner applies the
            // knockdown, and only while still playing.
            if (IsOwner && knockdown && player.Playing.Value)
                GetComponent<CourtyardStumble>().TryKnockDown(impulse);
        }

        [ClientRpc]
        void ImpactClientRpc(Vector3 position, int impact)
        {
            // Plays only the impact, with hurt variant -1 and pitch 1.
            CourtyardCombatAudio.Play(position, impact, -1, 1f);
        }

        /// <summary>
        /// Server-only; a bite always asks for a knockdown and uses the same variant rotation as a
        /// player kick, based on this victim's lastHurtVariant.
        /// </summary>
        public void ApplyDogBite(Vector3 impulse)
        {
            if (!IsServer || !player.Playing.Value || player.ReplicatedFallen)
                return;
            int hurtVariants = CourtyardCombatAudio.HurtVariants;
            int hurt = hurtVariants > 1
                ? (lastHurtVariant + Random.Range(1, hurtVariants)) %
                  hurtVariants
                : 0;
            lastHurtVariant = hurt;
            KickedClientRpc(impulse, true,
                Random.Range(0, CourtyardCombatAudio.ImpactVariants),
                hurt,
                Random.Range(1.03f, 1.18f));
        }

        /// <summary>
        /// Broadcast to all clients, but only the owning client displays it.
        /// </summary>
        [ClientRpc] void NoticeClientRpc(string message)
        {
            if (IsOwner)
                CourtyardSession.Instance.ShowNotice(message);
        }
        /// <summary>
        /// Does nothing unless spawned and owned, so calls from non-owner copies are dropped
        /// silently.
        /// </summary>
        public void SendFootstep(Vector3 point, Vector3 normal,
            Vector3 direction, int surface, int side, float water,
            float volume, int variant, float pitch)
        {
            if (IsSpawned && IsOwner)
                StepServerRpc(point, normal, direction, surface, side,
                    water, volume, variant, pitch);
        }

        [ServerRpc(Delivery = RpcDelivery.Unreliable)]
        void StepServerRpc(Vector3 point, Vector3 normal, Vector3 direction,
            int surface, int side, float water, float volume, int variant,
            float pitch)
        {
            // Rejects non-finite values, points more than 3 m from the player, surfaces outside 0
            // to 8, and any step within 0.1 s of the last accepted one.
            if (!player.Playing.Value || Time.unscaledTime < nextServerStep ||
                !CourtyardWorldSync.Finite(point) ||
                Vector3.Distance(point, transform.position) > 3f ||
                !CourtyardWorldSync.Finite(normal) ||
                !CourtyardWorldSync.Finite(direction) ||
                surface < 0 || surface > 8 ||
                !float.IsFinite(water) || !float.IsFinite(volume) ||
                !float.IsFinite(pitch))
                return;
            nextServerStep = Time.unscaledTime + 0.1f;
            // Clamps before relaying: side to 0 or 1, water and volume to 0..1, pitch to 0.9..1.1;
            // variant passes through unchanged.
            StepClientRpc(point, normal.normalized,
                direction.normalized, surface,
                Mathf.Clamp(side, 0, 1), Mathf.Clamp01(water),
                Mathf.Clamp01(volume), variant, Mathf.Clamp(pitch,
                    0.9f, 1.1f));
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        void StepClientRpc(Vector3 point, Vector3 normal, Vector3 direction,
            int surface, int side, float water, float volume,
            int variant, float pitch)
        {
            // The owner, who sent the step, skips it; every other client plays it.
            if (!IsOwner)
                GetComponent<CourtyardFootsteps>().PlayNetworkStep(
                    point, normal, direction, surface, side, water,
                    volume, variant, pitch);
        }

        public void SendSeed(Vector3 point)
        {
            if (IsSpawned && IsOwner)
                SeedServerRpc(point);
        }

        [ServerRpc(Delivery = RpcDelivery.Unreliable)]
        void SeedServerRpc(Vector3 point)
        {
            // Accepted only while World reports a seat for this owner, within 3 m of the player,
            // and at least 0.1 s after the last accepted seed.
            if (!player.Playing.Value || !World.HasSeat(OwnerClientId) ||
                Time.unscaledTime < nextServerSeed ||
                !CourtyardWorldSync.Finite(point) ||
                Vector3.Distance(point, transform.position) > 3f)
                return;
            nextServerSeed = Time.unscaledTime + 0.1f;
            SeedClientRpc(point);
        }
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        void SeedClientRpc(Vector3 point)
        {
            // As with steps, the sending owner skips the echo and other clients emit the shell.
            if (!IsOwner)
                GetComponent<CourtyardSeatedPoses>()
                    .EmitNetworkShell(point);
        }
    }
}
