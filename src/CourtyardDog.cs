/*
 * Runs a navigating, networked dog that rests, sits, wanders, notices players, chases, growls,
 * bites, and can be kicked or hit into a ragdoll. On the authority (no session, no active network,
 * or the host), Update runs a 0.2 s Think loop that picks moods and destinations, and steers a
 * NavMeshAgent along a smoothed route built by SetDestination and advanced by AdvanceRoute. On
 * clients the agent is disabled and the dog follows snapshots that the host produces with Capture
 * and the client receives through ApplySnapshot and Apply, with short extrapolation. Both sides
 * fit the visual to the floor, drive the animator and growl, and open the jaw in LateUpdate from
 * bite and bark times on the shared clock. Each dog joins the static Dogs registry under a
 * NetworkId derived from its scene location.
 */
using System.Collections.Generic;
using ZenteTro.Multiplayer;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ZenteTro
{
    /// <summary>
    /// Awake reads the agent and ragdoll with GetComponent and uses them without null checks, so
    /// these components must be present.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(CourtyardDogRagdoll), typeof(CourtyardDogRestPose))]
    public sealed class CourtyardDog : MonoBehaviour
    {
        /// <summary>
        /// Returns the first dog registered in Awake, or null when no dog is registered.
        /// </summary>
        public static CourtyardDog Instance => Dogs.Count > 0 ? Dogs[0] : null;
        public static readonly List<CourtyardDog> Dogs = new List<CourtyardDog>();
        /// <summary>
        /// Clearing at subsystem registration runs before scenes load, so a static list that
        /// survives between play sessions starts empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRegistry() => Dogs.Clear();
        /// <summary>
        /// Reports false when no ragdoll reference exists, as well as when the ragdoll is inactive.
        /// </summary>
        public bool IsDown => ragdoll != null && ragdoll.Active;

        public Animator visual;
        public AudioSource barkSource;
        public AudioSource growlSource;
        public AudioClip[] barks;
        /// <summary>
        /// Used only when no patrol points are set, as the radius of random wander targets around
        /// the spawn position.
        /// </summary>
        [Min(5)] public float roamRadius = 24;
        [Tooltip("Optional world-space landmarks for this level. Leave empty to roam near the spawn point.")]
        public Vector3[] patrolPoints;
        [Header("Behaviour distances, metres")]
        public float noticeDistance = 9, loseDistance = 19, warningDistance = 2.6f;
        public float walkSpeed = 1.35f, runSpeed = 4.8f;
        [Header("Bites and thrown props")]
        public float biteDistance = 1.45f, biteCooldown = 4.5f, noiseDistance = 7;
        /// <summary>
        /// Chance, rolled once per qualifying direct hit, that the dog falls over.
        /// </summary>
        [Range(0, 1)] public float thrownKnockdownChance = 0.45f;
        public float minimumImpactSpeed = 2.7f;
        public int BiteCount { get; private set; }
        public int ProvocationCount { get; private set; }
        public float GroundVisualHeight => groundOffset;

        public DogMood Mood { get; private set; } = DogMood.Rest;
        public uint BarkCount { get; private set; }
        public int HeardBarks { get; private set; }
        public bool OnNavigation => agent != null && agent.enabled && agent.isOnNavMesh;
        /// <summary>
        /// The host reads the agent, while a client reports the velocity carried by the last
        /// snapshot.
        /// </summary>
        public Vector3 Velocity => Authority && OnNavigation ? agent.velocity : mirror.velocity;
        public float GrowlVolume => growlSource != null ? growlSource.volume : 0;
        public bool HasPath => OnNavigation && agent.hasPath;

        /// <summary>
        /// Spawn position, captured once in Awake, and the centre of random wandering.
        /// </summary>
        Vector3 home;
        CourtyardDogRagdoll ragdoll;
        Transform jaw;
        float groundOffset;
        NavMeshAgent agent;
        Transform target;
        NavMeshPath path;
        /// <summary>
        /// Shared by the floor probe and CanSee; CanSee treats a completely filled buffer as
        /// blocked.
        /// </summary>
        readonly RaycastHit[] sightHits = new RaycastHit[32];
        /// <summary>
        /// Smoothed waypoints from SetDestination; the agent is sent to route[routeIndex] one point
        /// at a time.
        /// </summary>
        readonly List<Vector3> route = new List<Vector3>(64);
        readonly List<Vector3> curve = new List<Vector3>(10);
        int routeIndex;
        /// <summary>
        /// NavMesh-sampled end of the last route, compared with the target position to decide
        /// whether to repath.
        /// </summary>
        Vector3 routeEnd;
        float routeRefreshAt;
        /// <summary>
        /// Timers are in Time.time seconds, except that bites and barks use the shared clock.
        /// </summary>
        float nextThink, nextPath, nextBark, restUntil, lastSeen, chaseStarted;
        float ignoreUntil, mirrorAt;
        float turnVelocity, cruiseSpeed, nextProgressCheck, stalledFor;
        Vector3 progressPosition;
        float nextBite, warningUntil, standUntil;
        /// <summary>
        /// Shared-clock moment the current bite lands, 0.45 s after it starts; it is replicated so
        /// clients animate the jaw in step.
        /// </summary>
        double biteTime;
        public uint NetworkId { get; private set; }
        /// <summary>
        /// OwnerClientId of a networked target, or Nobody for no target or a non-networked scene
        /// player.
        /// </summary>
        public ulong TargetId { get; private set; } = CourtyardWorldSync.Nobody;
        bool wasDown;
        /// <summary>
        /// Only the authority simulates behaviour; everyone else mirrors snapshots.
        /// </summary>
        bool Authority => CourtyardSession.Instance == null || !CourtyardSession.Instance.IsNetworkActive || CourtyardSession.Instance.IsHost;
        bool InGame => CourtyardSession.Instance == null || CourtyardSession.Instance.InGame;

        /// <summary>
        /// Falls back to local time when no world sync exists.
        /// </summary>
        double SharedTime => CourtyardWorldSync.Instance != null ? CourtyardWorldSync.Instance.SharedTime : Time.timeAsDouble;

        /// <summary>
        /// Last accepted snapshot; mirrorAt is its unscaled arrival time, used for extrapolation
        /// and staleness checks.
        /// </summary>
        YardDogState mirror;
        /// <summary>
        /// revision rises with each Capture; receivedRevision makes Apply reject older or repeated
        /// snapshots.
        /// </summary>
        uint revision, receivedRevision;
        bool received;
        bool activeLastFrame;
        /// <summary>
        /// -1 means no patrol point chosen, which is also what random roaming around home stores.
        /// </summary>
        int patrolIndex = -1;
        bool warnedTarget;
        double barkTime;

        float barkBaseVolume;
        CourtyardExteriorAudio barkMix, growlMix;

        /// <summary>
        /// Captures the authored bark volume, so each later volume setting scales that base instead
        /// of compounding.
        /// </summary>
        void Awake()
        {
            barkBaseVolume = barkSource.volume;
            barkMix = CourtyardExteriorAudio.Attach(barkSource);
            growlMix = CourtyardExteriorAudio.Attach(growlSource);
            barkMix.Volume = barkBaseVolume * CourtyardAudioSettings.DogsVolume;
            home = transform.position;
            string scenePath = gameObject.scene.path;
            // Builds the id key from the scene path plus the sibling index of the dog and each
            // ancestor, dog first; for example "/3/0" for the fourth child of the first root
            // object.
            for (Transform node = transform; node != null; node = node.parent) scenePath += "/" + node.GetSiblingIndex();
            uint digest = 2166136261u;
            // An FNV-1a hash over those characters gives every peer loading the same scene the
            // same id without network spawning.
            foreach (char character in scenePath) digest = unchecked((digest ^ character) * 16777619u);
            NetworkId = digest;
            Dogs.Add(this);
            path = new NavMeshPath();
            ragdoll = GetComponent<CourtyardDogRagdoll>();
            // Match the jaw bone by its exact name.
            foreach (Transform node in visual.GetComponentsInChildren<Transform>()) if (node.name == "DEF-jaw") jaw = node;
            agent = GetComponent<NavMeshAgent>();
            // The agent stays off until Update finds a NavMesh point for it, and only the
            // authority turns it on.
            agent.enabled = false;
            // Rotation is set by SmoothMovement and by the target-facing code in Update instead.
            agent.updateRotation = false;
            agent.acceleration = 4.5f;
            agent.autoBraking = true;
            visual.applyRootMotion = false;
            // Keeps the animator evaluating when off screen, so the Speed and Turn parameters keep
            // updating.
            visual.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        /// <summary>
        /// Frame order: volume, game-state reset, ragdoll, authority simulation or client
        /// mirroring, then floor fit, animator, and growl for both sides.
        /// </summary>
        void Update()
        {
            barkMix.Volume = barkBaseVolume * CourtyardAudioSettings.DogsVolume;
            // Outside the game everything is silenced, and clearing activeLastFrame makes the next
            // in-game frame reset the dog.
            if (!InGame)
            {
                if (agent.enabled) agent.enabled = false;
                growlSource.Stop();
                barkSource.Stop();
                visual.SetFloat("Speed", 0);
                activeLastFrame = false;
                return;
            }
            // On the first in-game frame, received is cleared so a new session's snapshots are
            // accepted even if their revisions restart low.
            if (!activeLastFrame)
            {
                activeLastFrame = true;
                received = false;
                receivedRevision = 0;
                target = null;
                TargetId = CourtyardWorldSync.Nobody;
                Mood = DogMood.Rest;
                restUntil = Time.time + 1;
                nextThink = 0;
            }
            // While the ragdoll is active no movement or decisions run, and the growl is cut at
            // once instead of fading.
            if (ragdoll.Active)
            {
                if (agent.enabled) agent.enabled = false;
                growlSource.Stop();
                growlMix.Volume = 0;
                Mood = DogMood.Down;
                wasDown = true;
                return;
            }
            // On recovery the dog waits 1.2 s before it can bite, thinks and repaths immediately,
            // and refreshes lastSeen so Think does not drop the target for being unseen more than
            // 4 s while down.
            if (wasDown)
            {
                wasDown = false;
                nextBite = Time.time + 1.2f;
                nextPath = nextThink = 0;
                warningUntil = Time.time + .6f;
                lastSeen = Time.time;
                Mood = target != null ? DogMood.Chase : DogMood.Rest;
            }
            if (Authority)
            {
                // The dog is snapped to a NavMesh point within 3 m before the agent is enabled;
                // with none in range the agent stays off and this frame's remaining steps are
                // skipped.
                if (!agent.enabled && NavMesh.SamplePosition(transform.position, out NavMeshHit navHit, 3, NavMesh.AllAreas)) { transform.position = navHit.position; agent.enabled = true; }
                if (!OnNavigation) return;
                // Limits Think to at most five runs per second.
                if (Time.time >= nextThink) { nextThink = Time.time + .2f; Think(); }
                // Holds the dog in place while it stands up from sitting.
                if (Time.time < standUntil) agent.isStopped = true;
                AdvanceRoute();
                SmoothMovement();
                if (Time.time >= nextProgressCheck)
                {
                    nextProgressCheck = Time.time + 1;
                    float moved = Vector3.Distance(progressPosition, transform.position);
                    // stalledFor counts consecutive one-second checks with under 0.12 m of
                    // movement while a path is active, so the fifth such check forgets the target;
                    // it also ends a stuck wander.
                    stalledFor = !agent.isStopped && agent.hasPath && moved < .12f ? stalledFor + 1 : 0;
                    progressPosition = transform.position;
                    // A route that makes no progress for several seconds is
                    // abandoned so the dog does not stay stuck.
                    if (stalledFor > 4)
                    {
                        ForgetTarget();
                        stalledFor = 0;
                    }
                }
                // SmoothMovement does not rotate in Warn, so this turn at 240 degrees per second
                // keeps the dog facing its target during a standoff or bite.
                if ((Mood == DogMood.Warn || Mood == DogMood.Bite) && target != null)
                {
                    Vector3 look = target.position - transform.position; look.y = 0;
                    if (look.sqrMagnitude > .01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), 240 * Time.deltaTime);
                }
            }
            else
            {
                // On clients the transform is driven only by snapshots.
                if (agent.enabled) agent.enabled = false;
                if (received)
                {
                    // Extrapolate the host dog between two 10 Hz messages instead of exposing
                    // the full network interval as visible stepping on the client.
                    Vector3 predicted = mirror.position + mirror.velocity * Mathf.Min(Time.unscaledTime - mirrorAt, .1f);
                    // A frame-rate independent blend: at 60 fps it is about 0.23, so each frame
                    // closes roughly a quarter of the gap.
                    float blend = 1 - Mathf.Exp(-16 * Time.unscaledDeltaTime);
                    transform.SetPositionAndRotation(Vector3.Lerp(transform.position, predicted, blend), Quaternion.Slerp(transform.rotation, mirror.rotation, blend));
                }
            }
            // Probes from 0.7 m above the root down 1.3 m, finding surfaces between 0.7 m above
            // and 0.6 m below it.
            int floorHits = Physics.RaycastNonAlloc(transform.position + Vector3.up * .7f, Vector3.down, sightHits, 1.3f,
                ~0, QueryTriggerInteraction.Ignore);
            float ground = float.NegativeInfinity;
            for (int index = 0; index < floorHits; index++)
            {
                // Skips the dog's own colliders and surfaces whose normal.y is 0.7 or less, then
                // keeps the highest remaining hit.
                if (sightHits[index].transform.IsChildOf(transform) || sightHits[index].normal.y <= .7f) continue;
                ground = Mathf.Max(ground, sightHits[index].point.y);
            }
            // Use the nearest real floor, including furniture, while keeping a
            // moderate cap on how far the visual may move from the root.
            if (!float.IsNegativeInfinity(ground))
            {
                // For example, a surface 0.5 m above the root gives a 0.2 m lift, and one 0.5 m
                // below gives -0.3 m.
                float wanted = Mathf.Clamp(ground - transform.position.y, -.3f, .2f);
                groundOffset = Mathf.Lerp(groundOffset, wanted, 1 - Mathf.Exp(-18 * Time.deltaTime));
            }
            Vector3 visualPosition = visual.transform.localPosition;
            visualPosition.y = groundOffset;
            visual.transform.localPosition = visualPosition;
            float reportedSpeed = Velocity.magnitude;
            // A client with no snapshot for more than 0.5 s reports zero speed, so the walk cycle
            // stops.
            if (!Authority && Time.unscaledTime - mirrorAt > .5f) reportedSpeed = 0;
            visual.SetFloat("Speed", reportedSpeed, .22f, Time.deltaTime);
            Vector3 moveVelocity = Authority && OnNavigation ? agent.desiredVelocity : mirror.velocity;
            // The heading error maps to a Turn value where 65 degrees gives 1, so 32.5 degrees
            // gives 0.5; velocities under about 0.39 m/s give 0.
            float reportedTurn = moveVelocity.sqrMagnitude > .15f
                ? Mathf.Clamp(Vector3.SignedAngle(transform.forward, moveVelocity, Vector3.up) / 65, -1, 1) : 0;
            visual.SetFloat("Turn", reportedTurn, .25f, Time.deltaTime);
            // A mirrored dog only growls while its state is fresh, so a lost
            // update cannot leave it growling.
            bool growling = Mood == DogMood.Warn && (Authority || Time.unscaledTime - mirrorAt < .5f);
            // The growl volume moves 2 units per second toward 0.48 times the dog volume setting,
            // and the source is played or stopped around the 0.01 threshold.
            growlMix.Volume = Mathf.MoveTowards(growlMix.Volume, growling ? .48f * CourtyardAudioSettings.DogsVolume : 0, Time.deltaTime * 2);
            if (growlMix.Volume > .01f && !growlSource.isPlaying) growlSource.Play();
            else if (growlMix.Volume <= .01f && growlSource.isPlaying) growlSource.Stop();
        }

        /// <summary>
        /// Each run handles the current target and returns, or looks for a new one, or else manages
        /// resting, sitting and wandering.
        /// </summary>
        void Think()
        {
            // Drops a target that is inactive or no longer a valid player, and clears chase, warn
            // and bite moods whose target is gone.
            if ((target != null && (!target.gameObject.activeInHierarchy || !ValidPlayer(target))) || (target == null && (Mood == DogMood.Chase || Mood == DogMood.Warn || Mood == DogMood.Bite))) ForgetTarget();
            if (target != null)
            {
                float distance = Vector3.Distance(transform.position, target.position);
                bool sees = CanSee(target);
                if (sees) lastSeen = Time.time;
                // The target is lost beyond loseDistance or after more than 4 s unseen.
                if (distance > loseDistance || Time.time - lastSeen > 4) ForgetTarget();
                else
                {
                    if (sees && distance < warningDistance && !warnedTarget)
                    {
                        // A fresh encounter gets the authored one-second standoff;
                        // later collisions do not enlarge the window.
                        warnedTarget = true;
                        warningUntil = Time.time + 1;
                    }
                    // A started bite resolves once the shared clock reaches biteTime; whether it
                    // lands or misses, the dog then warns for 1.2 s.
                    if (Mood == DogMood.Bite)
                    {
                        if (SharedTime >= biteTime)
                        {
                            if (sees && distance < biteDistance + .45f && !PlayerFallen(target))
                            {
                                Vector3 away = (target.position - transform.position).normalized * 3.2f;
                                var player = target.GetComponent<CourtyardNetworkPlayer>();
                                // Networked players receive the bite through their network
                                // actions, with an away vector of length 3.2.
                                if (player != null) player.GetComponent<CourtyardNetworkActions>().ApplyDogBite(away);
                                // Scene-testing players do not have a network
                                // avatar and react to the bite locally.
                                else if (target.GetComponent<CourtyardStumble>()?.TryKnockDown(away) ?? false)
                                    CourtyardCombatAudio.Play(target.position + Vector3.up, Random.Range(0, CourtyardCombatAudio.ImpactVariants),
                                        Random.Range(0, CourtyardCombatAudio.HurtVariants), Random.Range(1.03f, 1.18f));
                                // Counts every landed bite, whether or not the target was knocked
                                // down.
                                BiteCount++;
                            }
                            Mood = DogMood.Warn;
                            warningUntil = Time.time + 1.2f;
                        }
                    }
                    else if (sees && distance < biteDistance && Time.time >= nextBite && !PlayerFallen(target))
                    {
                        Mood = DogMood.Bite;
                        biteTime = SharedTime + .45;
                        nextBite = Time.time + biteCooldown;
                        agent.isStopped = true;
                        Bark();
                    }
                    else
                    {
                        // Inside warning range the dog halts and warns while the standoff window
                        // lasts or while the target is down; otherwise it runs after the target.
                        bool cautious = sees && distance < warningDistance && (Time.time < warningUntil || PlayerFallen(target));
                        Mood = cautious ? DogMood.Warn : DogMood.Chase;
                        agent.isStopped = cautious;
                        cruiseSpeed = runSpeed;
                        if (!cautious && Time.time >= nextPath)
                        {
                            // Repaths at most every 0.6 s, and only when the target is over 1 m
                            // from the route end or the route is more than 2 s old; an unreachable
                            // target is dropped.
                            nextPath = Time.time + .6f;
                            if (Vector3.Distance(routeEnd, target.position) > 1 || Time.time > routeRefreshAt)
                                if (!SetDestination(target.position)) { ForgetTarget(); return; }
                        }
                        if (sees && Time.time >= nextBark) Bark();
                    }
                    return;
                }
            }
            // Noticing is suppressed for 4 s after ForgetTarget; during a network session the
            // nearest visible playing player within noticeDistance wins.
            if (Time.time >= ignoreUntil)
            {
                Transform noticed = null;
                float nearest = noticeDistance;
                CourtyardSession session = CourtyardSession.Instance;
                if (session != null && session.IsNetworkActive)
                {
                    foreach (var player in CourtyardNetworkPlayer.Players)
                    {
                        if (player == null || !player.Playing.Value) continue;
                        float distance = Vector3.Distance(transform.position, player.transform.position);
                        if (distance < nearest && CanSee(player.transform)) { nearest = distance; noticed = player.transform; }
                    }
                }
                else if (session != null && session.scenePlayer != null && session.scenePlayer.activeInHierarchy)
                {
                    Transform scenePlayer = session.scenePlayer.transform;
                    if (Vector3.Distance(transform.position, scenePlayer.position) < nearest && CanSee(scenePlayer)) noticed = scenePlayer;
                }
                // A target is taken only if a complete path to it exists; a sitting dog first
                // stands for 0.55 s, and the 1.4 s window gives the standoff on arrival.
                if (noticed != null && SetDestination(noticed.position))
                {
                    if (Mood == DogMood.Sit) standUntil = Time.time + .55f;
                    target = noticed;
                    warnedTarget = false;
                    var network = noticed.GetComponent<CourtyardNetworkPlayer>();
                    TargetId = network != null ? network.OwnerClientId : CourtyardWorldSync.Nobody;
                    lastSeen = chaseStarted = Time.time;
                    warningUntil = Time.time + 1.4f;
                    nextBark = 0;
                    nextPath = 0;
                    Mood = DogMood.Chase;
                    cruiseSpeed = runSpeed;
                    agent.isStopped = false;
                    return;
                }
            }
            // After the last route point is reached, the dog sits for 5–9 s with 40% probability,
            // otherwise it rests for 2–5 s.
            if (Mood == DogMood.Wander && routeIndex >= route.Count - 1 && !agent.pathPending && (!agent.hasPath || agent.remainingDistance < .5f))
            {
                Mood = Random.value < .4f ? DogMood.Sit : DogMood.Rest;
                restUntil = Time.time + (Mood == DogMood.Sit ? Random.Range(5f, 9) : Random.Range(2f, 5));
                agent.isStopped = true;
            }
            if (Mood == DogMood.Rest || Mood == DogMood.Sit)
            {
                if (Time.time < restUntil) return;
            }
            if (Mood == DogMood.Sit) { standUntil = Time.time + .7f; Mood = DogMood.Rest; restUntil = standUntil; return; }
            // Tries up to 20 random wander targets, near a patrol point other than the last one
            // when more than one exists, or within roamRadius of home, rejecting any under 5 m
            // away or unreachable.
            if (Mood != DogMood.Wander)
            {
                cruiseSpeed = walkSpeed;
                agent.stoppingDistance = .25f;
                int points = patrolPoints != null ? patrolPoints.Length : 0;
                // If every attempt fails, the dog rests for 3 s and tries again.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    int option = points > 0 ? Random.Range(0, points) : -1;
                    if (option == patrolIndex && points > 1) continue;
                    Vector2 around = Random.insideUnitCircle * (points > 0 ? Random.Range(1.5f, 5) : roamRadius);
                    Vector3 point = (points > 0 ? patrolPoints[option] : home) + new Vector3(around.x, 0, around.y);
                    if (Vector3.Distance(transform.position, point) < 5 || !SetDestination(point)) continue;
                    patrolIndex = option; Mood = DogMood.Wander; agent.isStopped = false; return;
                }
                Mood = DogMood.Rest; restUntil = Time.time + 3;
            }
        }

        /// <summary>
        /// Sets the agent speed from how sharply the dog must turn, and turns the body toward its
        /// actual velocity.
        /// </summary>
        void SmoothMovement()
        {
            Vector3 velocity = agent.velocity; velocity.y = 0;
            Vector3 desired = agent.desiredVelocity; desired.y = 0;
            float turn = desired.sqrMagnitude > .05f ? Mathf.Abs(Vector3.SignedAngle(transform.forward, desired, Vector3.up)) : 0;
            // Read the path beyond the current corner and ease off before it.
            if (routeIndex + 1 < route.Count)
            {
                float remaining = Vector3.Distance(transform.position, route[routeIndex]);
                // The corner angle only counts within 2.5 m of the route point.
                float sharp = Vector3.Angle(route[routeIndex] - transform.position, route[routeIndex + 1] - route[routeIndex]) * (1 - Mathf.Clamp01(remaining / 2.5f));
                turn = Mathf.Max(turn, sharp);
            }
            // Slow down through sharp turns; full speed only on straight stretches.
            float targetSpeed = cruiseSpeed * Mathf.Lerp(1, .30f, Mathf.InverseLerp(20, 110, turn));
            agent.speed = Mathf.MoveTowards(agent.speed, targetSpeed, Time.deltaTime * 3.5f);
            // Turns toward the heading over about 0.18 s, capped at 230 degrees per second.
            if (velocity.sqrMagnitude > .035f && Mood != DogMood.Warn)
            {
                float aim = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
                float next = Mathf.SmoothDampAngle(transform.eulerAngles.y, aim, ref turnVelocity, .18f, 230, Time.deltaTime);
                transform.rotation = Quaternion.Euler(0, next, 0);
            }
        }

        /// <summary>
        /// Networked players report the replicated fallen flag; scene players use their stumble
        /// component, and a player with neither counts as standing.
        /// </summary>
        static bool PlayerFallen(Transform player)
        {
            CourtyardNetworkPlayer network = player.GetComponent<CourtyardNetworkPlayer>();
            return network != null ? network.ReplicatedFallen : player.GetComponent<CourtyardStumble>()?.IsFallen ?? false;
        }

        /// <summary>
        /// Player kick verb. Succeeds when the dog is within reach, in front of
        /// the player and visible; it provokes the dog and knocks it down.
        /// </summary>
        public bool TryKick(Transform player)
        {
            if (!Authority || !InGame || IsDown || !ValidPlayer(player) || PlayerFallen(player)) return false;
            Vector3 awayVector = transform.position - player.position;
            // The dog must be within 2.35 m, within about 84 degrees of the player's facing (a dot
            // product of at least 0.1), and in line of sight.
            if (awayVector.magnitude > 2.35f || Vector3.Dot(player.forward, awayVector.normalized) < .1f || !CanSee(player)) return false;
            Provoke(player);
            KnockDown(awayVector.normalized * 3.8f);
            return true;
        }

        public void Provoke(Transform player)
        {
            if (!Authority || !InGame || player == null || !ValidPlayer(player)) return;
            // A sitting dog first needs time to stand up.
            if (Mood == DogMood.Sit) standUntil = Time.time + .55f;
            target = player;
            warnedTarget = false;
            var network = player.GetComponent<CourtyardNetworkPlayer>();
            TargetId = network != null ? network.OwnerClientId : CourtyardWorldSync.Nobody;
            // Replace the seconds-long interaction cooldown, but never clear an
            // active Down: that would instantly stand up a downed dog.
            ProvocationCount++; lastSeen = Time.time; ignoreUntil = 0; nextPath = nextThink = 0; warningUntil = Time.time + .35f;
            if (!IsDown) { Mood = DogMood.Chase; Bark(); }
        }

        /// <summary>A recently thrown item that lands near the dog provokes it
        /// as noise; a direct hit may also knock it over. Each throw provokes
        /// a dog only once.</summary>
        public void ThrownImpact(CourtyardPickupItem item, Vector3 point, float speed, bool direct)
        {
            // Only the authority reacts, and only to recently thrown items moving at 2 or more.
            if (!Authority || !InGame || !item.RecentlyThrown || speed < 2f) return;
            if (!direct && Vector3.Distance(transform.position, point) > noiseDistance) return;
            RaycastHit hit;
            // An indirect landing counts only if the line from the dog's head to it is blocked by
            // nothing except the item and the dog.
            if (!direct && Physics.Linecast(transform.position + Vector3.up * .6f, point + Vector3.up * .2f, out hit, ~0, QueryTriggerInteraction.Ignore)
                && !hit.transform.IsChildOf(item.transform) && !hit.transform.IsChildOf(transform)) return;
            // Recording the reaction under this dog's NetworkId is what limits each throw to one
            // reaction per dog.
            if (!item.MarkDogReaction(NetworkId, direct)) return;
            Provoke(item.Thrower);
            // For example, a direct hit at speed 8 gives an impulse of length 2.8; the length is
            // always kept between 2 and 4.
            if (direct && !IsDown && speed >= minimumImpactSpeed && Random.value < thrownKnockdownChance)
                KnockDown((transform.position - point).normalized * Mathf.Clamp(speed * .35f, 2, 4));
        }

        /// <summary>
        /// The agent is disabled so the ragdoll moves freely; Update keeps it off until the ragdoll
        /// is no longer active.
        /// </summary>
        void KnockDown(Vector3 impulse)
        {
            if (agent.enabled) agent.enabled = false;
            Mood = DogMood.Down;
            ragdoll.Fall(impulse);
        }
        /// <summary>
        /// Adds jaw rotation on top of the animated pose, timed by the shared clock so every peer
        /// opens the jaw together.
        /// </summary>
        void LateUpdate()
        {
            if (jaw == null || IsDown || !visual.enabled) return;
            double sinceBite = SharedTime - biteTime;
            // The bite opening spans from its start (0.45 s before biteTime) to 0.2 s after it, as
            // a half sine peaking at biteTime minus 0.125 s; a bark opens for 0.35 s, and the
            // larger gives up to 18 degrees.
            float bite = sinceBite > -.45 && sinceBite < .2 ? Mathf.Sin((float)((sinceBite + .45) / .65) * Mathf.PI) : 0;
            double sinceBark = SharedTime - barkTime;
            float bark = sinceBark < .35 ? Mathf.Sin((float)sinceBark / .35f * Mathf.PI) : 0;
            jaw.localRotation *= Quaternion.Euler(Mathf.Max(bite, bark) * 18, 0, 0);
        }
        /// <summary>
        /// Transforms without a network player are always valid, while networked ones must be
        /// spawned and playing.
        /// </summary>
        bool ValidPlayer(Transform t) { var network = t.GetComponent<CourtyardNetworkPlayer>(); return network == null || (network.IsSpawned && network.Playing.Value); }
        /// <summary>
        /// Casts from 0.65 m above the dog to the player's torso at 0.75 m; any collider not
        /// belonging to either blocks sight.
        /// </summary>
        bool CanSee(Transform player)
        {
            Vector3 eye = transform.position + Vector3.up * .65f; Vector3 torso = player.position + Vector3.up * .75f; Vector3 to = torso - eye;
            int count = Physics.RaycastNonAlloc(eye, to.normalized, sightHits, to.magnitude, ~0, QueryTriggerInteraction.Ignore);
            // A filled buffer may hide further hits, so it counts as blocked.
            if (count == sightHits.Length) return false;
            for (int index = 0; index < count; index++)
            {
                Transform t = sightHits[index].transform;
                if (!t.IsChildOf(transform) && !t.IsChildOf(player)) return false;
            }
            return true;
        }
        /// <summary>
        /// Needs a NavMesh point within 2 m of the position and a complete path to it, then turns
        /// the path corners into route and heads for the first point.
        /// </summary>
        bool SetDestination(Vector3 position)
        {
            if (!NavMesh.SamplePosition(position, out NavMeshHit hit, 2, NavMesh.AllAreas) || !agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
            route.Clear(); routeIndex = 0; routeEnd = hit.position; routeRefreshAt = Time.time + 2;
            Vector3[] corners = path.corners;
            if (corners.Length < 2) return false;
            // Round each inner NavMesh corner with a quadratic curve that stays
            // on the NavMesh; fall back to the sharp corner otherwise.
            for (int corner = 1; corner < corners.Length - 1; corner++)
            {
                Vector3 point = corners[corner];
                // Each corner is rounded over at most 2.2 m and 35% of each adjacent leg; legs of
                // 4 m and 10 m give 1.4 m.
                float length = Mathf.Min(2.2f, Vector3.Distance(corners[corner - 1], point) * .35f, Vector3.Distance(point, corners[corner + 1]) * .35f);
                Vector3 entry = point + (corners[corner - 1] - point).normalized * length, exit = point + (corners[corner + 1] - point).normalized * length;
                curve.Clear();
                bool clear = true;
                Vector3 curveFrom = route.Count > 0 ? route[route.Count - 1] : transform.position;
                // Seven quadratic curve samples are each snapped within 0.25 m and checked by a
                // NavMesh raycast from the previous point, and any failure keeps the sharp corner.
                for (int sample = 0; sample <= 6; sample++)
                {
                    float p = sample / 6f;
                    Vector3 raw = (1 - p) * (1 - p) * entry + 2 * (1 - p) * p * point + p * p * exit;
                    if (!NavMesh.SamplePosition(raw, out NavMeshHit snapped, .25f, NavMesh.AllAreas) || NavMesh.Raycast(curveFrom, snapped.position, out _, NavMesh.AllAreas)) { clear = false; break; }
                    curve.Add(snapped.position); curveFrom = snapped.position;
                }
                if (clear && !NavMesh.Raycast(curveFrom, corners[corner + 1], out _, NavMesh.AllAreas)) route.AddRange(curve);
                else route.Add(point);
            }
            // The route always ends at the sampled destination, which is the same point as
            // routeEnd.
            route.Add(hit.position);
            return MoveToRoutePoint();
        }
        /// <summary>
        /// Only the final point brakes, with a 0.25 m stopping distance, so the agent passes
        /// intermediate points without slowing.
        /// </summary>
        bool MoveToRoutePoint()
        {
            bool final = routeIndex == route.Count - 1;
            agent.autoBraking = final; agent.stoppingDistance = final ? .25f : 0;
            return agent.SetDestination(route[routeIndex]);
        }
        /// <summary>
        /// Moves on to the next route point once close enough and the straight NavMesh line to the
        /// following point is clear, possibly several points in one frame.
        /// </summary>
        void AdvanceRoute()
        {
            if (agent.isStopped || routeIndex >= route.Count - 1) return;
            // For example, at 4.8 m/s the radius caps at 1.1 m, and at 1.35 m/s it is about 0.38
            // m.
            float advance = Mathf.Clamp(agent.velocity.magnitude * .28f, .35f, 1.1f);
            while (routeIndex < route.Count - 1 && Vector3.Distance(transform.position, route[routeIndex]) < advance && !NavMesh.Raycast(transform.position, route[routeIndex + 1], out _, NavMesh.AllAreas))
            {
                routeIndex++; MoveToRoutePoint();
            }
        }
        /// <summary>
        /// Also used for stalls and unreachable targets, leaving the dog resting 1.5 s and ignoring
        /// players for 4 s.
        /// </summary>
        void ForgetTarget() { target = null; TargetId = CourtyardWorldSync.Nobody; Mood = DogMood.Rest; route.Clear(); routeIndex = 0; agent.ResetPath(); agent.isStopped = true; restUntil = Time.time + 1.5f; ignoreUntil = Time.time + 4; }
        /// <summary>
        /// BarkCount is replicated, and barkTime on the shared clock drives the jaw on every peer.
        /// </summary>
        void Bark()
        {
            BarkCount++;
            barkTime = SharedTime;
            PlayBark(BarkCount);
            nextBark = Time.time + (Mood == DogMood.Warn ? Random.Range(1.8f, 3) : Random.Range(2.5f, 4));
        }
        void PlayBark(uint number)
        {
            if (barks == null || barks.Length == 0) return;
            // The count chooses pitch and clip, so clients play the same bark; bark 5 with three
            // clips plays clip 2 at pitch 0.975.
            barkSource.pitch = .94f + (number % 4) * .035f;
            barkSource.PlayOneShot(barks[number % barks.Length], .8f); HeardBarks++;
        }

        /// <summary>
        /// Each call advances revision, so every snapshot is newer than the previous one; off the
        /// NavMesh the velocity is sent as zero.
        /// </summary>
        public YardDogState Capture()
        {
            ragdoll.Capture(out Vector3[] ragPositions, out Quaternion[] ragRotations);
            return new YardDogState { id = NetworkId, revision = ++revision, position = transform.position, rotation = transform.rotation,
                velocity = OnNavigation ? agent.velocity : Vector3.zero, mood = (byte)Mood, target = TargetId, bark = BarkCount, barkTime = barkTime,
                biteTime = biteTime, fallen = ragdoll.Active, ragPositions = ragPositions, ragRotations = ragRotations };
        }
        public void Apply(YardDogState state)
        {
            // Ignored on the authority and for snapshots no newer than the last one accepted.
            if (Authority || (received && state.revision <= receivedRevision)) return;
            // Bite and bark times use the synchronized world clock, so the jaw
            // animates from them rather than from packet arrival.
            ragdoll.Apply(state.fallen, state.ragPositions, state.ragRotations);
            biteTime = state.biteTime;
            barkTime = state.barkTime;
            // Replays a bark only when the count changed, the game is running, and the bark is
            // under 1 s old on the shared clock.
            if (state.bark != BarkCount && InGame && SharedTime - state.barkTime < 1) PlayBark(state.bark);
            // The first snapshot, or one more than 3 m away, snaps the dog into place; smaller
            // differences are blended in Update.
            if (!received || Vector3.Distance(transform.position, state.position) > 3) transform.SetPositionAndRotation(state.position, state.rotation);
            received = true; receivedRevision = state.revision; mirror = state; mirrorAt = Time.unscaledTime;
            BarkCount = state.bark; Mood = (DogMood)state.mood; TargetId = state.target;
        }
        /// <summary>
        /// Delivers the snapshot to the first registered dog with a matching id, and does nothing
        /// when none matches.
        /// </summary>
        public static void ApplySnapshot(YardDogState state)
        {
            foreach (var dog in Dogs) if (dog != null && dog.NetworkId == state.id) { dog.Apply(state); return; }
        }
        /// <summary>
        /// Removes the dog from the registry so Instance and ApplySnapshot stop seeing it.
        /// </summary>
        void OnDestroy() => Dogs.Remove(this);
    }
}
