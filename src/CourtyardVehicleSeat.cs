/*
 * Turns one seat's carRoot-local boarding and exit points into world positions, and builds pose
 * and eye positions from the seat's position and the car's forward direction. CanBoardFrom accepts
 * positions that lie on the boarding side of the car's root.
 */
using UnityEngine;

namespace ZenteTro
{
    /// <summary>Authored boarding and pose data for one seat on a vehicle.</summary>
    [DisallowMultipleComponent]
    public sealed class CourtyardVehicleSeat : MonoBehaviour
    {
        public Transform carRoot;
        public string seatName = "Водитель";
        public Vector3 boardingLocal;
        public Vector3 exitLocal;
        public Vector3 eyeOffset = new Vector3(0f, 0.68f, 0f);
        [Header("Editable vehicle pose")]
        public AnimationClip poseClip;
        [Tooltip("Pose origin offset in metres, relative to the seat and facing direction.")]
        public Vector3 poseOffset;

        public Vector3 BoardingPosition => carRoot.TransformPoint(boardingLocal);
        public Vector3 ExitPosition => carRoot.TransformPoint(exitLocal);
        public Quaternion Facing => Quaternion.LookRotation(carRoot.forward, Vector3.up);
        public Vector3 PoseOrigin => transform.position + Facing * poseOffset;
        public Vector3 EyePosition => PoseOrigin + Facing * eyeOffset;
        /// <summary>
        /// This is the horizontal direction from the seat to the boarding point, and it is zero
        /// when the two line up vertically.
        /// </summary>
        public Vector3 Outward => Vector3.ProjectOnPlane(BoardingPosition - transform.position, Vector3.up).normalized;

        /// <summary>
        /// The offset is measured from carRoot, not from the seat: a point 1 m out along Outward
        /// gives 1 &gt; .35, which is true.
        /// </summary>
        public bool CanBoardFrom(Vector3 position) => Vector3.Dot(position - carRoot.position, Outward) > .35f;
    }
}
