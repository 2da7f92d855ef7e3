// Stand-in for Unity's colliders (UnityEngine.Collider family, PhysicsMaterial, RaycastHit): each collider answers queries through its world-space bounds.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>Surface values of a collider; the name is free (Unity: PhysicsMaterial).</summary>
    public partial class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, bounciness;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        internal Collider hitCollider;
        public Collider collider => hitCollider;
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
    }

    /// <summary>Base of every collider. World bounds come from the transform (position, rotation, lossyScale).</summary>
    public abstract partial class Collider : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set { if (isEnabled && !value) Physics.ForgetIgnored(this); isEnabled = value; } }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space axis-aligned box of the shape.</summary>
        internal abstract void WorldBox(out Vector3 min, out Vector3 max);

        /// <summary>Nearest point of the bounds; a point inside is returned unchanged.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            WorldBox(out var min, out var max);
            // The nearest point is taken on the world axis-aligned bounds, so for a sphere, a
            // capsule or a rotated box it can lie off the real surface, unlike Unity, which
            // returns the nearest point on the collider's actual shape.
            return PhysicsMath.Clamp(position, min, max);
        }

        /// <summary>Ray against this collider only (a ray starting inside does not hit it).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            // The ray is tested against the world axis-aligned bounds rather than the real shape,
            // as Unity does, so it can hit the empty corners around a sphere, a capsule or a
            // rotated box.
            return PhysicsMath.RayCollider(this, ray.origin, ray.direction.normalized, 0, maxDistance, false, out hitInfo);
        }

        /// <summary>World box of a local-space box (center, half size) under this transform.</summary>
        internal void LocalBoxToWorld(Vector3 center, Vector3 half, out Vector3 min, out Vector3 max)
        {
            Transform t = transform;
            Vector3 c = t.TransformPoint(center);
            Vector3 ax = t.TransformVector(new Vector3(half.x, 0, 0)), ay = t.TransformVector(new Vector3(0, half.y, 0)), az = t.TransformVector(new Vector3(0, 0, half.z));
            Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            min = c - e; max = c + e;
        }

        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void WorldBox(out Vector3 min, out Vector3 max) => LocalBoxToWorld(center, size * 0.5f, out min, out max);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void WorldBox(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = Math.Abs(radius) * MaxAbs(transform.lossyScale);
            min = c - new Vector3(r, r, r); max = c + new Vector3(r, r, r);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override void WorldBox(out Vector3 min, out Vector3 max)
        {
            Vector3 s = transform.lossyScale;
            float sa = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float sr = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float r = Math.Abs(radius) * sr;
            float half = Math.Max(0, Math.Abs(height) * sa * 0.5f - r);
            Vector3 axis = direction == 0 ? transform.right : direction == 2 ? transform.forward : transform.up;
            Vector3 c = transform.TransformPoint(center), a = c + axis * half, b = c - axis * half;
            Vector3 rr = new Vector3(r, r, r);
            min = Vector3.Min(a, b) - rr; max = Vector3.Max(a, b) + rr;
        }
    }
}
