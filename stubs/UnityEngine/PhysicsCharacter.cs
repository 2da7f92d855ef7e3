// Stand-in for Unity's CharacterController: an upright capsule (queried as its box) that Move()s, stops at walls without sliding, steps up small ledges and stands on the collider below it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, CollidedSides = 1, Above = 2, CollidedAbove = 2, Below = 4, CollidedBelow = 4 }

    /// <summary>Sent as OnControllerColliderHit(hit) to the controller's object for each collider a Move touched.</summary>
    public partial class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public float moveLength { get; internal set; }
    }

    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// skinWidth and slopeLimit are stored but never read by Move. Here the box stops 0.001
        /// short of an obstacle, and anything higher than stepOffset blocks like a wall whatever
        /// its slope. Unity keeps a skin gap and refuses to climb slopes steeper than slopeLimit.
        /// </summary>
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        /// <summary>The capsule stays upright whatever the rotation; its centre follows the transform.</summary>
        internal override void WorldBox(out Vector3 min, out Vector3 max)
        {
            Vector3 s = transform.lossyScale;
            float r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float h = Math.Max(Math.Abs(height * s.y), 2 * r);
            Vector3 c = transform.TransformPoint(center), e = new Vector3(r, h * 0.5f, r);
            min = c - e; max = c + e;
        }

        List<Collider> Obstacles()
        {
            var list = new List<Collider>();
            foreach (Collider c in EngineLoop.All<Collider>())
            {
                if (!Physics.Usable(c) || c.isTrigger || ReferenceEquals(c, this) || c.transform.IsChildOf(transform) || Physics.GetIgnoreCollision(this, c)) continue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Moves by <paramref name="motion"/>: first across (stopping at the first wall, stepping onto anything no higher than
        /// stepOffset), then up or down (standing on the first collider below: isGrounded).
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy || motion.magnitude < minMoveDistance) return CollisionFlags.None;
            var flags = CollisionFlags.None;
            var hits = new List<(Collider, Vector3)>();
            Vector3 start = transform.position, offset = Vector3.zero;
            WorldBox(out var min, out var max);
            List<Collider> obstacles = Obstacles();

            Vector3 across = new Vector3(motion.x, 0, motion.z);
            if (across.sqrMagnitude > 0)
            {
                float feet = min.y, best = 2;
                Collider wall = null; Vector3 wallNormal = Vector3.zero;
                foreach (Collider c in obstacles)
                {
                    c.WorldBox(out var omin, out var omax);
                    if (omax.y <= feet + stepOffset) continue;
                    if (PhysicsMath.SweepBox(min, max, across, omin, omax, out float t, out Vector3 n) && t < best) { best = t; wall = c; wallNormal = n; }
                }
                if (wall != null)
                {
                    offset = across * Math.Max(0, best - 0.001f / across.magnitude);
                    flags |= CollisionFlags.Sides;
                    hits.Add((wall, wallNormal));
                }
                else offset = across;
                // Step up onto the highest low obstacle under the new footprint.
                float lift = 0;
                foreach (Collider c in obstacles)
                {
                    c.WorldBox(out var omin, out var omax);
                    if (omax.y <= feet + 1e-4f || omax.y > feet + stepOffset) continue;
                    if (omin.x < max.x + offset.x && omax.x > min.x + offset.x && omin.z < max.z + offset.z && omax.z > min.z + offset.z && omin.y < max.y)
                        lift = Math.Max(lift, omax.y - feet + 0.001f);
                }
                offset.y += lift;
            }

            if (motion.y != 0)
            {
                Vector3 vertical = new Vector3(0, motion.y, 0);
                float best = 2; Collider floor = null; Vector3 floorNormal = Vector3.zero;
                foreach (Collider c in obstacles)
                {
                    c.WorldBox(out var omin, out var omax);
                    if (PhysicsMath.SweepBox(min + offset, max + offset, vertical, omin, omax, out float t, out Vector3 n) && t < best) { best = t; floor = c; floorNormal = n; }
                }
                if (floor != null)
                {
                    offset += vertical * Math.Max(0, best - 0.001f / Math.Abs(motion.y));
                    flags |= motion.y < 0 ? CollisionFlags.Below : CollisionFlags.Above;
                    hits.Add((floor, floorNormal));
                }
                else offset += vertical;
            }

            transform.position = start + offset;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            WorldBox(out min, out max);
            Vector3 centre = (min + max) * 0.5f;
            foreach (var (c, n) in hits)
            {
                var hit = new ControllerColliderHit { controller = this, collider = c, point = c.ClosestPoint(centre), normal = n, moveDirection = motion.normalized, moveLength = motion.magnitude };
                gameObject.SendMessage("OnControllerColliderHit", hit, SendMessageOptions.DontRequireReceiver);
            }
            return flags;
        }
    }
}
