// Stand-in for Unity's NavMeshAgent: walks its straight path over the NavMesh rectangles at speed, with acceleration, braking and turning; agents move after the Update pass.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        Vector3[] corners;
        int cornerIndex;
        bool placed;
        Vector3 simulated, written;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        /// <summary>
        /// Only Reach reads height; radius is stored but nothing in this stub reads it, whereas
        /// Unity's agents use it to avoid other agents.
        /// </summary>
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity { get; private set; }
        /// <summary>
        /// Always false in this stub, because CalculatePath finishes at once; in Unity it stays
        /// true while a requested path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public bool isOnNavMesh => placed && enabled && gameObject.activeInHierarchy;
        public bool hasPath => corners != null;
        /// <summary>Distance left along the path's corners; 0 without a path.</summary>
        public float remainingDistance
        {
            get
            {
                if (corners == null) return 0;
                float d = Vector3.Distance(simulated, corners[Math.Min(cornerIndex, corners.Length - 1)]);
                for (int i = cornerIndex; i < corners.Length - 1; i++) d += Vector3.Distance(corners[i], corners[i + 1]);
                return d;
            }
        }

        Vector3 Feet => transform.position - Vector3.up * baseOffset;
        float Reach => Math.Max(height, 1f);

        void OnEnable() => Place(Feet);
        void OnDisable() { placed = false; corners = null; velocity = desiredVelocity = Vector3.zero; }

        /// <summary>Puts the agent on the nearest rectangle within its height; off the mesh it stays unplaced (isOnNavMesh false).</summary>
        bool Place(Vector3 position)
        {
            placed = NavMesh.Nearest(position, Reach, out Vector3 p, out _) != null;
            if (!placed) { Debug.LogWarning("Failed to create agent because it is not close enough to the NavMesh"); return false; }
            simulated = p;
            velocity = desiredVelocity = Vector3.zero;
            if (updatePosition) { transform.position = p + Vector3.up * baseOffset; written = transform.position; }
            else written = transform.position;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh) { path.ClearCorners(); return false; }
            return NavMesh.CalculatePath(simulated, targetPosition, areaMask, path);
        }

        /// <summary>Computes a path to the target (complete or partial) and follows it.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(simulated, target, areaMask, p)) return false;
            return SetPath(p);
        }

        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path == null || path.points.Length == 0 || path.status == NavMeshPathStatus.PathInvalid) return false;
            corners = (Vector3[])path.points.Clone();
            cornerIndex = corners.Length > 1 ? 1 : 0;
            return true;
        }

        public void ResetPath() { corners = null; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => EngineLoop.AfterUpdate += StepAll;

        static void StepAll(float dt)
        {
            if (dt <= 0) return;
            var agents = new List<NavMeshAgent>();
            foreach (NavMeshAgent a in EngineLoop.All<NavMeshAgent>()) if (a != null && a.isActiveAndEnabled && a.placed) agents.Add(a);
            foreach (NavMeshAgent a in agents) a.Step(dt);
        }

        void Step(float dt)
        {
            // A transform moved by someone else takes the agent with it.
            if (updatePosition && (transform.position - written).sqrMagnitude > 1e-8f) simulated = Feet;
            NavMesh.Area area = NavMesh.Nearest(simulated, Reach, out Vector3 on, out _);
            if (area == null) { placed = false; corners = null; velocity = desiredVelocity = Vector3.zero; return; }
            simulated = on;

            Vector3 desired = Vector3.zero;
            if (corners != null && !isStopped)
            {
                while (cornerIndex < corners.Length - 1 && Vector3.Distance(simulated, corners[cornerIndex]) < 0.01f) cornerIndex++;
                float left = remainingDistance;
                Vector3 to = corners[cornerIndex] - simulated;
                if (left > stoppingDistance && to.magnitude > 1e-4f)
                {
                    float wanted = speed;
                    if (autoBraking) wanted = Math.Min(wanted, (float)Math.Sqrt(2 * acceleration * Math.Max(0, left - stoppingDistance)));
                    desired = to.normalized * wanted;
                }
            }
            desiredVelocity = desired;
            // Velocity changes here only toward the desired direction at the acceleration rate,
            // and nothing steers around other agents, unlike Unity's obstacle avoidance.
            velocity = Vector3.MoveTowards(velocity, desired, acceleration * dt);
            Vector3 step = velocity * dt;
            if (corners != null && !isStopped && cornerIndex == corners.Length - 1)
            {
                Vector3 to = corners[cornerIndex] - simulated;
                // Reaching the end of the path (rather than passing it) finishes the path.
                if (to.magnitude <= step.magnitude + 1e-3f && Vector3.Dot(step, to) > 0 || to.magnitude < 1e-3f)
                {
                    step = to;
                    if (autoBraking) velocity = Vector3.zero;
                    ResetPath();
                }
            }
            simulated = area.Project(simulated + step);
            if (updatePosition) { transform.position = simulated + Vector3.up * baseOffset; written = transform.position; }
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
