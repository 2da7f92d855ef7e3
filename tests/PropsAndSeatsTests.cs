/*
 * End-to-end tests drive the courtyard game through scripted input: props that are picked up,
 * inspected, thrown and pushed, benches and their pose wheel, playground rides, and the Volga's
 * seats, lights and cabin audio. Every test starts either offline through PlayAlone or in a hosted
 * room through HostWithGuest, and must do so before using the fixture's accessors, since these
 * resolve the local player afresh on each access. Guest actions are simulated by invoking the
 * guest's RPC methods through reflection with Deliver, and each test ends with NoExceptions.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZenteTro;
using ZenteTro.Multiplayer;

namespace Courtyard.Tests
{
    /// <summary>Props, benches, rides and the Volga, offline and in a hosted room.</summary>
    public abstract class PropsAndSeatsFixture : GameFixture
    {
        /// <summary>The local player: the room's owned player, or the offline scene player.</summary>
        protected static GameObject Me => CourtyardSession.Instance.LocalPlayer?.gameObject ?? Find<CourtyardItemInteraction>().gameObject;
        /// <summary>
        /// These accessors re-read Me on every use, so after HostWithGuest they follow the room's
        /// owned player instead of the offline scene player.
        /// </summary>
        protected static CourtyardItemInteraction Items => Me.GetComponent<CourtyardItemInteraction>();
        protected static CourtyardBenchInteraction Seating => Me.GetComponent<CourtyardBenchInteraction>();
        protected static Transform Player => Me.transform;
        protected static CourtyardWorldSync Sync => CourtyardWorldSync.Instance;
        /// <summary>
        /// No sort order is requested, so the array order is unspecified; callers that use First
        /// rely on there being exactly one match or on any match being acceptable.
        /// </summary>
        protected static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        /// <summary>
        /// First throws InvalidOperationException when no prop has this display name, which fails
        /// the test at the point of lookup.
        /// </summary>
        protected static CourtyardPickupItem Prop(string name) => All<CourtyardPickupItem>().First(i => i.displayName == name);

        protected static void Shows(params string[] texts) { foreach (string text in texts) Assert.Contains(text, Screen); }
        /// <summary>
        /// Only the horizontal distance counts: y is dropped, so a seated player and a seat point
        /// at different heights can still be Near.
        /// </summary>
        protected static bool Near(Vector3 a, Vector3 b, float distance) => new Vector2(a.x - b.x, a.z - b.z).magnitude < distance;
        /// <summary>
        /// Boot must run before any Run step, and the one-second waits give the menu time to appear
        /// and the offline scene time to load.
        /// </summary>
        protected void PlayAlone() { Boot(); Run("wait 1", "click Играть одному", "wait 1"); }

        /// <summary>Hosts a room, lets a guest (client 1) connect and get ready, and starts the match.</summary>
        protected CourtyardNetworkActions HostWithGuest()
        {
            Boot();
            // Hosting happens before the guest connects, so NetworkHost already has a server for
            // RemoteConnect to join.
            Run("wait 1", "click Создать комнату", "wait 1");
            // The session's protocol string, encoded as UTF-8, is the connection payload; the
            // assertion fails the test if the host rejects the guest.
            Assert.True(NetworkHost.RemoteConnect(1, Encoding.UTF8.GetBytes(CourtyardSession.Protocol)));
            // Client 1 is the guest connected just above; client 0 is the host, as the ownership
            // checks in the room tests assume.
            var guest = CourtyardNetworkPlayer.Players.First(p => p.OwnerClientId == 1);
            guest.SetProfileServerRpc(new Unity.Collections.FixedString64Bytes("Гость"), 0);
            guest.SetReadyServerRpc(true);
            // The host readies up only after the guest is ready, so the match can start once the
            // host clicks through to the courtyard.
            Run("click Я готов", "wait 1", "click Выйти во двор", "wait 1");
            Assert.True(Sync.Networked);
            return guest.GetComponent<CourtyardNetworkActions>();
        }

        /// <summary>Runs a player's RPC as the transport would deliver it.</summary>
        protected static void Deliver(CourtyardNetworkActions actions, string rpc, params object[] args) =>
            typeof(CourtyardNetworkActions).GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(actions, args);

        /// <summary>Teleports the player (capsule off, as the game does) with the given yaw.</summary>
        protected static void Place(Vector3 position, float yaw)
        {
            // The controller is switched off around the move because an enabled
            // CharacterController can keep its own position and undo a direct transform change.
            var capsule = Player.GetComponent<CharacterController>();
            capsule.enabled = false;
            Player.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            capsule.enabled = true;
        }

        /// <summary>Looks down with the mouse, then moves the player until the game's aim ray meets the point.</summary>
        protected void AimAt(Vector3 point, float yaw, int pitch = -150)
        {
            // The first guess stands the player 1.6 m behind the point along the yaw; with yaw 90
            // the forward is +x, so a point at (5, 0.1, 2) puts the player at (3.4, 0, 2).
            Place(new Vector3(point.x, 0f, point.z) - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 1.6f, yaw);
            // A negative pitch looks down; the half-second wait lets the camera settle before the
            // aim ray is read.
            Run("mouse 0 " + pitch, "wait 0.5");
            // Three correction passes let the position converge, since moving the player also
            // changes the camera and so the ray.
            for (int pass = 0; pass < 3; pass++)
            {
                var ray = Items.GetAimRay();
                // The ray is followed to the target's height: t = (point.y - origin.y) /
                // direction.y, so an origin at y 1.6, a point at y 0.1 and a direction.y of -0.5
                // give t = 3. The horizontal miss at that height becomes the shift.
                Vector3 shift = point - ray.GetPoint((point.y - ray.origin.y) / ray.direction.y);
                // Only x and z are corrected, so the player stays on the ground and keeps the yaw.
                Place(Player.position + new Vector3(shift.x, 0f, shift.z), yaw);
                Run("wait 0.5");
            }
        }
    }

    /// <summary>
    /// Each prop test uses the scene's ball, found by its display name, and mostly reaches it
    /// through TakeBall.
    /// </summary>
    public class PropsTests : PropsAndSeatsFixture
    {
        CourtyardPickupItem TakeBall()
        {
            var ball = Prop("Мяч");
            // A yaw of 90 faces +x, which later tests rely on when they check a throw that travels
            // along x.
            AimAt(ball.transform.position, 90f);
            // The prompt is checked only after FocusedItem is confirmed, so a failure here shows
            // whether aiming or the interface went wrong.
            Assert.Same(ball, Items.FocusedItem);
            Shows("label  Мяч", "E — поднять");
            // After the pick-up both HeldItem and the ball's own IsHeld must agree.
            Run("press e", "wait 0.2");
            Assert.True(Items.HeldItem == ball && ball.IsHeld);
            Shows("E / Q — опустить · ПКМ — осмотреть · Клик ЛКМ — бросить · Удержание — дуга");
            return ball;
        }

        /// <summary>
        /// The four cases cover dropping with E and with Q offline, dropping with Q in a room, and
        /// carrying in first person.
        /// </summary>
        [Theory]
        [InlineData(false, "e", false)]
        [InlineData(false, "q", false)]
        [InlineData(true, "q", false)]
        [InlineData(false, "q", true)]
        public void AimedPropShowsItsNameTakesWithEAndGoesDownWithEOrQ(bool room, string dropKey, bool firstPerson)
        {
            if (room) HostWithGuest(); else PlayAlone();
            // The C key switches to first person, which moves the carry point in front of the
            // camera.
            if (firstPerson) Run("press c", "wait 0.1");
            var ball = TakeBall();
            Run("wait 0.5");
            // In first person the ball must rest within 5 cm of the camera-local carry point
            // (0.18, -0.12, 0.32).
            if (firstPerson) Assert.InRange(Vector3.Distance(ball.transform.position, Camera.main.transform.TransformPoint(new Vector3(0.18f, -0.12f, 0.32f))), 0f, 0.05f);
            // While held in a room, the host (client 0) must own item 0 in the world sync.
            if (room) Assert.Equal(0ul, Sync.ItemOwner(0));
            Run("press " + dropKey, "wait 1.5");
            Assert.True(Items.HeldItem == null && !ball.IsHeld);
            // After 1.5 s the released ball must have settled close to the ground, between 0.08
            // and 0.3 m high, and 0.2 to 1.5 m from the player.
            Assert.InRange(ball.transform.position.y, 0.08f, 0.3f);
            Assert.InRange(Vector3.Distance(ball.transform.position, Player.position), 0.2f, 1.5f);
            // Releasing clears ownership back to the Nobody sentinel.
            if (room) Assert.Equal(CourtyardWorldSync.Nobody, Sync.ItemOwner(0));
            NoExceptions();
        }

        [Fact]
        public void APropAimedAtBeyondReachOffersNothing()
        {
            PlayAlone();
            var ball = Prop("Мяч");
            // A shallower pitch of -100 makes AimAt stand the player farther back for the ray to
            // reach the ball, which puts the ball out of reach.
            AimAt(ball.transform.position, 90f, pitch: -100);
            var ray = Items.GetAimRay();
            // The cross product of the ray direction with the offset to the ball gives the ball's
            // distance from the ray (the direction comes from an aim ray and is treated as unit
            // length); under 5 cm means the ray truly passes through the ball, so only distance
            // can explain the missing focus.
            Assert.True(Vector3.Cross(ray.direction, ball.transform.position - ray.origin).magnitude < 0.05f);
            Assert.True(Vector3.Distance(Player.position, ball.transform.position) > 2.5f);
            Assert.Null(Items.FocusedItem);
            Assert.DoesNotContain("E — поднять", Screen);
            Run("press e", "wait 0.2");
            Assert.False(ball.IsHeld);
            NoExceptions();
        }

        [Fact]
        public void HoldingTheRightButtonInspectsTheProp()
        {
            PlayAlone();
            var ball = TakeBall();
            // The yaw is stored so the test can prove that dragging the mouse while inspecting
            // rotates the preview, not the player.
            float yaw = Player.eulerAngles.y;
            Run("hold rightButton", "wait 0.2");
            Assert.True(Items.IsInspecting);
            Shows("Мышь — вращать · Колесо — приблизить · Отпусти ПКМ — закончить осмотр");
            var preview = Camera.main.transform.Find("Item inspection preview");
            // While inspected, the held ball's renderer is forced off so only the preview copy is
            // drawn.
            Assert.True(ball.GetComponent<Renderer>().forceRenderingOff);
            Quaternion turned = preview.localRotation;
            Run("mouse 40 0", "scroll -120", "wait 0.1");
            Assert.True(Quaternion.Angle(turned, preview.localRotation) > 5f);
            // A wheel of -120 moves the preview away by 120 × 0.0007 from 0.55, giving 0.634 on
            // local z, checked to three decimals.
            Assert.Equal(0.55f + 120f * 0.0007f, preview.localPosition.z, 3);
            Assert.Equal(yaw, Player.eulerAngles.y, 2);
            Run("release rightButton", "wait 0.2");
            // Releasing the right button must end the inspection and restore the ball's renderer
            // while the ball stays held.
            Assert.False(Items.IsInspecting || ball.GetComponent<Renderer>().forceRenderingOff);
            Assert.Same(ball, Items.HeldItem);
            NoExceptions();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheLeftButtonThrowsAlongTheAimOrHeldShowsTheArcAndTheWheelSetsTheLob(bool hold)
        {
            PlayAlone();
            var ball = TakeBall();
            // The view is raised before throwing so the throw leaves on an upward line.
            Run("mouse 0 90", "wait 0.5");
            if (hold)
            {
                Run("hold leftButton", "wait 0.1");
                // After 0.1 s the hold is still treated as a possible click; by 0.3 s it has
                // become a prepared throw, so the switch from click to hold comes between those
                // times.
                Assert.False(Items.IsPreparingThrow);
                Run("wait 0.2");
                // The preview must have more than one point and a first-contact point, which the
                // on-screen ring marks.
                Assert.True(Items.IsPreparingThrow && Items.ThrowPreview.PointCount > 1 && Items.ThrowPreview.HasContact);
                Shows("Сила 42% · Кольцо — первое касание");
                // One wheel step of 120 adds six points of strength, taking 42% to 48% as the next
                // check shows.
                Run("scroll 120");
                Shows("Сила 48%");
                Run("release leftButton", "wait 0.02");
                // The higher lob from the wheel gives the released ball an upward speed above 3.
                Assert.True(ball.Body.linearVelocity.y > 3f);
            }
            else Run("press leftButton");
            // A held throw at 48% must leave at 9.75, and a click at throwSpeed, compared to one
            // decimal.
            Assert.Equal(hold ? 9.75f : Items.throwSpeed, ball.Body.linearVelocity.magnitude, 1);
            // The throw records the player's transform as Thrower and clears the hand.
            Assert.True(Items.HeldItem == null && ball.Thrower == Player);
            Vector3 start = Player.position;
            Run("wait 3");
            Vector3 flight = ball.transform.position - start;
            // With the yaw of 90 set in TakeBall, the ball must fly over 3 m along +x and drift
            // less than 1.5 m sideways.
            Assert.True(flight.x > 3f && Mathf.Abs(flight.z) < 1.5f);
            Assert.InRange(ball.transform.position.y, 0.05f, 0.4f);
            NoExceptions();
        }

        [Fact]
        public void ATakenSpotRefusesTheRelease()
        {
            PlayAlone();
            var ball = TakeBall();
            // A shelf over the chest and the carry point leaves no free spot on the way out.
            var shelf = new GameObject("Low shelf");
            shelf.AddComponent<BoxCollider>().size = new Vector3(2f, 0.3f, 2f);
            shelf.transform.position = ball.transform.position;
            // Both the Q drop and the left-button throw must be refused, so the ball is still held
            // afterwards.
            Run("press q", "press leftButton", "wait 0.2");
            Assert.True(Items.HeldItem == ball && ball.IsHeld);
            NoExceptions();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WalkingIntoAPropPushesIt(bool room)
        {
            if (room) HostWithGuest(); else PlayAlone();
            var ball = Prop("Мяч");
            Vector3 before = ball.transform.position;
            // Subtracting before.y puts the player on the ground at y 0, 1.6 m on the -x side of
            // the ball and facing it with yaw 90.
            Place(before - new Vector3(1.6f, before.y, 0f), 90f);
            // One second of W walks the capsule through the ball's spot; the prop must then have
            // moved more than 0.3 m along +x.
            Run("wait 0.2", "hold w", "wait 1", "release w", "wait 0.5");
            Assert.True(ball.transform.position.x - before.x > 0.3f);
            NoExceptions();
        }

        [Fact]
        public void InARoomAPropHeldByOnePlayerCannotBeTakenByAnother()
        {
            var guest = HostWithGuest();
            var ball = Prop("Мяч");
            // The guest is placed within a metre of the ball so that only ownership, not distance,
            // decides its requests.
            guest.transform.position = ball.transform.position + new Vector3(1f, -0.12f, 0f);
            TakeBall();
            // While the host holds item 0, the guest's take request must leave the host (client 0)
            // as owner.
            Deliver(guest, "TakeServerRpc", 0);
            Assert.Equal(0ul, Sync.ItemOwner(0));
            // Down again, the guest takes it: the host gets no prompt, and its request is refused.
            Run("press q", "wait 0.5");
            // Once the ball is down, the same request from the guest succeeds, making client 1 the
            // owner.
            Deliver(guest, "TakeServerRpc", 0);
            Assert.Equal(1ul, Sync.ItemOwner(0));
            Run("wait 0.5");
            Assert.DoesNotContain("E — поднять", Screen);
            // The host pressing E must not take a ball that the guest owns.
            Run("press e", "wait 0.1");
            Assert.Null(Items.HeldItem);
            // The host's own take request, run on the server, is refused and the refusal message
            // is shown to the host.
            Deliver(Me.GetComponent<CourtyardNetworkActions>(), "TakeServerRpc", 0);
            Run("wait 0.1");
            Shows("Предмет уже занят или слишком далеко.");
            Assert.Equal(1ul, Sync.ItemOwner(0));
            // Item index 0 and the ball's current position come first, followed by two zero
            // vectors; a release from the owner frees the item and clears IsHeld.
            Deliver(guest, "ReleaseServerRpc", 0, ball.transform.position, Vector3.zero, Vector3.zero);
            Assert.True(Sync.ItemOwner(0) == CourtyardWorldSync.Nobody && !ball.IsHeld);
            NoExceptions();
        }
    }

    public class BenchTests : PropsAndSeatsFixture
    {
        /// <summary>
        /// The plain bench is the first active one that is neither a ride seat nor a car seat;
        /// repeated access assumes the Active order does not change during a test.
        /// </summary>
        static CourtyardBench Bench => CourtyardBench.Active.First(b => b.ride == null && b.vehicleSeat == null);
        static CourtyardSeatedPoses Poses => Me.GetComponent<CourtyardSeatedPoses>();

        /// <summary>
        /// The default of 3 is for an empty bench; the room test passes 2 because the guest already
        /// sits on seat 0.
        /// </summary>
        void SitOnMiddleSeat(int free = 3)
        {
            AimAt(Bench.SeatPosition(1), 0f);
            // The prompt numbers seats from one, so index 1 shows as seat 2.
            Shows($"E — сесть · Место 2 · Свободно {free}/3");
            Run("press e", "wait 0.2");
            Assert.True(Seating.CurrentBench == Bench && Seating.SeatIndex == 1);
            Shows("B — позы · E / Пробел — встать");
        }

        [Theory]
        [InlineData("e")]
        [InlineData("space")]
        public void EOnAFreeSeatSitsAndEOrSpaceStandsBesideTheBench(string key)
        {
            PlayAlone();
            SitOnMiddleSeat();
            Vector3 seat = Bench.SeatPosition(1);
            // Seated, the player stands horizontally within 1 cm of the seat point.
            Assert.True(Near(seat, Player.position, 0.01f));
            // The seated pose holds one hips height, and the first-person view stays at head height.
            Transform hips = Me.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Hips);
            Run("press c", "wait 1");
            float height = hips.position.y, eye = Camera.main.transform.position.y;
            // A 24-second wait spans several automatic pose changes, yet the hips and the
            // first-person eye must keep the heights measured after one second.
            Run("wait 24");
            Assert.Equal(height, hips.position.y, 2);
            Assert.Equal(eye, Camera.main.transform.position.y, 2);
            Run("press " + key, "wait 0.5");
            // Half a second after standing the player is already back on the ground, within -0.05
            // to 0.1.
            Assert.InRange(Player.position.y, -0.05f, 0.1f);
            Run("wait 1");
            Assert.True(!Seating.IsSeated && Bench.IsFree(1));
            // The player stands 1.05 m in front of the seat along the bench's Forward.
            Assert.True(Near(seat + Bench.Forward * 1.05f, Player.position, 0.05f));
            Assert.InRange(Player.position.y, -0.05f, 0.1f);
            // A jump right after standing shows that Space works again as a jump and does not stay
            // bound to leaving the seat.
            Run("press space", "wait 0.3");
            Assert.True(Player.position.y > 0.5f);
            NoExceptions();
        }

        [Fact]
        public void WithTheAnimatorOnThePlayersRootTheSamplingRigCopiesTheSkeletonOnce()
        {
            // A bare player is built here with the Animator and avatar on its root and a Hips bone
            // with one Spine child.
            var player = new GameObject("Player");
            player.AddComponent<Animator>().avatar = new Avatar { name = "Root avatar" };
            var hips = new GameObject("Hips");
            hips.transform.SetParent(player.transform, false);
            new GameObject("Spine").transform.SetParent(hips.transform, false);
            // The rig is checked straight after AddComponent, before any frame runs.
            player.AddComponent<CourtyardSeatedPoses>();
            Transform rig = player.transform.Find("Bench clip sampling rig");
            // The rig must hold only a copy of Hips, not of itself or of other children of the
            // root.
            Assert.Equal(new[] { "Hips" }, rig.Cast<Transform>().Select(t => t.name));
            // The copied Hips holds exactly one child, the Spine, so each bone is copied once.
            Assert.Equal(1, rig.Find("Hips").childCount);
        }

        [Fact]
        public void WithNoClearSpotThePlayerStaysSeated()
        {
            PlayAlone();
            SitOnMiddleSeat();
            var crate = new GameObject("Blocking crate");
            crate.AddComponent<BoxCollider>().size = new Vector3(8f, 3f, 4f);
            // The 8 × 3 × 4 crate stands 2.4 m on -z from the bench with its bottom at y 0,
            // filling the ground where the player would stand.
            crate.transform.position = new Vector3(Bench.transform.position.x, 1.5f, Bench.transform.position.z - 2.4f);
            Run("press e", "wait 0.2");
            Assert.True(Seating.IsSeated);
            Shows("Недостаточно места, чтобы встать");
            NoExceptions();
        }

        [Fact]
        public void BOpensThePoseWheelWhoseSectorsPickPoses()
        {
            PlayAlone();
            SitOnMiddleSeat();
            Run("press b");
            Assert.True(Poses.IsOpen);
            // The wheel lists six sectors, Auto and five fixed poses, each with its digit key.
            Shows("label  НА СКАМЕЙКЕ", "1 / Авто", "2 / Откинуться", "3 / Нога на ногу", "4 / Руки за головой", "5 / Руки на коленях", "6 / Семечки");
            Run("press digit3");
            Assert.False(Poses.IsOpen);
            // Picking a digit closes the wheel and sets both the selection and the active pose.
            Assert.True(Poses.Selection == BenchPose.CrossedLegs && Poses.ActivePose == BenchPose.CrossedLegs);
            // Escape closes the wheel without also opening the pause menu.
            Run("press b", "press escape");
            Assert.False(Poses.IsOpen || Me.GetComponent<CourtyardPauseMenu>().IsOpen);
            // A second B closes the wheel that the first one opened.
            Run("press b", "press b");
            Assert.False(Poses.IsOpen);
            // A click on the sector straight below the centre (the fourth) picks its pose.
            Run("press b");
            // The cursor goes 170 pixels straight down from (960, 540); the code's own comment
            // names this the centre and the sector the fourth.
            UnityEngine.InputSystem.InputHost.SetMousePosition(new Vector2(960f, 540f - 170f));
            Run("wait 0.05", "press leftButton");
            Assert.False(Poses.IsOpen);
            // The clicked sector sets its pose, and the click does not stand the player up.
            Assert.True(Poses.ActivePose == BenchPose.HandsBehindHead && Seating.IsSeated);
            NoExceptions();
        }

        [Fact]
        public void AutoMovesToAnotherPoseAfterFiveToNineSeconds()
        {
            PlayAlone();
            SitOnMiddleSeat();
            Assert.Equal(BenchPose.Auto, Poses.Selection);
            // At 4.7 s the automatic choice has not yet left Relaxed, the pose it starts with.
            Run("wait 4.7");
            Assert.Equal(BenchPose.Relaxed, Poses.ActivePose);
            // By 9.1 s in total the pose has changed, matching a switch between five and nine
            // seconds, while the selection stays on Auto.
            Run("wait 4.4");
            Assert.NotEqual(BenchPose.Relaxed, Poses.ActivePose);
            Assert.Equal(BenchPose.Auto, Poses.Selection);
            NoExceptions();
        }

        [Fact]
        public void TheSeedsPoseThrowsShellsOnItsEvent()
        {
            PlayAlone();
            SitOnMiddleSeat();
            Run("press b", "press digit6");
            Assert.Equal(BenchPose.SunflowerSeeds, Poses.ActivePose);
            // The first shell burst comes between 1.1 and 1.3 s after the pose is picked.
            Run("wait 1.1");
            Assert.Equal(0, Poses.ShellBursts);
            Run("wait 0.2");
            Assert.Equal(1, Poses.ShellBursts);
            // Each burst emits two particles from the player's shell particle system.
            Assert.Equal(2, Me.transform.Find("Sunflower seed shells").GetComponent<ParticleSystem>().particleCount);
            Run("wait 2");
            // A second burst has come by 3.3 s.
            Assert.Equal(2, Poses.ShellBursts);
            NoExceptions();
        }

        [Fact]
        public void InARoomSeatsGoThroughTheHostOneSeatAPlayer()
        {
            var guest = HostWithGuest();
            // The bench id from the world sync is what the sit RPC carries to the host.
            int bench = Sync.BenchId(Bench);
            // The guest stands one metre in -z from seat 0 so that distance is not the reason for
            // any refusal.
            guest.transform.position = Bench.SeatPosition(0) - Vector3.forward;
            Deliver(guest, "SitServerRpc", bench, 0);
            Assert.False(Sync.SeatFree(Bench, 0));
            SitOnMiddleSeat(free: 2);
            Assert.False(Sync.SeatFree(Bench, 1));
            // A second seat for a seated player, or a taken seat, is refused.
            Deliver(guest, "SitServerRpc", bench, 2);
            Assert.True(Sync.SeatFree(Bench, 2));
            // The host's own request for the guest's seat fails with the taken-seat message, and
            // the host keeps seat index 1.
            Deliver(Me.GetComponent<CourtyardNetworkActions>(), "SitServerRpc", bench, 0);
            Run("wait 0.1");
            Shows("Это место уже занято или недоступно.");
            Assert.Equal(1, Seating.SeatIndex);
            Run("press e", "wait 0.5");
            // Standing frees seat 1 in the world sync as well.
            Assert.True(!Seating.IsSeated && Sync.SeatFree(Bench, 1));
            NoExceptions();
        }
    }

    public class RideTests : PropsAndSeatsFixture
    {
        /// <summary>
        /// First throws when the scene has no ride of this kind.
        /// </summary>
        static CourtyardPlaygroundRide Ride(CourtyardPlaygroundRide.Kind kind) => All<CourtyardPlaygroundRide>().First(r => r.kind == kind);

        void Board(CourtyardPlaygroundRide ride, Vector3 spot, float yaw, string prompt)
        {
            AimAt(spot, yaw);
            Shows(prompt);
            Run("press e", "wait 0.1");
            Assert.Same(ride, Seating.CurrentBench?.ride);
            Assert.Same(Seating, ride.Rider);
            // In a room the world sync records seat 0 as taken, and offline it records none, so
            // HasSeat must equal Networked.
            Assert.Equal(Sync.Networked, Sync.HasSeat(0));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WAndSPumpTheSwingTheRiderFollowsTheSeatAndELeaves(bool room)
        {
            if (room) HostWithGuest(); else PlayAlone();
            var swing = Ride(CourtyardPlaygroundRide.Kind.Swing);
            Board(swing, swing.boardingPoint.position, 0f, "E — сесть на качели");
            Shows("W/S — раскачиваться · E / Пробел — слезть");
            var shin = Me.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            // The extremes start at the opposite limits so the first sample sets both.
            float lowest = float.MaxValue, highest = float.MinValue, biggest = 0f;
            Run("hold w");
            for (int i = 0; i < 40; i++)
            {
                Run("wait 0.1");
                biggest = Mathf.Max(biggest, Mathf.Abs(swing.Angle));
                // The shin's offset along the seat's right axis tracks the legs; a spread of over
                // 5 cm shows them pumping.
                float legs = Vector3.Dot(shin.position - swing.seat.position, swing.seat.right);
                lowest = Mathf.Min(lowest, legs); highest = Mathf.Max(highest, legs);
                // Every sample must keep the player's root 0.55 m below seat 0 along the seat's
                // up, so the rider follows the moving seat.
                Assert.True(Vector3.Distance(Seating.CurrentBench.SeatPosition(0) - Seating.CurrentBench.transform.up * 0.55f, Player.position) < 0.01f);
            }
            Run("release w");
            // Four seconds of W must swing the seat past 20 degrees.
            Assert.True(biggest > 20f && highest - lowest > 0.05f);
            Run("press e", "wait 0.5");
            Assert.True(!Seating.IsSeated && swing.Rider == null && !Sync.HasSeat(0));
            NoExceptions();
        }

        [Fact]
        public void TheSeesawTipsToItsLimitAndSpaceLeaves()
        {
            PlayAlone();
            var seesaw = Ride(CourtyardPlaygroundRide.Kind.Seesaw);
            // The seat with negative local z is the back one; the front one is left free.
            var back = CourtyardBench.Active.First(b => b.ride == seesaw && b.transform.localPosition.z < 0f);
            Board(seesaw, back.SeatPosition(0), 0f, "E — сесть на балансир");
            Run("hold w", "wait 2");
            float tipped = seesaw.Angle;
            // Two seconds of W tip the seesaw to its maximumAngle, compared to one decimal.
            Assert.Equal(seesaw.maximumAngle, Mathf.Abs(tipped), 1);
            Run("release w", "hold s", "wait 2", "release s");
            Assert.InRange(Mathf.Abs(seesaw.Angle), seesaw.maximumAngle - 0.5f, seesaw.maximumAngle);
            // After S the angle is near the limit on the other side, so the product of the two
            // angles is negative.
            Assert.True(tipped * seesaw.Angle < 0f);
            Run("press space", "wait 1.5");
            Assert.True(!Seating.IsSeated && seesaw.Rider == null);
            NoExceptions();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheSlideCarriesTheRiderToItsEndInOnePointEightSeconds(bool room)
        {
            if (room) HostWithGuest(); else PlayAlone();
            var slide = Ride(CourtyardPlaygroundRide.Kind.Slide);
            Board(slide, slide.boardingPoint.position, 180f, "E — скатиться с горки");
            Shows("Горка · E / Пробел — слезть");
            // At 1.6 s the rider is still on the slide, 80 to 99 percent of the way down.
            Run("wait 1.6");
            Assert.True(Seating.IsSeated);
            Assert.InRange(slide.SlideProgress, 0.8f, 0.99f);
            // By 2.0 s the ride has ended, the player is off and the seat is cleared in the world
            // sync.
            Run("wait 0.4");
            Assert.True(!Seating.IsSeated && slide.Rider == null && !Sync.HasSeat(0));
            // The player is left within 1.5 m of slideEnd, on the ground.
            Assert.True(Near(slide.slideEnd.position, Player.position, 1.5f));
            Assert.InRange(Player.position.y, -0.05f, 0.1f);
            NoExceptions();
        }
    }

    public class VolgaTests : PropsAndSeatsFixture
    {
        static CourtyardVehicleLights Lights => Find<CourtyardVehicleLights>();
        /// <summary>
        /// Benches without a vehicle seat are skipped by the null check, and First throws if no
        /// seat has this name.
        /// </summary>
        static CourtyardBench Seat(string name) => CourtyardBench.Active.First(b => b.vehicleSeat?.seatName == name);

        void BoardDriver()
        {
            AimAt(Seat("Водитель").vehicleSeat.BoardingPosition, 90f);
            Shows("E — сесть в Волгу · Водитель");
            Run("press e", "wait 0.6");
            Assert.Same(Seat("Водитель"), Seating.CurrentBench);
            Shows("Волга · E / Пробел — выйти");
        }

        /// <summary>Turns the seated first-person view onto the point with the mouse (0.4° a pixel).</summary>
        void LookAt(Vector3 point)
        {
            // The first pass brings the view close; the second corrects what the camera's movement
            // left over.
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 view = Camera.main.transform.forward, want = point - Camera.main.transform.position;
                // The yaw is the signed angle between the two directions flattened onto the ground
                // plane, positive for a turn to the right about up.
                float yaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(view, Vector3.up), Vector3.ProjectOnPlane(want, Vector3.up), Vector3.up);
                // The pitch is the change in elevation, from the asin of each direction's vertical
                // part; the camera's forward is already unit length.
                float pitch = Mathf.Asin(want.normalized.y) * Mathf.Rad2Deg - Mathf.Asin(view.y) * Mathf.Rad2Deg;
                // Invariant formatting keeps a decimal point whatever the culture; a 20-degree yaw
                // becomes 50 mouse units at 0.4 degrees each.
                Run(FormattableString.Invariant($"mouse {yaw / 0.4f} {pitch / 0.4f}"), "wait 0.1");
            }
        }

        [Fact]
        public void TheVolgaBoardsFromItsSideTogglesItsLightsAndLetsOutAtTheDoor()
        {
            PlayAlone();
            // Aiming at the passenger boarding point with yaw 270 shows the passenger prompt, and
            // from there the driver's seat cannot be boarded.
            AimAt(Seat("Пассажир").vehicleSeat.BoardingPosition, 270f);
            Shows("E — сесть в Волгу · Пассажир");
            Assert.False(Seat("Водитель").vehicleSeat.CanBoardFrom(Player.position));
            BoardDriver();
            var lights = Lights;
            // The seated hips move with the car at once.
            Transform hips = Me.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Hips);
            Vector3 seated = hips.position;
            // The lights' transform is shifted 1 m on x; within one short wait the seated hips
            // must follow within 2 cm.
            lights.transform.position += Vector3.right;
            Run("wait 0.05");
            Assert.True(Vector3.Distance(seated + Vector3.right, hips.position) < 0.02f);
            lights.transform.position -= Vector3.right;
            Run("press l");
            Assert.True(lights.CabinOn && lights.ceilingLight.enabled);
            Run("press i");
            Assert.True(lights.InstrumentsOn);
            Run("press l", "press i");
            // With both switched back off, State is 0.
            Assert.Equal(0, lights.State);
            // E on an aimed control switches it instead of leaving the car.
            Run("press c", "wait 0.1");
            Transform body = lights.carRenderer.transform;
            // The ceiling target's centre is taken in the car body's local space, hence the
            // TransformPoint.
            LookAt(body.TransformPoint(lights.ceilingTarget.center));
            Shows("E — включить потолочный плафон / Пробел — выйти");
            // E on an aimed control switches it and leaves the player seated.
            Run("press e", "wait 0.1");
            Assert.True(lights.CabinOn && Seating.IsSeated);
            Shows("E — выключить потолочный плафон");
            LookAt(body.TransformPoint(lights.instrumentTarget.center));
            Shows("E — включить подсветку приборов");
            Run("press e", "wait 0.1");
            Assert.True(lights.InstrumentsOn);
            Run("press space", "wait 1");
            Assert.False(Seating.IsSeated);
            // Space leaves the car and the player ends within 10 cm of the driver's ExitPosition.
            Assert.InRange(Vector3.Distance(Seat("Водитель").vehicleSeat.ExitPosition, Player.position), 0f, 0.1f);
            NoExceptions();
        }

        [Fact]
        public void InsideOutsideSoundsAreMuffledAndRainDrumsOnTheRoof()
        {
            PlayAlone();
            // Rain is turned on first, so the roof sound's only other condition is the rain
            // volume.
            Find<CourtyardEnvironment>().SetWeather(CourtyardEnvironment.Weather.Rain, true);
            var bark = Find<CourtyardDog>().barkSource;
            var filter = bark.GetComponent<AudioLowPassFilter>();
            var audio = Camera.main.GetComponent<CourtyardVehicleAudio>();
            Run("wait 0.2");
            // Outside the car the dog's bark plays at full volume with its low-pass filter off.
            Assert.Equal(1f, bark.volume, 3);
            Assert.False(filter.enabled);
            BoardDriver();
            // After boarding, CabinBlend is fully 1 and outside sources take exteriorVolume and
            // exteriorCutoff.
            Assert.Equal(1f, audio.CabinBlend);
            Assert.Equal(audio.exteriorVolume, bark.volume, 3);
            Assert.True(filter.enabled);
            Assert.Equal(audio.exteriorCutoff, filter.cutoffFrequency, 0);
            // Rain drums on the roof only while it rains and the rain volume is above zero.
            Assert.False(audio.RoofSource.isPlaying);
            CourtyardAudioSettings.SetRainVolume(0.8f);
            // The log returned by Run must name the roof rain sound once the rain volume goes to
            // 0.8.
            Assert.Contains("[sound] RainOnCarRoof_CC0", Run("wait 0.1"));
            Assert.True(audio.RoofSource.isPlaying && audio.RoofSource.volume > 0.4f);
            Find<CourtyardEnvironment>().SetWeather(CourtyardEnvironment.Weather.Clear, true);
            Run("wait 0.1");
            // Clear weather stops the roof sound within 0.1 s.
            Assert.False(audio.RoofSource.isPlaying);
            Run("press e", "wait 1");
            Assert.False(Seating.IsSeated);
            // Getting out restores the bark's full volume and turns its filter off.
            Assert.Equal(1f, bark.volume, 3);
            Assert.False(filter.enabled);
            NoExceptions();
        }

        [Fact]
        public void InARoomOnlyAnOccupantTogglesTheCarLights()
        {
            var guest = HostWithGuest();
            var driver = Seat("Водитель");
            // The guest, beside the passenger door, is refused the driver's seat (wrong side) and the lights.
            guest.transform.position = Seat("Пассажир").vehicleSeat.BoardingPosition - Vector3.up * 0.5f;
            Deliver(guest, "SitServerRpc", Sync.BenchId(driver), 0);
            Assert.True(Sync.SeatFree(driver, 0));
            // A light toggle from a guest who is not in the car is refused.
            Deliver(guest, "ToggleVehicleLightServerRpc", 0, false);
            Assert.False(Lights.CabinOn);
            BoardDriver();
            Assert.False(Sync.SeatFree(driver, 0));
            Run("press l", "wait 0.2", "press i", "wait 0.2");
            Assert.True(Lights.CabinOn && Lights.InstrumentsOn);
            // The same toggle is still refused while only the host sits in the car.
            Deliver(guest, "ToggleVehicleLightServerRpc", 0, false);
            Assert.True(Lights.CabinOn);
            Run("press space", "wait 1");
            // Leaving the car frees the driver's seat in the world sync.
            Assert.True(Sync.SeatFree(driver, 0));
            NoExceptions();
        }

        [Fact]
        public void AGuestGetsTheCarLightsFromTheHost()
        {
            Boot();
            // Here the game joins as a client, so the world sync must become a mirror of the
            // host's state.
            Run("wait 1", "click Подключиться", "wait 0.5");
            // The first object JoinAsClient returns is taken as the host's player, whose client
            // RPCs are then delivered by hand.
            var host = NetworkHost.JoinAsClient(1, CourtyardSession.Instance.playerPrefab, 0, 1)[0].GetComponent<CourtyardNetworkActions>();
            Run("wait 0.2");
            Assert.True(Sync.IsMirror);
            // The array is passed as the RPC's single argument; the checks show a value of 3
            // turning on both the cabin light and the instruments.
            Deliver(host, "VehicleLightsClientRpc", (object)new byte[] { 3 });
            Assert.True(Lights.CabinOn && Lights.InstrumentsOn);
            // A two-byte array changes nothing: State stays at 3.
            Deliver(host, "VehicleLightsClientRpc", (object)new byte[] { 0, 0 });
            Assert.Equal(3, Lights.State);
            // A value of 2 leaves only the instruments on.
            Deliver(host, "VehicleLightsClientRpc", (object)new byte[] { 2 });
            Assert.True(!Lights.CabinOn && Lights.InstrumentsOn);
            NoExceptions();
        }
    }
}
