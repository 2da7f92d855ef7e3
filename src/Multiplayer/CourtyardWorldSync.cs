/*
 * Keeps the courtyard world in step over Netcode for GameObjects and drives push-to-talk voice
 * input. The host is the authority: it records who holds each item and who sits in each seat,
 * checks every player request (take, hold pose, release, push, seat, light toggle) for ownership,
 * range and finite values, and ten times a second broadcasts snapshots of items, dogs, rides,
 * seats, environment and vehicle lights. Mirrors accept only snapshots with a newer revision and
 * ease items toward them. A ride is simulated by its first seated occupant, or by the host when it
 * is empty. The voice input sends microphone frames while V is held, and otherwise sends null
 * frames at the same pace.
 */
using System;
using System.Collections;
using System.Linq;
using MetaVoiceChat.Input;
using MetaVoiceChat.Input.Mic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro.Multiplayer
{
    /// <summary>
    /// The low execution order runs this component's Awake and Update ahead of scripts that keep
    /// the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class CourtyardWorldSync : MonoBehaviour
    {
        /// <summary>
        /// Marks an item with no holder or a seat with no occupant; LocalId also returns it when
        /// there is no NetworkManager.
        /// </summary>
        public const ulong Nobody = ulong.MaxValue;
        public static CourtyardWorldSync Instance { get; private set; }
        /// <summary>
        /// An item's index here is its id in every packet and RPC, and Awake sizes the parallel
        /// arrays from this length, so the array must not change length after Awake.
        /// </summary>
        public CourtyardPickupItem[] items;
        public CourtyardBench[] benches;
        public CourtyardPlaygroundRide[] rides;
        public CourtyardEnvironment environment;
        public CourtyardVehicleLights[] vehicleLights = Array.Empty<CourtyardVehicleLights>();
        ulong[] itemOwners;
        /// <summary>
        /// Flat seat table where bench b, seat s lives at b * Capacity + s; if Capacity were 4,
        /// bench 2 seat 1 would be slot 9.
        /// </summary>
        ulong[] seatOwners;
        /// <summary>
        /// Per-item counter that the host increments on every capture; mirrors drop any state whose
        /// revision is not newer, so a late packet cannot roll an item back.
        /// </summary>
        uint[] revisions;
        /// <summary>
        /// Last accepted state per item; mirrors ease toward it, but only for items whose hasTarget
        /// flag is set.
        /// </summary>
        YardItemState[] targets;
        bool[] hasTarget;
        float nextSnapshot;
        /// <summary>
        /// Network state seen on the previous Update, used to detect the moment a session starts or
        /// ends.
        /// </summary>
        bool wasNetworked;

        public int VehicleLightId(CourtyardVehicleLights lights)
        {
            // Returns -1 for lights not in the array; ToggleVehicleLight rejects negative ids.
            return Array.IndexOf(vehicleLights, lights);
        }

        /// <summary>
        /// True only while this class itself moves an item or seats a player, so SeatFree lets
        /// those network-driven changes through.
        /// </summary>
        public bool Applying { get; private set; }

        public bool Networked => CourtyardSession.Instance != null && CourtyardSession.Instance.IsNetworkActive;
        public bool IsAuthority => Networked && CourtyardSession.Instance.IsHost;
        public bool IsMirror => Networked && !IsAuthority;
        public ulong LocalId => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : Nobody;
        /// <summary>
        /// Networked peers read the server clock so they share one time base; offline play uses
        /// local Time.time.
        /// </summary>
        public double SharedTime => Networked ? NetworkManager.Singleton.ServerTime.Time : Time.time;

        void Awake()
        {
            Instance = this;
            itemOwners = Enumerable.Repeat(Nobody, items.Length).ToArray();
            seatOwners = Enumerable.Repeat(Nobody, benches.Length * CourtyardBench.Capacity).ToArray();
            revisions = new uint[items.Length];
            targets = new YardItemState[items.Length];
            hasTarget = new bool[items.Length];
        }

        void Update()
        {
            // On each change of network state, items switch to network physics when this peer is a
            // mirror and back when it is not.
            if (wasNetworked != Networked)
            {
                wasNetworked = Networked;
                foreach (var item in items)
                    if (item != null)
                        item.SetNetworkPhysics(IsMirror);
            }

            if (!Networked)
                return;

            if (IsMirror)
            {
                // Frame-rate independent smoothing: at 60 fps, dt ≈ 0.0167 gives blend = 1 -
                // e^-0.367 ≈ 0.31 of the remaining gap closed per frame; at 30 fps it gives ≈
                // 0.52.
                float blend = 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime);
                for (int i = 0; i < items.Length; i++)
                {
                    // Skips the item the local player is holding, so stale host data does not drag
                    // the local held pose back.
                    if (!hasTarget[i] || (itemOwners[i] == LocalId && LocalActions != null && LocalActions.HeldItemId == i)) continue;
                    var item = items[i];
                    var target = targets[i];
                    item.transform.SetPositionAndRotation(Vector3.Lerp(item.transform.position, target.position, blend),
                        Quaternion.Slerp(item.transform.rotation, target.rotation, blend));
                }
            }

            // Only the host sends, at most every 0.1 s of unscaled time, and only once the host's
            // player object exists to carry the RPCs.
            if (!IsAuthority || Time.unscaledTime < nextSnapshot || HostActions == null)
                return;
            nextSnapshot = Time.unscaledTime + 0.1f;
            // Items go out in packets of at most 16; 40 items give packets of 16, 16 and 8.
            for (int start = 0; start < items.Length; start += 16)
            {
                var packet = new YardItemState[Mathf.Min(16, items.Length - start)];
                // CaptureItem raises the revision each time, so every snapshot is newer than the
                // previous one.
                for (int i = 0; i < packet.Length; i++) packet[i] = CaptureItem(start + i);
                HostActions.ItemsClientRpc(packet);
            }
            foreach (var dog in CourtyardDog.Dogs)
                if (dog != null && dog.isActiveAndEnabled)
                    HostActions.DogClientRpc(dog.Capture());
            // The whole seat table travels with the rides; ApplyWorld uses it only when its length
            // matches.
            HostActions.WorldClientRpc(rides.Select((_, i) => CaptureRide(i)).ToArray(), seatOwners, environment.CaptureNetworkState());
            // A missing light is sent as state 0 so indices stay aligned with vehicleLights.
            HostActions.VehicleLightsClientRpc(vehicleLights.Select(v => v == null ? (byte)0 : v.State).ToArray());
        }

        public void ToggleVehicleLight(CourtyardNetworkActions player, int id, bool instruments)
        {
            // Host only; the toggle is honoured only for a player who occupies a seat on a bench
            // whose vehicle seat belongs to this light's car root.
            if (!IsAuthority || !player.CanInteract || id < 0 || id >= vehicleLights.Length || vehicleLights[id] == null) return;
            for (int bench = 0; bench < benches.Length; bench++)
            {
                var seat = benches[bench].vehicleSeat;
                if (seat == null || seat.carRoot != vehicleLights[id].transform) continue;
                for (int i = 0; i < benches[bench].seatCount; i++)
                    if (seatOwners[bench * CourtyardBench.Capacity + i] == player.OwnerClientId) { vehicleLights[id].Toggle(instruments); return; }
            }
        }

        public void ApplyVehicleLights(byte[] states)
        {
            // A state array of the wrong length is ignored entirely, because indices would not
            // line up.
            if (IsAuthority || states == null || states.Length != vehicleLights.Length) return;
            for (int i = 0; i < states.Length; i++) if (vehicleLights[i] != null) vehicleLights[i].ApplyState(states[i]);
        }

        public YardItemState CaptureItem(int id)
        {
            // Capturing has a side effect: each call increments the item's revision before
            // returning it.
            return new YardItemState
            {
                id = id,
                revision = ++revisions[id],
                holder = itemOwners[id],
                position = items[id].transform.position,
                rotation = items[id].transform.rotation
            };
        }

        public YardRideState CaptureRide(int id)
        {
            var ride = rides[id];
            return new YardRideState
            {
                id = id,
                angle = ride.Angle,
                speed = ride.AngularSpeed,
                slide = ride.SlideProgress,
                legs = ride.LegExtension
            };
        }

        public void ApplyItems(YardItemState[] states, bool immediate = false)
        {
            // The host ignores snapshot applies, but immediate applies from AcceptPickup go
            // through; the host also skips the revision check below.
            if (IsAuthority && !immediate) return;
            foreach (var state in states)
            {
                if (!ValidItem(state.id) || !IsAuthority && state.revision <= revisions[state.id]) continue;
                int id = state.id;
                revisions[id] = state.revision;
                itemOwners[id] = state.holder;
                targets[id] = state;
                hasTarget[id] = true;
                // Applying is raised around the item change and lowered in finally, even if the
                // item code throws.
                Applying = true;
                try
                {
                    items[id].SetNetworkHeld(state.holder != Nobody, IsMirror);
                    // Snaps the item when asked to or when it is more than 3 units away; smaller
                    // gaps are left to the easing in Update.
                    if (immediate || Vector3.Distance(items[id].transform.position, state.position) > 3f)
                        items[id].transform.SetPositionAndRotation(state.position, state.rotation);
                }
                finally { Applying = false; }
            }
        }

        public void ApplyWorld(YardRideState[] states, ulong[] seats, YardEnvironmentState sky)
        {
            if (IsAuthority) return;
            // Only slots that differ are applied; slot i decomposes back into bench i / Capacity
            // and seat i % Capacity.
            if (seats.Length == seatOwners.Length)
            {
                for (int i = 0; i < seats.Length; i++)
                    if (seatOwners[i] != seats[i])
                        ApplySeat(i / CourtyardBench.Capacity, i % CourtyardBench.Capacity, seats[i]);
            }
            // ApplyRide skips rides this peer simulates itself, so local motion is not
            // overwritten.
            foreach (var state in states)
                ApplyRide(state);
            environment.ApplyNetworkState(sky);
        }

        public ulong RideOwner(CourtyardPlaygroundRide ride)
        {
            // Scans benches linked to the ride in array order and returns the occupant of the
            // first taken seat.
            for (int bench = 0; bench < benches.Length; bench++)
                if (benches[bench].ride == ride)
                    for (int seat = 0; seat < benches[bench].seatCount; seat++)
                        if (seatOwners[bench * CourtyardBench.Capacity + seat] != Nobody) return seatOwners[bench * CourtyardBench.Capacity + seat];
            return Nobody;
        }

        public bool SimulateRide(CourtyardPlaygroundRide ride)
        {
            // Offline, every ride runs locally; online, an occupied ride runs on its occupant's
            // peer and an empty one runs on the host.
            if (!Networked) return true;
            var owner = RideOwner(ride);
            return owner == Nobody ? IsAuthority : owner == LocalId;
        }

        public void ApplyRide(YardRideState state)
        {
            if (state.id >= 0 && state.id < rides.Length && !SimulateRide(rides[state.id]))
                rides[state.id].ApplyNetworkMotion(state.angle, state.speed, state.slide, state.legs);
        }

        public void ReceiveOwnerRide(ulong owner, YardRideState state)
        {
            // The host accepts motion only from the ride's current owner and only when all four
            // values are finite.
            if (!IsAuthority || state.id < 0 || state.id >= rides.Length) return;
            var ride = rides[state.id];
            if (RideOwner(ride) != owner || !float.IsFinite(state.angle) || !float.IsFinite(state.speed) ||
                !float.IsFinite(state.slide) || !float.IsFinite(state.legs)) return;
            // The angle is wrapped into [-180, 180): 350 becomes Repeat(530, 360) - 180 = -10.
            // Speed is clamped to ±2000, and slide and legs to 0..1.
            ride.ApplyNetworkMotion(Mathf.Repeat(state.angle + 180f, 360f) - 180f,
                Mathf.Clamp(state.speed, -2000f, 2000f), Mathf.Clamp01(state.slide), Mathf.Clamp01(state.legs));
        }

        public bool TryTake(CourtyardNetworkActions player, int id)
        {
            // A player may hold one item and may not take one while seated; range is measured from
            // 0.8 above the player's pivot, so the limit is 3.2 units.
            if (!IsAuthority || !ValidItem(id) || itemOwners[id] != Nobody || HasItem(player.OwnerClientId) || HasSeat(player.OwnerClientId) || !player.CanInteract ||
                !Near(player, items[id].transform.position, 3.2f)) return false;
            // The item itself can refuse; the holder is recorded only after it agrees.
            if (!items[id].Take()) return false;
            itemOwners[id] = player.OwnerClientId;
            return true;
        }

        public void OwnerHeldPose(CourtyardNetworkActions player, int id, Vector3 position, Quaternion rotation)
        {
            // Only the current holder may move a held item, and only to a finite pose within 2.6
            // units.
            if (!IsAuthority || !ValidItem(id) || itemOwners[id] != player.OwnerClientId || !Finite(position) ||
                !Finite(rotation) || !Near(player, position, 2.6f)) return;
            items[id].transform.SetPositionAndRotation(position, rotation);
        }

        public void ReleaseItem(CourtyardNetworkActions player, int id, Vector3 position, Vector3 velocity, Vector3 spin)
        {
            if (!IsAuthority || !ValidItem(id) || itemOwners[id] != player.OwnerClientId) return;
            // An unusable or distant release point falls back to the item's current position;
            // velocity and spin are limited to length 20, and non-finite values become zero.
            if (!Finite(position) || !Near(player, position, 3f)) position = items[id].transform.position;
            velocity = Finite(velocity) ? Vector3.ClampMagnitude(velocity, 20f) : Vector3.zero;
            spin = Finite(spin) ? Vector3.ClampMagnitude(spin, 20f) : Vector3.zero;
            // The holder is cleared before the capture below, so the broadcast state carries
            // Nobody and a fresh revision.
            itemOwners[id] = Nobody;
            Applying = true;
            try { items[id].MarkThrownBy(player.transform, velocity); items[id].Release(position, velocity, spin); }
            finally { Applying = false; }
            player.ItemReleasedClientRpc(CaptureItem(id));
        }

        public void Push(CourtyardNetworkActions player, int id, Vector3 force)
        {
            // Only free items within 1.8 units can be pushed.
            if (!IsAuthority || !ValidItem(id) || itemOwners[id] != Nobody || !player.CanInteract ||
                !Near(player, items[id].transform.position, 1.8f) || !Finite(force)) return;
            var item = items[id];
            // The impulse is capped at 3 × mass, so the speed change stays within about 3 units/s;
            // it is applied 0.55 radius above centre, which also tips or rolls the item.
            item.Body.AddForceAtPosition(Vector3.ClampMagnitude(force, item.Body.mass * 3f),
                item.transform.position + Vector3.up * item.radius * .55f, ForceMode.Impulse);
        }

        public bool TrySeat(CourtyardNetworkActions player, int id, int seat)
        {
            // Same one-thing rule as TryTake: the seat must be free, and the player must be
            // empty-handed, unseated and within 3.3 units of the boarding point.
            if (!IsAuthority || !ValidSeat(id, seat) || seatOwners[id * CourtyardBench.Capacity + seat] != Nobody || HasItem(player.OwnerClientId) || HasSeat(player.OwnerClientId) || !player.CanInteract ||
                !Near(player, benches[id].BoardingPosition(seat), 3.3f)) return false;
            // Vehicle seats add their own boarding-position check.
            if (benches[id].vehicleSeat != null && !benches[id].vehicleSeat.CanBoardFrom(player.transform.position)) return false;
            seatOwners[id * CourtyardBench.Capacity + seat] = player.OwnerClientId;
            return true;
        }

        public void ApplySeat(int id, int seat, ulong owner)
        {
            if (!ValidSeat(id, seat)) return;
            ulong previous = seatOwners[id * CourtyardBench.Capacity + seat];
            seatOwners[id * CourtyardBench.Capacity + seat] = owner;
            // Only a non-owned replica of the previous occupant is reset here.
            if (previous != Nobody && previous != owner)
            {
                var old = CourtyardNetworkPlayer.Players.FirstOrDefault(p => p.OwnerClientId == previous);
                if (old != null && !old.IsOwner)
                    old.GetComponent<CourtyardBenchInteraction>().ApplyReplicaSeat(null, -1);
            }
            if (owner == Nobody) return;
            var networkPlayer = CourtyardNetworkPlayer.Players.FirstOrDefault(p => p.OwnerClientId == owner);
            if (networkPlayer == null) return;
            var interaction = networkPlayer.GetComponent<CourtyardBenchInteraction>();
            // If the player is already in that exact seat, nothing happens.
            if (interaction.CurrentBench == benches[id] && interaction.SeatIndex == seat) return;
            Applying = true;
            try
            {
                // The owning peer sits through its normal interaction; if that fails, it asks the
                // server to stand it up so the host's table is cleared.
                if (networkPlayer.IsOwner)
                {
                    if (!interaction.TrySit(benches[id], seat))
                        networkPlayer.GetComponent<CourtyardNetworkActions>().StandServerRpc();
                }
                else
                    interaction.ApplyReplicaSeat(benches[id], seat);
            }
            finally { Applying = false; }
        }

        /// <summary>
        /// Does not write seatOwners itself; it sends an empty-seat SeatClientRpc for each slot the
        /// owner occupies.
        /// </summary>
        public void Stand(ulong owner)
        {
            if (!IsAuthority) return;
            for (int i = 0; i < seatOwners.Length; i++)
                if (seatOwners[i] == owner) HostActions.SeatClientRpc(i / CourtyardBench.Capacity, i % CourtyardBench.Capacity, Nobody);
        }

        public void AcceptPickup(CourtyardNetworkActions player, YardItemState state)
        {
            // The immediate flag snaps the item and gets past the host's early return in
            // ApplyItems.
            ApplyItems(new[] { state }, true);
            if (!player.IsOwner) return;
            // If the local interaction refuses the item, it is handed back to the host at the
            // reported position with no velocity.
            if (!player.GetComponent<CourtyardItemInteraction>().AcceptNetworkPickup(items[state.id]))
                player.ReleaseServerRpc(state.id, state.position, Vector3.zero, Vector3.zero);
        }

        public void Cleanup(ulong owner)
        {
            // Skipped during shutdown or when no host player is present to send RPCs.
            if (!IsAuthority || NetworkManager.Singleton.ShutdownInProgress || HostActions == null) return;
            for (int i = 0; i < items.Length; i++)
            {
                // Every item the departing client held is dropped where it is with zero velocity
                // and broadcast; its seats are then freed through Stand.
                if (itemOwners[i] != owner) continue;
                itemOwners[i] = Nobody;
                Applying = true;
                try { items[i].Release(items[i].transform.position, Vector3.zero, Vector3.zero); }
                finally { Applying = false; }
                HostActions.ItemReleasedClientRpc(CaptureItem(i));
            }
            Stand(owner);
        }

        public bool ValidItem(int id) => id >= 0 && id < items.Length && items[id] != null;
        public bool ValidSeat(int id, int seat) => id >= 0 && id < benches.Length && benches[id] != null && seat >= 0 && seat < benches[id].seatCount;
        public int BenchId(CourtyardBench bench) => Array.IndexOf(benches, bench);
        /// <summary>
        /// Returns true offline, while Applying, or for an unknown bench or seat; only an occupied
        /// slot in the network table blocks.
        /// </summary>
        public bool SeatFree(CourtyardBench bench, int seat) => !Networked || Applying || !ValidSeat(BenchId(bench), seat) || seatOwners[BenchId(bench) * CourtyardBench.Capacity + seat] == Nobody;
        public int ItemId(CourtyardPickupItem item) => Array.IndexOf(items, item);
        public ulong ItemOwner(int id) => ValidItem(id) ? itemOwners[id] : Nobody;
        public bool HasItem(ulong owner) => itemOwners.Contains(owner);
        public bool HasSeat(ulong owner) => seatOwners.Contains(owner);
        public int RideId(CourtyardPlaygroundRide ride) => Array.IndexOf(rides, ride);
        /// <summary>
        /// The host's player object is the one owned by the server client id; this is null until it
        /// spawns.
        /// </summary>
        public CourtyardNetworkActions HostActions => CourtyardNetworkPlayer.Players.FirstOrDefault(p => p.OwnerClientId == NetworkManager.ServerClientId)?.GetComponent<CourtyardNetworkActions>();
        public CourtyardNetworkActions LocalActions => CourtyardSession.Instance?.LocalPlayer?.GetComponent<CourtyardNetworkActions>();
        /// <summary>
        /// Also rejects vectors of squared length 1e7 or more, that is, longer than about 3162.
        /// </summary>
        public static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z) && v.sqrMagnitude < 1e7f;
        /// <summary>
        /// Rejects quaternions whose squared norm is 0.001 or less, as well as any with non-finite
        /// components.
        /// </summary>
        public static bool Finite(Quaternion q) => float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w) && q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > .001f;
        /// <summary>
        /// Distance is measured from 0.8 units above the player's pivot.
        /// </summary>
        static bool Near(CourtyardNetworkActions p, Vector3 point, float distance) => Vector3.Distance(p.transform.position + Vector3.up * .8f, point) < distance;
        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public sealed class CourtyardMetaVoiceInput : VcAudioInput
    {
        public string Status { get; private set; } = "Удерживайте V, чтобы говорить";
        public bool Transmitting { get; private set; }
        public CourtyardNetworkPlayer Player;
        VcMic mic;
        bool started;
        bool requesting;
        bool focused = true;
        bool denied;
        /// <summary>
        /// Sequence number for every frame sent, real or null, so the stream stays continuous.
        /// </summary>
        int index;
        /// <summary>
        /// Realtime at which the next null frame is due while the microphone is not recording.
        /// </summary>
        double nextSilence;
        /// <summary>
        /// Earliest realtime at which another microphone start may be attempted.
        /// </summary>
        double retryAt;

        bool Playing => Player != null && Player.IsSpawned && Player.Playing.Value && CourtyardSession.Instance != null && CourtyardSession.Instance.InGame;
        /// <summary>
        /// Requires active play with focus, the microphone not muted in the voice settings and the
        /// pause menu closed.
        /// </summary>
        bool Allowed => Playing && focused && !CourtyardVoiceSettings.MicrophoneMuted && !Player.GetComponent<CourtyardPauseMenu>().IsOpen;
        bool TalkKey => Keyboard.current != null && Keyboard.current.vKey.isPressed;

        public override void StartLocalPlayer()
        {
            // The microphone delivers frames of the configured size through OnFrameReady.
            mic = new VcMic(this, metaVc.config.samplesPerFrame);
            mic.OnFrameReady += OnMicFrame;
            started = true;
            nextSilence = Time.realtimeSinceStartupAsDouble;
        }

        void OnMicFrame(int ignored, float[] pcm)
        {
            // A frame is sent as null unless input is allowed and V is held, so the index still
            // advances.
            bool send = Allowed && TalkKey;
            SendAndFilterFrame(index++, send ? pcm : null);
            // Pushes the null-frame timer one frame ahead, so Update adds no filler while the
            // microphone is delivering.
            nextSilence = Time.realtimeSinceStartupAsDouble + metaVc.config.secondsPerFrame;
            Transmitting = send;
            if (send) Status = "Говорите · вас слышат рядом";
        }

        void Update()
        {
            if (!started) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // A fresh press of V clears a denial, so permission is requested again.
            if (Keyboard.current != null && Keyboard.current.vKey.wasPressedThisFrame) denied = false;
            if (!Allowed)
            {
                mic.StopRecording(); Transmitting = false;
                Status = CourtyardVoiceSettings.MicrophoneMuted ? "Микрофон выключен" : "Удерживайте V, чтобы говорить";
            }
            else
            {
                string selected = string.IsNullOrEmpty(CourtyardVoiceSettings.Device) ? null : CourtyardVoiceSettings.Device;
                // When the selected device changes, recording stops, the new device is set, and
                // the retry delay is cleared.
                if (selected != mic.SelectedDevice)
                {
                    mic.StopRecording();
                    mic.SetSelectedDevice(selected);
                    retryAt = 0;
                }
                if (!TalkKey)
                {
                    Transmitting = false;
                    Status = "Удерживайте V, чтобы говорить";
                }
                // A start is attempted only while V is held, nothing is recording, no request is
                // pending, access was not denied and the retry time has passed.
                if (TalkKey && !mic.IsRecording && !requesting && !denied && now >= retryAt)
                    StartCoroutine(EnsureMicrophone());
            }
            // Null filler frames keep pace while not recording; if more than 0.25 s behind, whole
            // frames are skipped by index only. With 0.02 s frames and a 1 s lag, 50 frames are
            // skipped and the loop then sends the one still due.
            if (!mic.IsRecording && now >= nextSilence)
            {
                double frameSeconds = metaVc.config.secondsPerFrame;
                if (now - nextSilence > .25)
                {
                    int skipped = (int)((now - nextSilence) / frameSeconds);
                    index += skipped;
                    nextSilence += skipped * frameSeconds;
                }
                while (now >= nextSilence)
                {
                    SendAndFilterFrame(index++, null);
                    nextSilence += frameSeconds;
                }
            }
        }

        IEnumerator EnsureMicrophone()
        {
            requesting = true;
            Status = "Разрешите доступ к микрофону…";
            // Permission is requested only when not already granted; the yield waits for the
            // answer.
            if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
                yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
            bool granted = Application.HasUserAuthorization(UserAuthorization.Microphone);
            requesting = false;
            if (!granted)
            {
                denied = true;
                Status = "Нет доступа к микрофону. Разрешите его в настройках ОС.";
                yield break;
            }

            // Conditions are checked again after the wait, since the player may have released V in
            // the meantime.
            if (!Allowed || !TalkKey || mic == null) yield break;
            // Set before the start attempt, so a failed start is retried no sooner than 2 s later.
            retryAt = Time.realtimeSinceStartupAsDouble + 2;
            string device = CourtyardVoiceSettings.Device;
            // A saved device that is no longer in the device list stops the attempt with a status
            // message.
            if (!string.IsNullOrEmpty(device) && Array.IndexOf(Microphone.devices, device) < 0)
            {
                Status = "Выбранный микрофон отключён. Выберите другой.";
                yield break;
            }
            try
            {
                mic.SetSelectedDevice(string.IsNullOrEmpty(device) ? null : device);
                if (!mic.StartRecording()) Status = "Не удалось включить микрофон. Проверьте устройство.";
            }
            catch (Exception error)
            {
                mic.StopRecording();
                Status = "Не удалось включить микрофон";
                Debug.LogWarning("[Yard MetaVoice] " + error.Message);
            }
        }

        public void Shutdown()
        {
            // Clearing started halts Update; the microphone is unsubscribed and disposed before
            // being dropped.
            started = false;
            StopAllCoroutines();
            requesting = false;
            if (mic != null) { mic.OnFrameReady -= OnMicFrame; mic.Dispose(); mic = null; }
            Transmitting = false;
        }

        void OnApplicationFocus(bool value)
        {
            // Losing focus stops recording and makes Allowed false until focus returns.
            focused = value;
            if (!value) { mic?.StopRecording(); Transmitting = false; }
        }

        void OnApplicationPause(bool value)
        {
            // A pause stops recording but leaves the focus flag unchanged.
            if (value) { mic?.StopRecording(); Transmitting = false; }
        }

        void OnDestroy() { Shutdown(); }
    }
}
