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
    /// <summary>Jobs 13–16: props, benches, rides and the Volga, offline and in a hosted room.</summary>
    public abstract class PropsAndSeatsFixture : GameFixture
    {
        /// <summary>The local player: the room's owned player, or the offline scene player.</summary>
        protected static GameObject Me => CourtyardSession.Instance.LocalPlayer?.gameObject ?? Find<CourtyardItemInteraction>().gameObject;
        protected CourtyardItemInteraction Items => Me.GetComponent<CourtyardItemInteraction>();
        protected CourtyardBenchInteraction Seating => Me.GetComponent<CourtyardBenchInteraction>();
        protected Transform Player => Items.transform;

        protected void PlayAlone() { Boot(); Run("wait 1", "click Играть одному", "wait 1"); }

        /// <summary>Hosts a room, lets a guest (client 1) connect and get ready, and starts the match.</summary>
        protected CourtyardNetworkActions HostWithGuest()
        {
            Boot();
            Run("wait 1", "click Создать комнату", "wait 1");
            Assert.True(NetworkHost.RemoteConnect(1, Encoding.UTF8.GetBytes(CourtyardSession.Protocol)));
            var guest = CourtyardNetworkPlayer.Players.First(p => p.OwnerClientId == 1);
            guest.SetProfileServerRpc(new Unity.Collections.FixedString64Bytes("Гость"), 0);
            guest.SetReadyServerRpc(true);
            Run("click Я готов", "wait 1", "click Выйти во двор", "wait 1");
            Assert.True(CourtyardWorldSync.Instance.Networked);
            return guest.GetComponent<CourtyardNetworkActions>();
        }

        /// <summary>Runs an RPC of a remote player's actions as the transport would deliver it.</summary>
        protected static void Deliver(CourtyardNetworkActions actions, string rpc, params object[] args) =>
            typeof(CourtyardNetworkActions).GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(actions, args);

        protected static CourtyardPickupItem Prop(string name) =>
            UnityEngine.Object.FindObjectsByType<CourtyardPickupItem>(FindObjectsSortMode.None).First(i => i.displayName == name);

        /// <summary>Teleports the player (capsule off, as the game does) with the given yaw.</summary>
        protected void Place(Vector3 position, float yaw)
        {
            var capsule = Player.GetComponent<CharacterController>();
            capsule.enabled = false;
            Player.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            capsule.enabled = true;
        }

        /// <summary>
        /// Looks down with the mouse, then places the player so the game's aim ray meets the point
        /// (two passes, letting the camera settle).
        /// </summary>
        protected void AimAt(Vector3 point, float yaw, int pitch = -150)
        {
            Place(new Vector3(point.x, 0f, point.z) - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 1.6f, yaw);
            Run("mouse 0 " + pitch, "wait 0.5");
            for (int pass = 0; pass < 3; pass++)
            {
                var ray = Items.GetAimRay();
                Vector3 hit = ray.GetPoint((point.y - ray.origin.y) / ray.direction.y);
                Vector3 shift = point - hit; shift.y = 0f;
                Place(Player.position + shift, yaw);
                Run("wait 0.5");
            }
        }
    }

    public class PropsTests : PropsAndSeatsFixture
    {
        [Theory]
        [InlineData(false, "e")]
        [InlineData(false, "q")]
        [InlineData(true, "q")]
        public void AimedPropShowsItsNameTakesWithEAndGoesDownWithEOrQ(bool room, string dropKey)
        {
            if (room) HostWithGuest(); else PlayAlone();
            var ball = Prop("Мяч");
            AimAt(ball.transform.position, 90f);
            Assert.Same(ball, Items.FocusedItem);
            Assert.Contains("label  Мяч", Screen);
            Assert.Contains("E — поднять", Screen);
            Run("press e", "wait 0.2");
            Assert.Same(ball, Items.HeldItem);
            Assert.True(ball.IsHeld);
            Assert.Contains("E / Q — опустить · ПКМ — осмотреть · Клик ЛКМ — бросить · Удержание — дуга", Screen);
            if (room) Assert.Equal(NetworkManager.Singleton.LocalClientId, CourtyardWorldSync.Instance.ItemOwner(0));
            Run("press " + dropKey, "wait 1.5");
            Assert.Null(Items.HeldItem);
            Assert.False(ball.IsHeld);
            Assert.InRange(ball.transform.position.y, 0.08f, 0.3f);
            Assert.InRange(Vector3.Distance(ball.transform.position, Player.position), 0.3f, 1.5f);
            if (room) Assert.Equal(CourtyardWorldSync.Nobody, CourtyardWorldSync.Instance.ItemOwner(0));
            NoExceptions();
        }

        CourtyardPickupItem TakeBall()
        {
            var ball = Prop("Мяч");
            AimAt(ball.transform.position, 90f);
            Run("press e", "wait 0.2");
            Assert.Same(ball, Items.HeldItem);
            return ball;
        }

        [Fact]
        public void HoldingTheRightButtonInspectsTheProp()
        {
            PlayAlone();
            var ball = TakeBall();
            float yaw = Player.eulerAngles.y;
            Run("hold rightButton", "wait 0.2");
            Assert.True(Items.IsInspecting);
            Assert.Contains("Мышь — вращать · Колесо — приблизить · Отпусти ПКМ — закончить осмотр", Screen);
            var preview = Camera.main.transform.Find("Item inspection preview");
            Assert.NotNull(preview);
            Assert.True(ball.GetComponent<Renderer>().forceRenderingOff);
            Quaternion turned = preview.localRotation;
            Run("mouse 40 0", "scroll -120", "wait 0.1");
            Assert.True(Quaternion.Angle(turned, preview.localRotation) > 5f);
            Assert.Equal(0.55f + 120f * 0.0007f, preview.localPosition.z, 3);
            Assert.Equal(yaw, Player.eulerAngles.y, 2);
            Run("release rightButton", "wait 0.2");
            Assert.False(Items.IsInspecting);
            Assert.False(ball.GetComponent<Renderer>().forceRenderingOff);
            Assert.Same(ball, Items.HeldItem);
            NoExceptions();
        }

        [Fact]
        public void AClickThrowsThePropAlongTheAimAndItLands()
        {
            PlayAlone();
            var ball = TakeBall();
            Run("mouse 0 90", "wait 0.5");
            Vector3 start = Player.position;
            Run("press leftButton", "wait 0.1");
            Assert.Null(Items.HeldItem);
            Assert.True(ball.Body.linearVelocity.magnitude > 5f);
            Assert.Same(Player, ball.Thrower);
            Run("wait 3");
            Vector3 flight = ball.transform.position - start;
            Assert.True(flight.x > 4f, "flew to " + ball.transform.position);
            Assert.InRange(Mathf.Abs(flight.z), 0f, 1.5f);
            Assert.InRange(ball.transform.position.y, 0.05f, 0.4f);
            NoExceptions();
        }

        [Fact]
        public void HoldingTheLeftButtonShowsTheArcAndTheWheelSetsTheLobStrength()
        {
            PlayAlone();
            var ball = TakeBall();
            Run("mouse 0 90", "wait 0.5", "hold leftButton", "wait 0.1");
            Assert.False(Items.IsPreparingThrow);
            Run("wait 0.2");
            Assert.True(Items.IsPreparingThrow);
            Assert.Contains("Сила 42% · Кольцо — первое касание", Screen);
            Assert.True(Items.ThrowPreview.PointCount > 1 && Items.ThrowPreview.HasContact);
            Run("scroll 120");
            Assert.Equal(9.75f, Items.lobSpeed, 3);
            Assert.Contains("Сила 48%", Screen);
            Run("release leftButton", "wait 0.02");
            Assert.Null(Items.HeldItem);
            Vector3 velocity = ball.Body.linearVelocity;
            Assert.True(velocity.y > 3f && velocity.x > 4f, "lob " + velocity);
            Assert.Equal(9.75f, velocity.magnitude, 0);
            Run("wait 3");
            Assert.InRange(ball.transform.position.y, 0.05f, 0.4f);
            Assert.True(ball.transform.position.x - Player.position.x > 3f);
            NoExceptions();
        }

        [Fact]
        public void ATakenSpotRefusesTheRelease()
        {
            PlayAlone();
            var ball = TakeBall();
            var bottle = Prop("Бутылка");
            bottle.Body.isKinematic = true;
            bottle.transform.position = ball.transform.position;
            Run("press q", "press leftButton", "wait 0.2");
            Assert.Same(ball, Items.HeldItem);
            Assert.True(ball.IsHeld);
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
            Place(before - new Vector3(1.6f, before.y, 0f), 90f);
            Run("wait 0.2", "hold w", "wait 1", "release w", "wait 0.5");
            Assert.True(ball.transform.position.x - before.x > 0.3f, "ball at " + ball.transform.position);
            NoExceptions();
        }

        [Fact]
        public void InARoomAPropHeldByOnePlayerCannotBeTakenByAnother()
        {
            var guest = HostWithGuest();
            var sync = CourtyardWorldSync.Instance;
            var ball = Prop("Мяч");
            Place(ball.transform.position - new Vector3(1f, 0.12f, 0f), 90f);
            guest.transform.position = ball.transform.position + new Vector3(1f, -0.12f, 0f);
            // The host takes the ball: the guest's request is refused.
            TakeBall();
            Deliver(guest, "TakeServerRpc", 0);
            Assert.Equal(0ul, sync.ItemOwner(0));
            Assert.Same(ball, Items.HeldItem);
            // The host puts it down and the guest takes it: the host gets no prompt, and its request is refused.
            Run("press q", "wait 0.5");
            Deliver(guest, "TakeServerRpc", 0);
            Assert.Equal(1ul, sync.ItemOwner(0));
            Run("wait 0.5");
            Assert.Null(Items.FocusedItem);
            Assert.DoesNotContain("E — поднять", Screen);
            Run("press e", "wait 0.1");
            Assert.Null(Items.HeldItem);
            Deliver(Me.GetComponent<CourtyardNetworkActions>(), "TakeServerRpc", 0);
            Run("wait 0.1");
            Assert.Contains("Предмет уже занят или слишком далеко.", Screen);
            Assert.Equal(1ul, sync.ItemOwner(0));
            // The guest's release goes through the server and frees the ball.
            Deliver(guest, "ReleaseServerRpc", 0, ball.transform.position, Vector3.zero, Vector3.zero);
            Assert.Equal(CourtyardWorldSync.Nobody, sync.ItemOwner(0));
            Assert.False(ball.IsHeld);
            NoExceptions();
        }
    }

    public class BenchTests : PropsAndSeatsFixture
    {
        protected static CourtyardBench PlainBench => CourtyardBench.Active.First(b => b.ride == null && b.vehicleSeat == null);
        protected CourtyardSeatedPoses Poses => Me.GetComponent<CourtyardSeatedPoses>();

        void SitOnMiddleSeat()
        {
            AimAt(PlainBench.SeatPosition(1), 0f);
            Assert.Same(PlainBench, Seating.FocusedBench);
            Assert.Equal(1, Seating.FocusedSeat);
            Assert.Contains("E — сесть · Место 2 · Свободно 3/3", Screen);
            Run("press e", "wait 0.2");
            Assert.True(Seating.IsSeated);
            Assert.Same(PlainBench, Seating.CurrentBench);
            Assert.Contains("B — позы · E / Пробел — встать", Screen);
        }

        [Theory]
        [InlineData("e")]
        [InlineData("space")]
        public void EOnAFreeSeatSitsAndEOrSpaceStandsBesideTheBench(string key)
        {
            PlayAlone();
            SitOnMiddleSeat();
            Vector3 seat = PlainBench.SeatPosition(1);
            Assert.Equal(seat.x, Player.position.x, 2);
            Assert.Equal(seat.z, Player.position.z, 2);
            Run("press " + key, "wait 1.5");
            Assert.False(Seating.IsSeated);
            Assert.True(PlainBench.IsFree(1));
            Vector3 expected = seat + PlainBench.Forward * 1.05f;
            Assert.InRange(Vector3.Distance(new Vector3(expected.x, 0f, expected.z), new Vector3(Player.position.x, 0f, Player.position.z)), 0f, 0.05f);
            Assert.InRange(Player.position.y, -0.05f, 0.1f);
            NoExceptions();
        }

        [Fact]
        public void WithNoClearSpotThePlayerStaysSeated()
        {
            PlayAlone();
            Vector3 entry = PlainBench.SeatPosition(1) - Vector3.forward * 2f;
            SitOnMiddleSeat();
            var wall = new GameObject("Blocking crate");
            var box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(8f, 3f, 4f);
            wall.transform.position = new Vector3(PlainBench.transform.position.x, 1.5f, -5f);
            Run("press e", "wait 0.2");
            Assert.True(Seating.IsSeated);
            Assert.Contains("Недостаточно места, чтобы встать", Screen);
            NoExceptions();
        }

        [Fact]
        public void BOpensThePoseWheelWhoseSectorsPickPoses()
        {
            PlayAlone();
            SitOnMiddleSeat();
            Run("press b");
            Assert.True(Poses.IsOpen);
            Assert.Contains("label  НА СКАМЕЙКЕ", Screen);
            foreach (string pose in new[] { "1 / Авто", "2 / Откинуться", "3 / Нога на ногу", "4 / Руки за головой", "5 / Руки на коленях", "6 / Семечки" })
                Assert.Contains(pose, Screen);
            Run("press digit3");
            Assert.False(Poses.IsOpen);
            Assert.Equal(BenchPose.CrossedLegs, Poses.Selection);
            Assert.Equal(BenchPose.CrossedLegs, Poses.ActivePose);
            Run("press b", "press escape");
            Assert.False(Poses.IsOpen);
            Assert.False(Me.GetComponent<CourtyardPauseMenu>().IsOpen);
            Run("press b", "press b");
            Assert.False(Poses.IsOpen);
            // A click on the sector straight below the centre (the fourth) picks its pose.
            Run("press b");
            UnityEngine.InputSystem.InputHost.SetMousePosition(new Vector2(960f, 540f - 170f));
            Run("wait 0.05", "press leftButton");
            Assert.False(Poses.IsOpen);
            Assert.Equal(BenchPose.HandsBehindHead, Poses.ActivePose);
            Assert.True(Seating.IsSeated);
            NoExceptions();
        }

        [Fact]
        public void AutoMovesToAnotherPoseAfterFiveToNineSeconds()
        {
            PlayAlone();
            SitOnMiddleSeat();
            Assert.Equal(BenchPose.Auto, Poses.Selection);
            Assert.Equal(BenchPose.Relaxed, Poses.ActivePose);
            Run("wait 4.7");
            Assert.Equal(BenchPose.Relaxed, Poses.ActivePose);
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
            Run("wait 1.1");
            Assert.Equal(0, Poses.ShellBursts);
            Run("wait 0.2");
            Assert.Equal(1, Poses.ShellBursts);
            var shells = Me.GetComponentInChildren<ParticleSystem>();
            Assert.Equal("Sunflower seed shells", shells.name);
            Assert.Equal(2, shells.particleCount);
            Run("wait 2");
            Assert.Equal(2, Poses.ShellBursts);
            NoExceptions();
        }

        [Fact]
        public void InARoomSeatsGoThroughTheHostOneSeatAPlayer()
        {
            var guest = HostWithGuest();
            var host = Me.GetComponent<CourtyardNetworkActions>();
            var sync = CourtyardWorldSync.Instance;
            int bench = sync.BenchId(PlainBench);
            guest.transform.position = PlainBench.SeatPosition(0) - Vector3.forward;
            Deliver(guest, "SitServerRpc", bench, 0);
            Assert.False(sync.SeatFree(PlainBench, 0));
            // The host sits on the middle seat, the guest holding the first.
            AimAt(PlainBench.SeatPosition(1), 0f);
            Assert.Contains("E — сесть · Место 2 · Свободно 2/3", Screen);
            Run("press e", "wait 0.2");
            Assert.True(Seating.IsSeated);
            Assert.Equal(1, Seating.SeatIndex);
            Assert.False(sync.SeatFree(PlainBench, 1));
            // A taken seat, or a second seat for a seated player, is refused.
            Deliver(guest, "SitServerRpc", bench, 2);
            Assert.True(sync.SeatFree(PlainBench, 2));
            Deliver(host, "SitServerRpc", bench, 0);
            Run("wait 0.1");
            Assert.Contains("Это место уже занято или недоступно.", Screen);
            Assert.Equal(1, Seating.SeatIndex);
            Run("press e", "wait 0.5");
            Assert.False(Seating.IsSeated);
            Assert.True(sync.SeatFree(PlainBench, 1));
            NoExceptions();
        }
    }

    public class RideTests : PropsAndSeatsFixture
    {
        static CourtyardPlaygroundRide Ride(CourtyardPlaygroundRide.Kind kind) =>
            UnityEngine.Object.FindObjectsByType<CourtyardPlaygroundRide>(FindObjectsSortMode.None).First(r => r.kind == kind);

        void Board(CourtyardPlaygroundRide ride, Vector3 spot, float yaw, string prompt)
        {
            AimAt(spot, yaw);
            Assert.Same(ride, Seating.FocusedBench?.ride);
            Assert.Contains(prompt, Screen);
            Run("press e", "wait 0.1");
            Assert.True(Seating.IsSeated);
            Assert.Same(ride, Seating.CurrentBench.ride);
            Assert.Same(Seating, ride.Rider);
        }

        [Fact]
        public void WAndSPumpTheSwingTheRiderFollowsTheSeatAndELeaves()
        {
            PlayAlone();
            var swing = Ride(CourtyardPlaygroundRide.Kind.Swing);
            Board(swing, swing.boardingPoint.position, 0f, "E — сесть на качели");
            Assert.Contains("W/S — раскачиваться · E / Пробел — слезть", Screen);
            var shin = Me.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            float lowest = float.MaxValue, highest = float.MinValue, biggest = 0f;
            Run("hold w");
            for (int i = 0; i < 40; i++)
            {
                Run("wait 0.1");
                biggest = Mathf.Max(biggest, Mathf.Abs(swing.Angle));
                float reach = Vector3.Dot(shin.position - swing.seat.position, swing.seat.right);
                lowest = Mathf.Min(lowest, reach); highest = Mathf.Max(highest, reach);
                Vector3 seat = Seating.CurrentBench.SeatPosition(0) - Seating.CurrentBench.transform.up * 0.55f;
                Assert.True(Vector3.Distance(seat, Player.position) < 0.01f, "rider off the seat");
            }
            Run("release w");
            Assert.True(biggest > 20f, "swing angle " + biggest);
            Assert.True(highest - lowest > 0.05f, "legs " + lowest + ".." + highest);
            Run("press e", "wait 0.5");
            Assert.False(Seating.IsSeated);
            Assert.Null(swing.Rider);
            NoExceptions();
        }

        [Fact]
        public void TheSeesawTipsToItsLimitAndSpaceLeaves()
        {
            PlayAlone();
            var seesaw = Ride(CourtyardPlaygroundRide.Kind.Seesaw);
            var back = CourtyardBench.Active.First(b => b.ride == seesaw && b.transform.localPosition.z < 0f);
            Board(seesaw, back.SeatPosition(0), 0f, "E — сесть на балансир");
            Run("hold w", "wait 2");
            Assert.Equal(seesaw.maximumAngle, Mathf.Abs(seesaw.Angle), 1);
            Run("wait 1");
            Assert.InRange(Mathf.Abs(seesaw.Angle), seesaw.maximumAngle - 0.5f, seesaw.maximumAngle);
            Run("release w", "hold s", "wait 2", "release s");
            Assert.InRange(Mathf.Abs(seesaw.Angle), seesaw.maximumAngle - 0.5f, seesaw.maximumAngle);
            Run("press space", "wait 1.5");
            Assert.False(Seating.IsSeated);
            Assert.Null(seesaw.Rider);
            NoExceptions();
        }

        [Fact]
        public void TheSlideCarriesTheRiderToItsEndInOnePointEightSeconds()
        {
            PlayAlone();
            var slide = Ride(CourtyardPlaygroundRide.Kind.Slide);
            Board(slide, slide.boardingPoint.position, 180f, "E — скатиться с горки");
            Assert.Contains("Горка · E / Пробел — слезть", Screen);
            Run("wait 1.6");
            Assert.True(Seating.IsSeated);
            Assert.InRange(slide.SlideProgress, 0.8f, 0.99f);
            Run("wait 0.4");
            Assert.False(Seating.IsSeated);
            Assert.Null(slide.Rider);
            Vector3 end = slide.slideEnd.position;
            Assert.InRange(new Vector2(Player.position.x - end.x, Player.position.z - end.z).magnitude, 0f, 1.5f);
            Assert.InRange(Player.position.y, -0.05f, 0.1f);
            NoExceptions();
        }
    }

    public class VolgaTests : PropsAndSeatsFixture
    {
        static CourtyardVehicleLights Lights => Find<CourtyardVehicleLights>();
        static CourtyardBench SeatBench(string seatName) => CourtyardBench.Active.First(b => b.vehicleSeat != null && b.vehicleSeat.seatName == seatName);

        /// <summary>Walks up to the driver's door (west side), checks the prompt and boards.</summary>
        void BoardDriver()
        {
            var driver = SeatBench("Водитель");
            AimAt(driver.vehicleSeat.BoardingPosition, 90f);
            Assert.Same(driver, Seating.FocusedBench);
            Assert.Contains("E — сесть в Волгу · Водитель", Screen);
            Run("press e", "wait 0.6");
            Assert.Same(driver, Seating.CurrentBench);
            Assert.Contains("Волга · E / Пробел — выйти", Screen);
        }

        /// <summary>In first person, turns the seated player so the view meets the point.</summary>
        void LookAt(Vector3 point)
        {
            var root = Me.GetComponent<StarterAssets.FirstPersonController>().CinemachineCameraTarget.transform;
            Player.rotation = Quaternion.LookRotation(point - Camera.main.transform.position) * Quaternion.Inverse(root.localRotation);
            Run("wait 0.1");
        }

        [Fact]
        public void TheVolgaBoardsFromItsSideTogglesItsLightsAndLetsOutAtTheDoor()
        {
            PlayAlone();
            var passenger = SeatBench("Пассажир");
            AimAt(passenger.vehicleSeat.BoardingPosition, 270f);
            Assert.Same(passenger, Seating.FocusedBench);
            Assert.Contains("E — сесть в Волгу · Пассажир", Screen);
            Assert.False(SeatBench("Водитель").vehicleSeat.CanBoardFrom(Player.position));
            BoardDriver();
            var lights = Lights;
            Run("press l");
            Assert.True(lights.CabinOn && lights.ceilingLight.enabled);
            Run("press i");
            Assert.True(lights.InstrumentsOn);
            Run("press l", "press i");
            Assert.Equal(0, lights.State);
            // E on an aimed control switches it instead of leaving the car.
            Run("press c", "wait 0.1");
            Transform body = lights.carRenderer.transform;
            LookAt(body.TransformPoint(lights.ceilingTarget.center));
            Assert.Contains("E — включить потолочный плафон / Пробел — выйти", Screen);
            Run("press e", "wait 0.1");
            Assert.True(lights.CabinOn);
            Assert.True(Seating.IsSeated);
            Assert.Contains("E — выключить потолочный плафон", Screen);
            LookAt(body.TransformPoint(lights.instrumentTarget.center));
            Assert.Contains("E — включить подсветку приборов", Screen);
            Run("press e", "wait 0.1");
            Assert.True(lights.InstrumentsOn);
            Run("press space", "wait 1");
            Assert.False(Seating.IsSeated);
            Vector3 door = SeatBench("Водитель").vehicleSeat.ExitPosition;
            Assert.InRange(Vector3.Distance(door, Player.position), 0f, 0.1f);
            NoExceptions();
        }

        [Fact]
        public void InsideOutsideSoundsAreMuffledAndRainDrumsOnTheRoof()
        {
            PlayAlone();
            Find<CourtyardEnvironment>().SetWeather(CourtyardEnvironment.Weather.Rain, true);
            var bark = Find<CourtyardDog>().barkSource;
            var filter = bark.GetComponent<AudioLowPassFilter>();
            var audio = Camera.main.GetComponent<CourtyardVehicleAudio>();
            Run("wait 0.2");
            Assert.Equal(1f, bark.volume, 3);
            Assert.False(filter.enabled);
            BoardDriver();
            Assert.Equal(1f, audio.CabinBlend);
            Assert.Equal(audio.exteriorVolume, bark.volume, 3);
            Assert.True(filter.enabled);
            Assert.Equal(audio.exteriorCutoff, filter.cutoffFrequency, 0);
            // Rain drums on the roof only while the rain volume is above zero.
            Assert.False(audio.RoofSource.isPlaying);
            CourtyardAudioSettings.SetRainVolume(0.8f);
            Assert.Contains("[sound] RainOnCarRoof_CC0", Run("wait 0.1"));
            Assert.True(audio.RoofSource.isPlaying && audio.RoofSource.volume > 0.4f);
            CourtyardAudioSettings.SetRainVolume(0f);
            Run("wait 0.1");
            Assert.False(audio.RoofSource.isPlaying);
            Run("press e", "wait 1");
            Assert.False(Seating.IsSeated);
            Assert.Equal(1f, bark.volume, 3);
            Assert.False(filter.enabled);
            NoExceptions();
        }

        [Fact]
        public void InARoomOnlyAnOccupantTogglesTheCarLights()
        {
            var guest = HostWithGuest();
            var sync = CourtyardWorldSync.Instance;
            var lights = Lights;
            var driver = SeatBench("Водитель");
            var passenger = SeatBench("Пассажир");
            // The guest, beside the passenger door, is refused the driver's seat (wrong side).
            guest.transform.position = passenger.vehicleSeat.BoardingPosition - Vector3.up * 0.5f;
            Deliver(guest, "SitServerRpc", sync.BenchId(driver), 0);
            Assert.True(sync.SeatFree(driver, 0));
            Deliver(guest, "ToggleVehicleLightServerRpc", 0, false);
            Assert.False(lights.CabinOn);
            BoardDriver();
            Assert.False(sync.SeatFree(driver, 0));
            Run("press l", "wait 0.2");
            Assert.True(lights.CabinOn);
            Run("press i", "wait 0.2");
            Assert.True(lights.InstrumentsOn);
            Deliver(guest, "ToggleVehicleLightServerRpc", 0, false);
            Assert.True(lights.CabinOn);
            Run("press space", "wait 1");
            Assert.True(sync.SeatFree(driver, 0));
            NoExceptions();
        }

        [Fact]
        public void AGuestGetsTheCarLightsFromTheHost()
        {
            Boot();
            Run("wait 1", "click Подключиться", "wait 0.5");
            var players = NetworkHost.JoinAsClient(1, CourtyardSession.Instance.playerPrefab, 0, 1);
            Run("wait 0.2");
            var host = players[0].GetComponent<CourtyardNetworkActions>();
            Assert.True(CourtyardWorldSync.Instance.IsMirror);
            Deliver(host, "VehicleLightsClientRpc", (object)new byte[] { 3 });
            Assert.True(Lights.CabinOn && Lights.InstrumentsOn);
            Deliver(host, "VehicleLightsClientRpc", (object)new byte[] { 0, 0 });
            Assert.Equal(3, Lights.State);
            Deliver(host, "VehicleLightsClientRpc", (object)new byte[] { 2 });
            Assert.False(Lights.CabinOn);
            Assert.True(Lights.InstrumentsOn);
            NoExceptions();
        }
    }
}
