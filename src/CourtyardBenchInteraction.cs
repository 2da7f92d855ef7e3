/*
 * Lets a first-person player aim at a free seat on a bench, playground ride or vehicle seat, sit
 * on it, and stand up again at a clear spot nearby. Each frame Update reads input. While standing
 * it calls RefreshFocus, which picks the reachable free seat whose boarding point lies nearest the
 * aim point and outlines it, and a use press then calls TrySit. While seated, use or jump calls
 * LeaveSeat, and in a vehicle seat the aim can pick a light control to toggle. TrySit saves the
 * CharacterController's position and shape and LeaveSeat restores them. In a networked session
 * seating and light toggles are sent as requests, and replicated state arrives through TrySit
 * during Applying or through ApplyReplicaSeat.
 */
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using ZenteTro.Multiplayer;

namespace ZenteTro
{
	[DisallowMultipleComponent]
	[RequireComponent(typeof(CharacterController), typeof(CourtyardSeatedPoses))]
	[DefaultExecutionOrder(-125)]
	public sealed class CourtyardBenchInteraction : MonoBehaviour
	{
		/// <summary>
		/// Falls back to Camera.main in Awake when left unassigned.
		/// </summary>
		public Camera viewCamera;
		/// <summary>
		/// Used both as the maximum distance from eye height to a boarding point and as the ray
		/// length when picking a vehicle light control.
		/// </summary>
		public float reach = 2.3f;

		public CourtyardBench CurrentBench { get; private set; }
		/// <summary>
		/// -1 means standing; CurrentBench and SeatIndex are set and cleared together in TrySit,
		/// ApplyReplicaSeat and LeaveSeat.
		/// </summary>
		public int SeatIndex { get; private set; } = -1;
		public bool IsSeated => SeatIndex >= 0;
		public CourtyardBench FocusedBench { get; private set; }
		public int FocusedSeat { get; private set; } = -1;
		public bool HasSeatPrompt => IsSeated || FocusedBench != null;
		/// <summary>
		/// Holds the Time.frameCount of the last frame in which this component acted on a use or
		/// jump press, so that press can be told apart from one nobody handled.
		/// </summary>
		public int ConsumedUseFrame { get; private set; } = -1;

		private CharacterController capsule;
		private FirstPersonController motor;
		private CourtyardPlayerBinding binding;
		private CourtyardItemInteraction items;
		private Animator animator;
		/// <summary>
		/// The entry position and the three capsule values below are captured only in TrySit and
		/// restored in LeaveSeat.
		/// </summary>
		private Vector3 entryPosition;
		private Vector3 originalCenter;
		private float originalHeight;
		private float originalRadius;
		/// <summary>
		/// A scan that fills either buffer is treated as a failed check, not as a clear result.
		/// </summary>
		private readonly Collider[] overlaps = new Collider[64];
		private readonly RaycastHit[] hits = new RaycastHit[64];
		private LineRenderer highlight;
		private Material highlightMaterial;
		private readonly Vector3[] highlightPoints = new Vector3[4];
		/// <summary>
		/// -1 for none, 0 for the cabin light and 1 for the instruments, matching
		/// ToggleVehicleLight(focusedLightControl == 1) and the prompt text.
		/// </summary>
		private int focusedLightControl = -1;
		private GUIStyle hint;
		/// <summary>
		/// Shown in place of the prompt until the unscaled time reaches statusUntil.
		/// </summary>
		private string status;
		private float statusUntil;
		private CourtyardVehicleLights focusedLights;

		private void Awake()
		{
			capsule = GetComponent<CharacterController>();
			motor = GetComponent<FirstPersonController>();
			binding = GetComponent<CourtyardPlayerBinding>();
			items = GetComponent<CourtyardItemInteraction>();
			animator = GetComponentInChildren<Animator>();
			if (viewCamera == null) viewCamera = Camera.main;
		}

		private void Update()
		{
			// With the cursor free, capture lost, a menu open or the body ragdolled, nothing is
			// focused and no input is handled.
			if (viewCamera == null || Cursor.lockState != CursorLockMode.Locked
				|| (binding != null && (!binding.IsCaptured || binding.MenuBlocksInput))
				|| (motor != null && motor.IsRagdoll))
			{
				ClearFocus();
				return;
			}

			var keyboard = Keyboard.current;
			var gamepad = Gamepad.current;
			// && binds tighter than ||, so the press counts from either the keyboard or the
			// gamepad.
			bool usePressed = keyboard != null && keyboard.eKey.wasPressedThisFrame
				|| gamepad != null && gamepad.buttonWest.wasPressedThisFrame;
			bool jumpPressed = keyboard != null && keyboard.spaceKey.wasPressedThisFrame
				|| gamepad != null && gamepad.buttonSouth.wasPressedThisFrame;

			if (IsSeated)
			{
				ClearFocus();
				if (CurrentBench?.vehicleSeat != null)
				{
					RefreshVehicleLightFocus();
					if (keyboard != null && keyboard.lKey.wasPressedThisFrame || gamepad != null && gamepad.dpad.left.wasPressedThisFrame)
						ToggleVehicleLight(false);
					if (keyboard != null && keyboard.iKey.wasPressedThisFrame || gamepad != null && gamepad.dpad.right.wasPressedThisFrame)
						ToggleVehicleLight(true);
					// When use and jump arrive in the same frame the light toggle is skipped and
					// the press falls through to leaving the seat; the return also skips the ride
					// follow for this frame.
					if (usePressed && !jumpPressed && focusedLightControl >= 0)
					{
						ConsumedUseFrame = Time.frameCount;
						ToggleVehicleLight(focusedLightControl == 1);
						return;
					}
				}
				// Rides move the player every seated frame, so the seat position is followed here
				// rather than only once on boarding.
				if (CurrentBench != null && CurrentBench.ride != null)
					CurrentBench.ride.FollowSeat(this);
				if (usePressed || jumpPressed)
				{
					ConsumedUseFrame = Time.frameCount;
					// Without force LeaveSeat fails when no exit spot passes TryExit; the player
					// stays seated and the message shows for two seconds.
					if (!LeaveSeat())
					{
						status = "Недостаточно места, чтобы встать";
						statusUntil = Time.unscaledTime + 2f;
					}
				}
				return;
			}

			RefreshFocus();
			if (usePressed && FocusedBench != null && FocusedSeat >= 0)
			{
				ConsumedUseFrame = Time.frameCount;
				TrySit(FocusedBench, FocusedSeat);
			}
		}

		public void RefreshFocus()
		{
			ClearFocus();
			// Holding an item, or having an item in reach, takes priority over seats, so no seat
			// is focused then.
			if ((motor != null && motor.IsRagdoll) || IsSeated || viewCamera == null || items != null && (items.HeldItem != null || items.FindCandidate() != null)) return;
			Vector2 aim = items != null ? items.AimViewport : new Vector2(0.5f, 0.62f);
			// Threshold on aspect-corrected viewport distance: with aspect 16/9, a boarding point
			// 0.05 right of the aim gives 0.05 × 1.78 ≈ 0.089 and can win, while 0.08 right gives
			// ≈ 0.142 and is rejected.
			float bestError = 0.13f;
			foreach (CourtyardBench bench in CourtyardBench.Active)
				for (int i = 0; i < CourtyardBench.Capacity; i++)
				{
					if (!bench.IsFree(i) || !CanReach(bench, i)) continue;
					Vector3 viewport = viewCamera.WorldToViewportPoint(bench.BoardingPosition(i));
					// A non-positive z means the point is behind the camera.
					if (viewport.z <= 0f) continue;
					Vector2 delta = (Vector2)viewport - aim;
					delta.x *= viewCamera.aspect;
					float error = delta.magnitude;
					// The line-of-sight raycast runs only for a candidate that would beat the
					// current best.
					if (error >= bestError || !ClearLine(viewCamera.transform.position, bench.BoardingPosition(i), bench)) continue;
					bestError = error;
					FocusedBench = bench;
					FocusedSeat = i;
				}
			if (FocusedBench != null) ShowHighlight();
		}

		private void ToggleVehicleLight(bool instruments)
		{
			// true toggles the instruments, false the cabin light; networked sessions ask the
			// server by light id instead of toggling locally.
			CourtyardVehicleLights lights = CurrentBench.vehicleSeat.carRoot.GetComponent<CourtyardVehicleLights>();
			if (lights == null) return;
			CourtyardWorldSync world = CourtyardWorldSync.Instance;
			if (world != null && world.Networked) GetComponent<CourtyardNetworkActions>()?.ToggleVehicleLightServerRpc(world.VehicleLightId(lights), instruments);
			else lights.Toggle(instruments);
		}

		private void RefreshVehicleLightFocus()
		{
			CourtyardVehicleLights lights = CurrentBench.vehicleSeat.carRoot.GetComponent<CourtyardVehicleLights>();
			if (lights == null) return;
			Vector2 aim = items != null ? items.AimViewport : new Vector2(0.5f, 0.5f);
			// A negative result means the aim ray hit no control within reach.
			int control = lights.FindControl(viewCamera.ViewportPointToRay(aim), reach, out Vector3 hitPoint);
			if (control < 0 || !ClearLine(viewCamera.transform.position, hitPoint, CurrentBench)) return;
			focusedLights = lights;
			focusedLightControl = control;
			lights.SetFocus(control);
		}

		private bool CanReach(CourtyardBench bench, int index)
		{
			Vector3 boardingPoint = bench.BoardingPosition(index);
			Vector3 eye = transform.position + Vector3.up * 0.7f;
			if (Vector3.Distance(eye, boardingPoint) > reach) return false;
			// Vehicle seats decide boarding themselves; a plain bench without a ride needs the
			// player more than 0.05 units in front of the boarding point along Forward, so a
			// player level with or behind it cannot sit; rides skip the side check.
			if (bench.vehicleSeat != null ? !bench.vehicleSeat.CanBoardFrom(transform.position) : bench.ride == null && Vector3.Dot(transform.position - boardingPoint, bench.Forward) <= 0.05f) return false;
			return ClearLine(eye, boardingPoint, bench);
		}

		private bool ClearLine(Vector3 from, Vector3 to, CourtyardBench bench)
		{
			Vector3 delta = to - from;
			// Casts on all layers, ignoring triggers; any hit that belongs to neither the player,
			// the bench, its car root nor its ride blocks the line.
			int hitCount = Physics.RaycastNonAlloc(from, delta.normalized, hits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
			if (hitCount == hits.Length) return false; // Do not treat an overflowed scan as a clear line.
			for (int i = 0; i < hitCount; i++)
			{
				Transform actualHit = hits[i].transform;
				if (!actualHit.IsChildOf(transform) && !actualHit.IsChildOf(bench.transform)
					&& (bench.vehicleSeat == null || !actualHit.IsChildOf(bench.vehicleSeat.carRoot))
					&& (bench.ride == null || !actualHit.IsChildOf(bench.ride.transform))) return false;
			}
			return true;
		}

		public bool TrySit(CourtyardBench bench, int index)
		{
			CourtyardWorldSync world = CourtyardWorldSync.Instance;
			bool applyingReplica = world != null && world.Networked && world.Applying;
			// When replaying server state (applyingReplica) the local checks on ragdoll, free
			// seat, reach, grounding and held item are skipped, since the server has already
			// decided.
			if (!isActiveAndEnabled || IsSeated || bench == null
				|| (!applyingReplica && ((motor != null && motor.IsRagdoll) || !bench.IsFree(index) || !CanReach(bench, index)
					|| motor != null && !motor.Grounded || items != null && items.HeldItem != null)))
				return false;
			// A networked client only sends a request here and returns its result; the seat is
			// taken later when the server's state is applied.
			if (world != null && world.Networked && !world.Applying)
				return GetComponent<CourtyardNetworkActions>().RequestSeat(bench, index);
			// Replays claim the seat the server reserved, local play claims it directly; a failed
			// claim leaves every field untouched.
			if (!(applyingReplica ? bench.ClaimReserved(index, this) : bench.TryClaim(index, this))) return false;
			entryPosition = transform.position;
			originalCenter = capsule.center;
			originalHeight = capsule.height;
			originalRadius = capsule.radius;
			CurrentBench = bench;
			SeatIndex = index;
			// The CharacterController is disabled while the transform is moved and reshaped,
			// because an enabled controller would resist the teleport.
			capsule.enabled = false;
			Vector3 seat = bench.SeatPosition(index);
			// Takes the seat's horizontal position but keeps the entry height, and faces the
			// bench's Facing.
			transform.SetPositionAndRotation(new Vector3(seat.x, entryPosition.y, seat.z), bench.Facing);
			// The seated capsule is smaller (radius 0.26, height 1.25, center 0.95 up) so it fits
			// the seat.
			capsule.radius = 0.26f;
			capsule.height = 1.25f;
			capsule.center = Vector3.up * 0.95f;
			capsule.enabled = true;
			if (motor != null) motor.SetSeated(true);
			GetComponent<CourtyardSeatedPoses>()?.BeginSitting();
			// Rides and vehicle seats leave the controller disabled so it does not collide while
			// they move the player.
			if (bench.ride != null) { capsule.enabled = false; bench.ride.Board(this); }
			if (bench.vehicleSeat != null) { capsule.enabled = false; }
			ClearFocus();
			return true;
		}

		/// <summary>
		/// Mirrors replicated seat state without claims, checks or saving the entry values; a null
		/// bench means standing and gets a fixed 0.5 / 1.8 / 0.9 capsule rather than the saved
		/// shape.
		/// </summary>
		public void ApplyReplicaSeat(CourtyardBench bench, int index)
		{
			// Dismounts from any previous ride before switching, so that ride no longer carries
			// this player.
			if (CurrentBench != null && CurrentBench.ride != null) CurrentBench.ride.Dismount(this);
			CurrentBench = bench; SeatIndex = index;
			if (motor != null) motor.SetSeated(bench != null);
			capsule.enabled = false;
			capsule.radius = bench != null ? 0.26f : 0.5f;
			capsule.height = bench != null ? 1.25f : 1.8f;
			capsule.center = Vector3.up * (bench != null ? 0.95f : 0.9f);
			// The controller is re-enabled only when standing or on a plain bench.
			capsule.enabled = bench == null || bench.ride == null && bench.vehicleSeat == null;
			if (bench != null && bench.ride != null) bench.ride.Board(this);
		}

		public bool LeaveSeat(bool force = false)
		{
			if (!IsSeated) return false;
			// Exit search order: spots around the vehicle exit or in front of the seat, then one
			// unit above the entry position, and only with force the raw entry position.
			Vector3 exit = entryPosition;
			bool found = false;
			if (CurrentBench != null)
			{
				Vector3 seat = CurrentBench.SeatPosition(SeatIndex);
				if (CurrentBench.vehicleSeat != null)
				{
					CourtyardVehicleSeat vehicleSeat = CurrentBench.vehicleSeat;
					for (int i = 0; i < 5 && !found; i++)
					{
						// Alternating lateral offsets: i = 0, 1, 2, 3, 4 give 0, +0.65, -0.65,
						// +1.3, -1.3.
						float sideways = i == 0 ? 0f : (i % 2 == 1 ? 1 : -1) * ((i + 1) / 2) * 0.65f;
						found = TryExit(vehicleSeat.ExitPosition + CurrentBench.Forward * sideways, out exit);
					}
				}
				// Prefer a normal clear step, then search a small lateral lane.
				for (int i = 0; !found && CurrentBench.vehicleSeat == null && i < 5; i++)
				{
					float sideways = i == 0 ? 0f : (i % 2 == 1 ? 1 : -1) * ((i + 1) / 2) * 0.65f;
					// Each candidate is 1.05 ahead of the seat along Forward and shifted sideways
					// along the bench's own transform.forward.
					Vector3 candidate = seat + CurrentBench.Forward * 1.05f + CurrentBench.transform.forward * sideways;
					found = TryExit(candidate, out exit);
				}
			}
			if (!found) found = TryExit(entryPosition + Vector3.up, out exit);
			if (!found && !force) return false;
			if (!found) exit = entryPosition;

			// The seat and ride are released only after an exit is settled, so a failed search
			// leaves the claim in place.
			if (CurrentBench != null)
			{
				if (CurrentBench.ride != null) CurrentBench.ride.Dismount(this);
				CurrentBench.Release(this);
			}
			CurrentBench = null;
			SeatIndex = -1;
			CourtyardWorldSync world = CourtyardWorldSync.Instance;
			// A stand request goes to the server only for local changes, not while the server's
			// state is being applied.
			if (world != null && world.Networked && !world.Applying) GetComponent<CourtyardNetworkActions>()?.StandServerRpc();
			capsule.enabled = false;
			// Keeps only the yaw, so the player stands upright whatever tilt the seat had.
			transform.SetPositionAndRotation(exit, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
			capsule.radius = originalRadius;
			capsule.height = originalHeight;
			capsule.center = originalCenter;
			capsule.enabled = true;
			if (motor != null) motor.SetSeated(false);
			GetComponent<CourtyardSeatedPoses>()?.EndSitting();
			var netAnimator = GetComponent<NetworkCharacterAnimator>();
			if (netAnimator != null) netAnimator.UseLocalMotion();
			return true;
		}

		/// <summary>
		/// A candidate passes when a 3-unit ray cast from one unit above it hits ground with
		/// normal.y at least 0.7 (about 46° slope at most), within 0.45 of the entry height, and
		/// not part of the bench or its car.
		/// </summary>
		private bool TryExit(Vector3 candidate, out Vector3 exit)
		{
			exit = candidate;
			if (!Physics.Raycast(candidate + Vector3.up, Vector3.down, out RaycastHit hit, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
				|| hit.normal.y < 0.7f || Mathf.Abs(hit.point.y - entryPosition.y) > 0.45f
				|| CurrentBench != null && hit.transform.IsChildOf(CurrentBench.transform)
				|| CurrentBench?.vehicleSeat != null && hit.transform.IsChildOf(CurrentBench.vehicleSeat.carRoot))
				return false;
			// The spot is lifted 0.04 above the ground, then tested with the saved standing
			// capsule.
			exit.y = hit.point.y + 0.04f;
			Vector3 center = exit + originalCenter;
			// Half the distance between the capsule's end-sphere centers: height 1.8, radius 0.5
			// gives 0.4.
			float half = Mathf.Max(0f, originalHeight * 0.5f - originalRadius);
			int count = Physics.OverlapCapsuleNonAlloc(center + Vector3.up * half, center - Vector3.up * half, originalRadius, overlaps, ~0, QueryTriggerInteraction.Ignore);
			if (count == overlaps.Length) return false; // An overflowed scan cannot prove the exit is free.
			// Anything overlapping that is not part of the player blocks the exit.
			for (int i = 0; i < count; i++) if (!overlaps[i].transform.IsChildOf(transform)) return false;
			return true;
		}

		/// <summary>
		/// Also clears the focus shown on the vehicle lights and hides the seat outline.
		/// </summary>
		private void ClearFocus()
		{
			FocusedBench = null;
			FocusedSeat = -1;
			if (focusedLights != null) focusedLights.SetFocus(-1);
			focusedLights = null;
			focusedLightControl = -1;
			if (highlight != null) highlight.enabled = false;
		}

		/// <summary>
		/// Builds the outline once on layer 2, Unity's Ignore Raycast layer; if the shader cannot
		/// be loaded nothing is drawn and creation is tried again on the next call.
		/// </summary>
		private void ShowHighlight()
		{
			if (highlight == null)
			{
				GameObject line = new GameObject("Free bench seat highlight");
				line.layer = 2;
				highlight = line.AddComponent<LineRenderer>();
				Shader shader = Resources.Load<Shader>("Shaders/ThrowPreview");
				if (shader == null) { Destroy(line); highlight = null; return; }
				highlightMaterial = new Material(shader);
				highlight.sharedMaterial = highlightMaterial;
				highlight.useWorldSpace = true; highlight.loop = true; highlight.widthMultiplier = 0.024f;
				highlight.startColor = highlight.endColor = new Color(0.2f, 1f, 0.75f, 0.95f);
				highlight.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				highlight.receiveShadows = false;
			}
			// Vehicle seats outline the boarding point, other seats the seat itself, lifted 0.025
			// to sit just above the surface.
			Vector3 center = (FocusedBench.vehicleSeat != null ? FocusedBench.BoardingPosition(FocusedSeat) : FocusedBench.SeatPosition(FocusedSeat)) + Vector3.up * 0.025f;
			// The outline is 0.5 wide along the bench's transform.forward and 0.32 deep along
			// Forward.
			Vector3 side = FocusedBench.transform.forward * 0.25f;
			Vector3 front = FocusedBench.Forward * 0.16f;
			highlight.positionCount = 4;
			highlightPoints[0] = center - side - front;
			highlightPoints[1] = center + side - front;
			highlightPoints[2] = center + side + front;
			highlightPoints[3] = center - side + front;
			highlight.SetPositions(highlightPoints);
			highlight.enabled = true;
		}

		private void OnGUI()
		{
			if (!HasSeatPrompt || Cursor.lockState != CursorLockMode.Locked
				|| binding != null && binding.MenuBlocksInput) return;
			if (hint == null) { hint = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 17 }; }
			// The text is built in layers that override one another: base prompt, then ride, then
			// vehicle, then light control, with a pending status message last.
			string text = IsSeated ? "B — позы · E / Пробел — встать"
				: $"E — сесть · Место {FocusedSeat + 1} · Свободно {FocusedBench.FreeCount}/{CourtyardBench.Capacity}";
			if (Gamepad.current != null)
				text = IsSeated ? "↑ — позы · X / A — встать"
					: $"X — сесть · Место {FocusedSeat + 1} · Свободно {FocusedBench.FreeCount}/{CourtyardBench.Capacity}";
			CourtyardPlaygroundRide ride = IsSeated ? CurrentBench?.ride : FocusedBench?.ride;
			if (ride != null) text = IsSeated ? (ride.kind == CourtyardPlaygroundRide.Kind.Slide ? "Горка · E / Пробел — слезть" : "W/S — раскачиваться · E / Пробел — слезть") : "E — " + ride.ActionName;
			if (ride != null && Gamepad.current != null) text = IsSeated ? (ride.kind == CourtyardPlaygroundRide.Kind.Slide ? "Горка · X / A — слезть" : "Левый стик — раскачиваться · X / A — слезть") : "X — " + ride.ActionName;
			CourtyardVehicleSeat vehicle = IsSeated ? CurrentBench?.vehicleSeat : FocusedBench?.vehicleSeat;
			if (vehicle != null) text = IsSeated ? "Волга · E / Пробел — выйти" : "E — сесть в Волгу · " + vehicle.seatName;
			if (vehicle != null && Gamepad.current != null) text = IsSeated ? "Волга · X / A — выйти" : "X — сесть в Волгу · " + vehicle.seatName;
			if (vehicle != null && IsSeated)
			{
				if (focusedLights != null && focusedLightControl >= 0)
				{
					bool lightOn = focusedLightControl == 0 ? focusedLights.CabinOn : focusedLights.InstrumentsOn;
					string key = Gamepad.current != null ? "X" : "E";
					string target = focusedLightControl == 0 ? "потолочный плафон" : "подсветку приборов";
					text = $"{key} — {(lightOn ? "выключить" : "включить")} {target}";
					text += Gamepad.current != null ? "\nA — выйти" : "\nПробел — выйти";
				}
				else text += "\nНаведи на плафон или приборы, чтобы переключить свет";
			}
			if (Time.unscaledTime < statusUntil) text = status;
			// Capped at 570 pixels, leaving at least 14 pixels on each side on narrow screens.
			float width = Mathf.Min(570, Screen.width - 28);
			GUI.Box(new Rect((Screen.width - width) / 2f, Screen.height - 85f, width, 52f), text, hint);
		}

		/// <summary>
		/// Forces a stand even without a free exit spot, so a disabled player never keeps a seat
		/// claimed.
		/// </summary>
		private void OnDisable() { LeaveSeat(true); ClearFocus(); }
		private void OnDestroy()
		{
			if (highlight != null) Destroy(highlight.gameObject);
			if (highlightMaterial != null) Destroy(highlightMaterial);
		}
	}
}
