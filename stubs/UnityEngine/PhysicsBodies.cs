// Stand-in for Unity's rigid bodies (Rigidbody, ForceMode, Collision, ContactPoint, joints): gravity, damping and velocity are integrated each physics step; a body stops on the first collider on its path and both get OnCollisionEnter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public partial struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        /// <summary>Points from the other collider towards this one.</summary>
        public Vector3 normal { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    /// <summary>What OnCollisionEnter receives: the other collider and body, one contact, the relative velocity and the impulse.</summary>
    public partial class Collision
    {
        internal ContactPoint[] points = Array.Empty<ContactPoint>();
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => points.Length;
        public ContactPoint GetContact(int index) => points[index];
    }

    public partial class Rigidbody : Component
    {
        bool kinematic, sleeping;
        int restSteps;
        Vector3 v, w, force, torque, accel, angularAccel, com;
        bool customCom;

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic
        {
            get => kinematic;
            set { if (kinematic == value) return; kinematic = value; if (value) PhysicsWorld.Forget(this); else WakeUp(); }
        }
        public Vector3 linearVelocity { get => v; set { v = value; if (value.sqrMagnitude > 0) WakeUp(); } }
        public Vector3 angularVelocity { get => w; set { w = value; if (value.sqrMagnitude > 0) WakeUp(); } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// Stored but never read: this stub sweeps the move of every body that has colliders,
        /// whereas Unity does no continuous sweep in Discrete mode and sweeps only in the
        /// Continuous modes.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float sleepThreshold { get; set; } = 0.005f;

        /// <summary>Local centre of mass: the centre of the body's colliders unless set.</summary>
        public Vector3 centerOfMass
        {
            get
            {
                if (customCom) return com;
                // Unity derives the centre of mass from the shapes of the attached colliders. This
                // stub instead takes the centre of their combined world bounding box, so an
                // L-shaped or uneven body gets a different centre here.
                return Box(out var min, out var max) ? transform.InverseTransformPoint((min + max) * 0.5f) : Vector3.zero;
            }
            set { com = value; customCom = true; }
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// Writing position or rotation here moves the transform at once. In Unity the Rigidbody
        /// setters teleport the body, and the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void Sleep() { sleeping = true; v = w = force = torque = accel = angularAccel = Vector3.zero; }
        public void WakeUp() { sleeping = false; restSteps = 0; }
        public bool IsSleeping() => sleeping;

        /// <summary>The force also turns the body about its centre of mass.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
            => Apply(force, Vector3.Cross(position - worldCenterOfMass, force), mode);

        void Apply(Vector3 f, Vector3 t, ForceMode mode)
        {
            if (kinematic) return;
            float m = Math.Max(mass, 1e-6f);
            switch (mode)
            {
                case ForceMode.Force: force += f; torque += t; break;
                case ForceMode.Acceleration: accel += f; angularAccel += t; break;
                case ForceMode.Impulse: v += f / m; w += t / Inertia(); break;
                case ForceMode.VelocityChange: v += f; w += t; break;
            }
            WakeUp();
        }

        internal List<Collider> OwnColliders()
        {
            var list = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (Physics.Usable(c) && !c.isTrigger && c.attachedRigidbody == this) list.Add(c);
            return list;
        }

        bool Box(out Vector3 min, out Vector3 max) => PhysicsWorld.Union(OwnColliders(), out min, out max);

        float Radius() => Box(out var min, out var max) ? Math.Max(0.05f, ((max - min).x + (max - min).y + (max - min).z) / 6f) : 0.25f;
        /// <summary>
        /// Every body is treated as a solid sphere (0.4·m·r²). Its radius is the mean half-extent
        /// of its collider box, at least 0.05, or 0.25 with no colliders. Unity instead uses a
        /// per-axis inertia tensor computed from the colliders, so here spin responds the same
        /// about every axis.
        /// </summary>
        float Inertia() { float r = Radius(); return Math.Max(1e-6f, 0.4f * Math.Max(mass, 1e-6f) * r * r); }

        static Vector3 Freeze(Vector3 value, RigidbodyConstraints c, int shift)
        {
            if (((int)c & (2 << shift)) != 0) value.x = 0;
            if (((int)c & (4 << shift)) != 0) value.y = 0;
            if (((int)c & (8 << shift)) != 0) value.z = 0;
            return value;
        }

        /// <summary>One step of a dynamic body: forces, damping, a swept move that stops at the first collider (sliding with friction), then rotation.</summary>
        internal void Simulate(float dt, List<Collider> mine, List<Collider> solid, Dictionary<Collider, Rigidbody> owner, List<(GameObject, Collision)> events, HashSet<Collider> before)
        {
            float m = Math.Max(mass, 1e-6f);
            v += ((useGravity ? Physics.gravity : Vector3.zero) + force / m + accel) * dt;
            w += (torque / Inertia() + angularAccel) * dt;
            force = torque = accel = angularAccel = Vector3.zero;
            v *= Math.Clamp(1f - linearDamping * dt, 0f, 1f);
            w *= Math.Clamp(1f - angularDamping * dt, 0f, 1f);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if (v.magnitude > maxLinearVelocity) v = v.normalized * maxLinearVelocity;
            v = Freeze(v, constraints, 0);
            w = Freeze(w, constraints, 3);

            var touched = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
            Vector3 moved = Vector3.zero;
            if (mine.Count > 0 && detectCollisions && PhysicsWorld.Union(mine, out var min, out var max))
            {
                float left = dt, radius = Radius();
                for (int iteration = 0; iteration < 4 && left > 0; iteration++)
                {
                    Vector3 delta = v * left;
                    if (delta.sqrMagnitude < 1e-14f) break;
                    float best = 2; Collider hit = null; Vector3 n = Vector3.zero;
                    foreach (Collider c in solid)
                    {
                        if (Blocked(c, mine, owner)) continue;
                        c.WorldBox(out var omin, out var omax);
                        if (PhysicsMath.SweepBox(min + moved, max + moved, delta, omin, omax, out float t, out Vector3 normal) && t < best) { best = t; hit = c; n = normal; }
                    }
                    if (hit == null) { moved += delta; break; }
                    // Only this body's velocity changes at a hit: a struck dynamic body is not
                    // pushed and gets no share of the impulse. Unity's solver resolves both bodies
                    // together.
                    moved += delta * Math.Max(0, best - 0.001f / delta.magnitude);
                    left *= 1 - best;
                    Vector3 was = v;
                    float vn = Vector3.Dot(v, n), bounce = 0, push = 0;
                    PhysicsMaterial mineMat = mine[0].sharedMaterial, otherMat = hit.sharedMaterial;
                    if (vn < 0)
                    {
                        bounce = -vn < Physics.bounceThreshold ? 0 : ((mineMat != null ? mineMat.bounciness : 0) + (otherMat != null ? otherMat.bounciness : 0)) * 0.5f;
                        v -= n * (vn * (1 + bounce));
                        push = -vn * (1 + bounce);
                        float mu = ((mineMat != null ? mineMat.dynamicFriction : 0.6f) + (otherMat != null ? otherMat.dynamicFriction : 0.6f)) * 0.5f;
                        Vector3 tangent = v - n * Vector3.Dot(v, n);
                        float speed = tangent.magnitude, cut = mu * -vn;
                        if (speed > 0) v -= tangent * Math.Min(1f, cut / speed);
                        w = Vector3.MoveTowards(w, Vector3.zero, cut / radius);
                    }
                    // Only OnCollisionEnter events are built, each with a single contact point.
                    // Unity also sends OnCollisionStay while contact lasts and OnCollisionExit
                    // when it ends, and it can report several contact points per collision.
                    if (touched.Add(hit) && (before == null || !before.Contains(hit)))
                    {
                        owner.TryGetValue(hit, out Rigidbody other);
                        Vector3 otherV = other != null ? other.v : Vector3.zero;
                        Vector3 centre = (min + max) * 0.5f + moved;
                        Vector3 point = hit.ClosestPoint(centre);
                        Collider own = mine[0];
                        float near = float.PositiveInfinity;
                        foreach (Collider c in mine) { float d = (c.ClosestPoint(point) - point).sqrMagnitude; if (d < near) { near = d; own = c; } }
                        Vector3 impulse = n * (m * push);
                        var self = new Collision
                        {
                            collider = hit, rigidbody = other, relativeVelocity = otherV - was, impulse = impulse,
                            points = new[] { new ContactPoint { point = point, normal = n, impulse = impulse, thisCollider = own, otherCollider = hit } }
                        };
                        var theirs = new Collision
                        {
                            collider = own, rigidbody = this, relativeVelocity = was - otherV, impulse = -impulse,
                            points = new[] { new ContactPoint { point = point, normal = -n, impulse = -impulse, thisCollider = hit, otherCollider = own } }
                        };
                        events.Add((gameObject, self));
                        if (own.gameObject != gameObject) events.Add((own.gameObject, self));
                        events.Add((hit.gameObject, theirs));
                        if (other != null && other.gameObject != hit.gameObject) events.Add((other.gameObject, theirs));
                    }
                }
            }
            else moved = v * dt;

            Transform t0 = transform;
            Quaternion turned = t0.rotation;
            float spin = w.magnitude;
            if (spin > 1e-6f) turned = Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, w / spin) * turned;
            t0.SetPositionAndRotation(t0.position + moved, turned);

            // Resting in contact with almost no motion for ten steps puts the body to sleep.
            if (touched.Count > 0 && 0.5f * v.sqrMagnitude < sleepThreshold && 0.5f * w.sqrMagnitude * 0.1f < sleepThreshold) { if (++restSteps >= 10) Sleep(); }
            else restSteps = 0;
            PhysicsWorld.SetContacts(this, touched);
        }

        bool Blocked(Collider c, List<Collider> mine, Dictionary<Collider, Rigidbody> owner)
        {
            owner.TryGetValue(c, out Rigidbody other);
            if (ReferenceEquals(other, this)) return true;
            if (other != null && (!other.detectCollisions || Joint.Unlinked(this, other) || Joint.Unlinked(other, this))) return true;
            foreach (Collider own in mine) if (ReferenceEquals(own, c) || Physics.GetIgnoreCollision(own, c)) return true;
            return false;
        }
    }

    public partial struct SoftJointLimit { public float limit; }

    /// <summary>Joints keep the anchor of their body at the connected body's anchor after each physics step (projection).</summary>
    [RequireComponent(typeof(Rigidbody))]
    public partial class Joint : Component
    {
        Rigidbody connected;
        public Rigidbody connectedBody
        {
            get => connected;
            set
            {
                connected = value;
                if (autoConfigureConnectedAnchor && value != null) connectedAnchor = value.transform.InverseTransformPoint(transform.TransformPoint(anchor));
            }
        }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }

        /// <summary>True when a joint on a's object links it to b with collision between them off.</summary>
        internal static bool Unlinked(Rigidbody a, Rigidbody b)
        {
            foreach (Joint j in a.GetComponents<Joint>()) if (j != null && ReferenceEquals(j.connected, b) && !j.enableCollision) return true;
            return false;
        }
    }

    public partial class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        /// <summary>
        /// None of the twist, swing or projection settings is read: PhysicsWorld.Step snaps every
        /// joint alike. Unity's CharacterJoint lets the body swing and twist within these limits.
        /// </summary>
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    /// <summary>The physics step: every awake, non-kinematic body in the scene moves; then joints are projected and collision messages sent.</summary>
    internal static class PhysicsWorld
    {
        static readonly Dictionary<Rigidbody, HashSet<Collider>> contacts = new Dictionary<Rigidbody, HashSet<Collider>>(ReferenceEqualityComparer.Instance);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            EngineLoop.PhysicsStep += Step;
            EngineLoop.Resetting += () => { contacts.Clear(); Physics.ResetState(); };
        }

        internal static void Forget(Rigidbody body) => contacts.Remove(body);
        internal static void SetContacts(Rigidbody body, HashSet<Collider> touched) { if (touched.Count > 0) contacts[body] = touched; else contacts.Remove(body); }

        internal static bool Union(List<Collider> list, out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            bool any = false;
            foreach (Collider c in list)
            {
                c.WorldBox(out var a, out var b);
                if (!any) { min = a; max = b; any = true; } else { min = Vector3.Min(min, a); max = Vector3.Max(max, b); }
            }
            return any;
        }

        static int Depth(Transform t) { int d = 0; while ((t = t.parent) != null) d++; return d; }

        static void Step(float dt)
        {
            if (dt <= 0) return;
            var solid = new List<Collider>();
            var owner = new Dictionary<Collider, Rigidbody>(ReferenceEqualityComparer.Instance);
            var owned = new Dictionary<Rigidbody, List<Collider>>(ReferenceEqualityComparer.Instance);
            foreach (Collider c in EngineLoop.All<Collider>())
            {
                if (!Physics.Usable(c) || c.isTrigger) continue;
                solid.Add(c);
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null) continue;
                owner[c] = rb;
                if (!owned.TryGetValue(rb, out var l)) owned[rb] = l = new List<Collider>();
                l.Add(c);
            }
            var bodies = new List<Rigidbody>();
            foreach (Rigidbody b in EngineLoop.All<Rigidbody>())
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                if (b.isKinematic) { contacts.Remove(b); continue; }
                if (b.IsSleeping() && contacts.TryGetValue(b, out var held))
                    foreach (Collider c in held) if (!Physics.Usable(c)) { b.WakeUp(); break; }
                if (!b.IsSleeping()) bodies.Add(b);
            }
            foreach (Rigidbody gone in new List<Rigidbody>(contacts.Keys)) if (gone == null) contacts.Remove(gone);
            bodies.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            var poses = new (Vector3, Quaternion)[bodies.Count];
            for (int i = 0; i < bodies.Count; i++) poses[i] = (bodies[i].transform.position, bodies[i].transform.rotation);
            var events = new List<(GameObject, Collision)>();
            for (int i = 0; i < bodies.Count; i++)
            {
                // Bodies move parents first; each starts from its own pose before any parent body moved it.
                Rigidbody b = bodies[i];
                b.transform.SetPositionAndRotation(poses[i].Item1, poses[i].Item2);
                contacts.TryGetValue(b, out var before);
                b.Simulate(dt, owned.TryGetValue(b, out var mine) ? mine : new List<Collider>(), solid, owner, events, before);
            }
            var joints = new List<Joint>();
            foreach (Joint j in EngineLoop.All<Joint>()) if (j != null && j.gameObject.activeInHierarchy && j.connectedBody != null) joints.Add(j);
            joints.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (Joint j in joints)
            {
                Rigidbody body = j.GetComponent<Rigidbody>();
                if (body == null || body.isKinematic) continue;
                Vector3 gap = j.connectedBody.transform.TransformPoint(j.connectedAnchor) - j.transform.TransformPoint(j.anchor);
                if (gap.sqrMagnitude < 1e-12f) continue;
                // The body is moved straight onto the connected anchor and its velocity copied,
                // with its rotation left alone. Unity solves joints as constraints during the
                // simulation rather than snapping positions afterwards.
                j.transform.position += gap;
                if (!j.connectedBody.isKinematic) body.linearVelocity = j.connectedBody.linearVelocity;
            }
            foreach (var (target, collision) in events)
                if (target != null) target.SendMessage("OnCollisionEnter", collision, SendMessageOptions.DontRequireReceiver);
        }
    }

    public static partial class Physics
    {
        internal static void ResetState()
        {
            ignored.Clear();
            gravity = new Vector3(0, -9.81f, 0);
            queriesHitTriggers = true;
        }
    }
}
