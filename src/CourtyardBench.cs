/*
 * Manages a bench of up to three seats laid out along its local Z axis and records which player
 * holds each seat. While enabled, the bench is listed in the static Active set. A seat counts as
 * free only if it is in range, has no local occupant and, when a CourtyardWorldSync instance
 * exists, that instance also reports it free. Disabling the bench makes every seated player leave.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenteTro
{
    [DisallowMultipleComponent]
    public sealed class CourtyardBench : MonoBehaviour
    {
        public const int Capacity = 3;
        public Vector3 seatCenter = new Vector3(-0.08f, 0.04f, 0f);
        public float spacing = 0.64f;
        /// <summary>
        /// Seats at or above seatCount are never free or claimable.
        /// </summary>
        [Range(1, Capacity)] public int seatCount = Capacity;
        public CourtyardPlaygroundRide ride;
        public CourtyardVehicleSeat vehicleSeat;

        public Vector3 Forward { get { return transform.right; } }
        public Quaternion Facing { get { return Quaternion.LookRotation(Forward, transform.up); } }
        public Vector3 SeatPosition(int index)
        {
            // Index 1 is the middle seat. With a spacing of 0.64, index 0 sits 0.64 behind
            // seatCenter on local Z and index 2 sits 0.64 ahead of it, before the point is
            // converted to world space.
            return transform.TransformPoint(seatCenter + Vector3.forward * ((index - 1) * spacing));
        }
        public bool IsFree(int index)
        {
            return index >= 0 && index < seatCount && occupants[index] == null && (ZenteTro.Multiplayer.CourtyardWorldSync.Instance == null || ZenteTro.Multiplayer.CourtyardWorldSync.Instance.SeatFree(this, index));
        }
        public Vector3 BoardingPosition(int index)
        {
            // The boarding point is chosen in this order: the vehicle seat, then the ride's
            // boarding point, then the seat position itself.
            if (vehicleSeat != null)
            {
                return vehicleSeat.BoardingPosition;
            }
            return ride != null && ride.boardingPoint != null ? ride.boardingPoint.position : SeatPosition(index);
        }
        /// <summary>
        /// Loops over the full Capacity, but IsFree rejects any index past seatCount.
        /// </summary>
        public int FreeCount { get { int n = 0; for (int i = 0; i < Capacity; i++) if (IsFree(i)) n++; return n; } }
        internal bool TryClaim(int index, CourtyardBenchInteraction player)
        {
            if (!isActiveAndEnabled || player == null || player.IsSeated || !IsFree(index)) return false;
            return ClaimReserved(index, player);
        }

        internal bool ClaimReserved(int index, CourtyardBenchInteraction player)
        {
            // Unlike TryClaim, this skips the world-sync check and only tests local occupancy.
            if (!isActiveAndEnabled || player == null || player.IsSeated || index < 0 || index >= seatCount || occupants[index] != null) return false;
            // A player can hold at most one seat on this bench.
            for (int i = 0; i < Capacity; i++) if (occupants[i] == player) return false;
            occupants[index] = player; return true;
        }

        internal void Release(CourtyardBenchInteraction player)
        {
            // Clears every slot that holds the player. If the player is not seated here, it does
            // nothing.
            for (int i = 0; i < Capacity; i++) if (occupants[i] == player) occupants[i] = null;
        }

        public static readonly HashSet<CourtyardBench> Active = new HashSet<CourtyardBench>();
        private readonly CourtyardBenchInteraction[] occupants = new CourtyardBenchInteraction[Capacity];

        private void OnEnable()
        {
            Active.Add(this);
        }

        private void OnDisable()
        {
            Active.Remove(this);
            for (int i = 0; i < Capacity; i++)
            {
                if (occupants[i] != null) occupants[i].LeaveSeat(true);
            }
        }
    }
}
