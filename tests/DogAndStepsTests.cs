/*
 * Drives a booted game through the fixture's text commands ("wait", "click", "hold", "release",
 * "press", "mouse", "scroll") and checks the dog, player kicks, footsteps and the player's
 * knockdown by reading components and the "[sound] " lines that Run returns. The helpers start
 * solo play or host a room, steer the player by turning angles into mouse pixels, and aim by
 * correcting the reticle error each step. In a hosted room the guest has no client of its own, so
 * its server RPCs are called directly. Note collapses per-step readings into lists of changes, and
 * every test ends with NoExceptions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StarterAssets;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZenteTro;
using ZenteTro.Multiplayer;

namespace Courtyard.Tests
{
    /// <summary>The dog, kicking a player, footsteps and the player's knockdown.</summary>
    public class DogAndStepsTests : GameFixture
    {
        const float DegreesPerPixel = 0.4f; // default look sensitivity 8 × 0.05 degrees a pixel

        /// <summary>
        /// Boots, clicks the Играть одному button and returns the transform of the object that
        /// carries CourtyardStumble, which the tests treat as the player.
        /// </summary>
        Transform PlayAlone()
        {
            Boot();
            Run("wait 1", "click Играть одному", "wait 1");
            return Find<CourtyardStumble>().transform;
        }

        /// <summary>Hosts a room (a guest joins through the host-side hook when asked) and starts the match.</summary>
        (CourtyardNetworkPlayer host, CourtyardNetworkPlayer guest) HostMatch(bool withGuest)
        {
            // The guest connects as client id 1 and must send the session protocol bytes, or
            // RemoteConnect returns false and the assert fails. The host is the one player the
            // local side owns, and the match must be running (Playing) before the tests go on.
            Boot();
            Run("wait 1", "click Создать комнату", "wait 0.5");
            CourtyardNetworkPlayer guest = null;
            if (withGuest)
            {
                Assert.True(NetworkHost.RemoteConnect(1, Encoding.UTF8.GetBytes(CourtyardSession.Protocol)));
                guest = CourtyardNetworkPlayer.Players.Single(p => p.OwnerClientId == 1);
                // What the guest's own client sends once connected.
                guest.SetProfileServerRpc(new FixedString64Bytes("Гость"), 0);
                guest.SetReadyServerRpc(true);
            }
            Run("click Я готов", "wait 0.5", "click Выйти во двор", "wait 0.5");
            var host = CourtyardNetworkPlayer.Players.Single(p => p.IsOwner);
            Assert.True(host.Playing.Value);
            return (host, guest);
        }

        /// <summary>
        /// Horizontal distance with height ignored, e.g. (3, 10, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>Turns the player toward a point with the mouse.</summary>
        void Face(Transform me, Vector3 point)
        {
            // Height is removed so that only yaw is corrected: a turn of 40° becomes "mouse 100.0
            // 0" at 0.4° a pixel. Turns under 1° are skipped.
            Vector3 to = point - me.position; to.y = 0;
            float yaw = Vector3.SignedAngle(me.forward, to, Vector3.up);
            if (Mathf.Abs(yaw) > 1f) Run($"mouse {yaw / DegreesPerPixel:0.0} 0");
        }

        /// <summary>Walks toward the target, steering with the mouse, until within the distance.</summary>
        void Approach(Transform me, Transform target, float within, float seconds = 10f)
        {
            Run("hold w");
            // The player faces the target again before every 0.1 s step. The loop gives up after
            // the given number of seconds, counted in steps, and W is released either way.
            for (float t = 0; t < seconds && Flat(target.position - me.position) > within; t += 0.1f) { Face(me, target.position); Run("wait 0.1"); }
            Run("release w");
        }

        /// <summary>Moves the mouse until the reticle lies on the point.</summary>
        void AimAt(CourtyardItemInteraction items, Vector3 point)
        {
            // Makes at most 40 corrections within 0.005 viewport units and returns quietly if it
            // never gets there, leaving the failure to the caller's asserts. A point behind the
            // camera or more than half a screen off turns a fixed 225 pixels (90°) to sweep
            // around; otherwise the error is scaled into pixels, e.g. an x error of 0.1 gives 15
            // pixels.
            for (int i = 0; i < 40; i++)
            {
                Vector3 vp = items.viewCamera.WorldToViewportPoint(point);
                Vector2 error = new Vector2(vp.x, vp.y) - items.AimViewport;
                if (vp.z > 0 && error.magnitude < 0.005f) return;
                Run(vp.z <= 0 || Mathf.Abs(error.x) > 0.5f ? "mouse 225 0" : $"mouse {error.x * 150:0.0} {error.y * 100:0.0}", "wait 0.1");
            }
        }

        /// <summary>
        /// Keeps the lines that start with "[sound] " and the prefix, then drops those 8
        /// characters, so "[sound] Bark_2" becomes "Bark_2".
        /// </summary>
        static List<string> Sounds(string output, string prefix = "") => output.Split('\n')
            .Where(l => l.StartsWith("[sound] " + prefix)).Select(l => l.Substring(8).Trim()).ToList();

        /// <summary>
        /// Appends only when the value differs from the last entry, so Wander, Wander, Sit, Sit
        /// gives [Wander, Sit].
        /// </summary>
        static void Note<T>(List<T> changes, T value) { if (changes.Count == 0 || !changes.Last().Equals(value)) changes.Add(value); }

        // the dog

        [Fact]
        public void DogLeftAloneWandersItsMeshAndSitsAndRests()
        {
            Boot();
            Run("wait 1");
            // A seed whose first walk ends seated keeps this short; any other only makes it longer.
            UnityEngine.Random.InitState(3);
            Run("click Играть одному", "wait 1");
            var dog = CourtyardDog.Instance;
            var pose = dog.GetComponent<CourtyardDogRestPose>();
            var moods = new List<DogMood>();
            float sitBlend = 0;
            Vector3 start = dog.transform.position;
            // Waits at most 1200 × 0.1 s = 120 s, and stops once Sit and Rest have both been seen
            // and the dog is wandering again.
            for (int i = 0; i < 1200 && !(moods.Contains(DogMood.Sit) && moods.Contains(DogMood.Rest) && moods.Last() == DogMood.Wander); i++)
            {
                string said = Run("wait 0.1");
                Assert.DoesNotContain("[sound] Bark", said);
                // The dog must stay inside DogArea at every sampled step.
                Assert.True(global::Yard.CourtyardScene.DogArea.Contains(new Vector2(dog.transform.position.x, dog.transform.position.z)));
                Note(moods, dog.Mood);
                if (dog.Mood == DogMood.Sit) sitBlend = Mathf.Max(sitBlend, pose.SitBlend);
            }
            Assert.True(dog.OnNavigation);
            Assert.True(Flat(dog.transform.position - start) > 5f);
            Assert.Equal(DogMood.Wander, moods[0]);
            Assert.Empty(moods.Except(new[] { DogMood.Wander, DogMood.Sit, DogMood.Rest }));
            // The peak blend must pass 0.9, so the sit pose was reached and not just begun.
            Assert.True(sitBlend > 0.9f);
            NoExceptions();
        }

        [Fact]
        public void DogNoticesChasesBarksGrowlsAndBitesAndTheFallenPlayerIsLeftAlone()
        {
            var player = PlayAlone();
            var dog = CourtyardDog.Instance;
            var stumble = player.GetComponent<CourtyardStumble>();
            Approach(player, dog.transform, 8.5f);
            // Allows up to 2 s after arriving for the dog to start chasing.
            for (int i = 0; i < 20 && dog.Mood != DogMood.Chase; i++) Run("wait 0.1");
            Assert.Equal(DogMood.Chase, dog.Mood);
            // Zero provocations means the chase came from noticing the player, not from being
            // provoked.
            Assert.Equal(0, dog.ProvocationCount);
            var moods = new List<DogMood>();
            string heard = "";
            for (int i = 0; i < 100 && !stumble.IsFallen; i++) { heard += Run("wait 0.1"); Note(moods, dog.Mood); }
            Assert.Equal(1, dog.BiteCount);
            Assert.Equal(new[] { DogMood.Chase, DogMood.Warn, DogMood.Bite }, moods.Take(3));
            // The first bark must exist and come before the growl loop. A missing growl makes
            // IndexOf return -1, the range 0..-2 is empty, and the test fails.
            Assert.InRange(heard.IndexOf("[sound] Bark_"), 0, heard.IndexOf("[sound] Growl_Loop") - 1); // barks, then growls
            Assert.Contains("[sound] BodyImpact_", heard);
            Assert.Contains("[sound] Hurt_", heard);

            // Down: W does not move the player, the dog growls but does not bite again.
            Run("hold w", "wait 0.8");
            Vector3 lying = player.position;
            Run("wait 1.5");
            Assert.True(stumble.IsFallen);
            // The position must stay exactly the same while W is held.
            Assert.Equal(lying, player.position);
            Assert.Equal(1, dog.BiteCount);
            Assert.Equal(DogMood.Warn, dog.Mood);
            Run("wait 1.2");
            // 0.8 + 1.5 + 1.2 s after the knockdown the player is up again. W is still held, so
            // 0.3 s more must carry the player over 0.3.
            Assert.False(stumble.IsFallen);
            Run("wait 0.3");
            Assert.True(Flat(player.position - lying) > 0.3f);
            NoExceptions();
        }

        [Fact]
        public void FacingTheDogShowsTheKickHintAndAClickKnocksItDownUntilItStandsProvoked()
        {
            var player = PlayAlone();
            var dog = CourtyardDog.Instance;
            var ragdoll = dog.GetComponent<CourtyardDogRagdoll>();
            Approach(player, dog.transform, 8.5f);
            // Closes in to 2.1 by facing the dog again every 0.05 s, for at most 4 s.
            for (int i = 0; i < 80 && Flat(dog.transform.position - player.position) > 2.1f; i++) { Face(player, dog.transform.position); Run("wait 0.05"); }
            Assert.Contains("ЛКМ / RB — пнуть", Screen);
            // 450 pixels at 0.4° is 180°, which turns the player away; the -450 that follows turns
            // it back.
            Run("mouse 450 0");
            Assert.DoesNotContain("пнуть", Screen); // not while facing away
            Run("mouse -450 0");
            Assert.Contains("ЛКМ / RB — пнуть", Screen);
            Assert.Equal(0, dog.ProvocationCount);
            string said = Run("press leftButton", "wait 0.2");
            Assert.Equal(DogMood.Down, dog.Mood);
            Assert.True(ragdoll.Active);
            // The falling segments pass through one another.
            var segments = dog.GetComponentsInChildren<CapsuleCollider>().Where(c => c.name == "Dog ragdoll collider").ToArray();
            // Eleven segments are expected, and the first and last must ignore each other.
            Assert.True(segments.Length == 11 && Physics.GetIgnoreCollision(segments[0], segments[10]));
            Assert.Equal(1, dog.ProvocationCount);
            Assert.Contains("[sound] Whine", said);
            Assert.Contains("[sound] BodyImpact_", said);
            Assert.DoesNotContain("пнуть", Screen);
            // This stops 0.5 s before the down and recovery times end, so the dog is still down.
            // The next 0.8 s carries past the end by 0.3 s.
            Run($"wait {ragdoll.downSeconds + ragdoll.recoverySeconds - 0.5f}");
            Assert.True(dog.IsDown);
            Run("wait 0.8");
            Assert.False(dog.IsDown);
            Assert.Contains(dog.Mood, new[] { DogMood.Chase, DogMood.Warn });
            Assert.True(dog.OnNavigation);
            NoExceptions();
        }

        [Fact]
        public void APropThrownToLandNearTheDogProvokesIt()
        {
            var player = PlayAlone();
            var items = player.GetComponent<CourtyardItemInteraction>();
            var dog = CourtyardDog.Instance;
            var bottle = GameObject.Find("Бутылка").GetComponent<CourtyardPickupItem>();
            // 225 pixels is a 90° turn, then 1.6 s of walking toward the bottle.
            Run("mouse 225 0", "hold w", "wait 1.6", "release w", "wait 0.5");
            AimAt(items, bottle.transform.position);
            Run("press e", "wait 0.2");
            Assert.Same(bottle, items.HeldItem);
            Face(player, dog.transform.position);
            Run("hold w", "wait 2.3", "release w");
            AimAt(items, dog.transform.position + Vector3.up * 0.4f);
            Run("hold leftButton", "wait 0.3", "scroll 120", "scroll 120", "scroll 120");
            // The release happens from beyond noticeDistance, so only where the bottle lands can
            // provoke the dog.
            Assert.True(Flat(dog.transform.position - player.position) > dog.noticeDistance);
            string said = Run("release leftButton");
            for (int i = 0; i < 40 && dog.ProvocationCount == 0; i++) said += Run("wait 0.1");
            Assert.Equal(1, dog.ProvocationCount);
            Assert.Contains("[sound] Bark_", said);
            Run("wait 1");
            Assert.Equal(DogMood.Chase, dog.Mood);
            NoExceptions();
        }

        [Theory]
        [InlineData("slow throw", 1.5f, 3f, false, 1f, false, false)]
        [InlineData("beyond hearing", 6f, 8f, false, 1f, false, false)]
        [InlineData("lands nearby", 6f, 3f, false, 1f, true, false)]
        [InlineData("direct hit, knocked over", 6f, 0.3f, true, 1f, true, true)]
        [InlineData("direct hit, stands firm", 6f, 0.3f, true, 0f, true, false)]
        [InlineData("direct hit too soft to knock", 2.5f, 0.3f, true, 1f, true, false)]
        public void ThrownImpactRules(string _, float speed, float distance, bool direct, float chance, bool provoked, bool down)
        {
            var player = PlayAlone();
            var dog = CourtyardDog.Instance;
            var ball = GameObject.Find("Мяч").GetComponent<CourtyardPickupItem>();
            // A chance of 1 or 0 makes the knockdown roll certain for each row.
            dog.thrownKnockdownChance = chance;
            // Gives the ball a thrower and a velocity so that the impact can be charged to the
            // player.
            ball.MarkThrownBy(player, Vector3.forward * 8f);
            Vector3 point = dog.transform.position + Vector3.right * distance;
            dog.ThrownImpact(ball, point, speed, direct);
            dog.ThrownImpact(ball, point, speed, direct); // one throw provokes a dog once
            Assert.Equal(provoked ? 1 : 0, dog.ProvocationCount);
            Assert.Equal(down, dog.IsDown);
            // A provoked dog is Down if knocked over and chasing otherwise. An unprovoked dog is
            // in neither of those moods.
            Assert.Equal(provoked, dog.Mood == (down ? DogMood.Down : DogMood.Chase));
            NoExceptions();
        }

        [Fact]
        public void InARoomTheHostDogTargetsThePlayerBitesThroughTheNetworkAndSendsSnapshots()
        {
            var (host, _) = HostMatch(false);
            var dog = CourtyardDog.Instance;
            var stumble = host.GetComponent<CourtyardStumble>();
            // The revision before the approach is the baseline for counting snapshots.
            uint first = dog.Capture().revision;
            Approach(host.transform, dog.transform, 8.5f, 20f);
            string said = "";
            for (int i = 0; i < 100 && !stumble.IsFallen; i++) said += Run("wait 0.1");
            Assert.True(stumble.IsFallen);
            // The host's client id is 0, so the host's player was the target.
            Assert.Equal(0ul, dog.TargetId);
            Assert.Equal(1, host.GetComponent<CourtyardDogKick>().ReceivedHits);
            Assert.Contains("[sound] Hurt_", said);
            YardDogState snapshot = dog.Capture();
            Assert.Equal((0ul, (byte)dog.Mood, dog.BarkCount), (snapshot.target, snapshot.mood, snapshot.bark));
            // About ten snapshots a second went out while the match ran.
            Assert.InRange(snapshot.revision - first, (uint)(Time.time - 3f) * 9, (uint)Time.time * 11);
            NoExceptions();
        }

        // kicking a player

        [Fact]
        public void TheHostsKickReachesTheGuestWithTheHitAndANewHurtSoundOnOneCooldown()
        {
            var (host, guest) = HostMatch(true);
            var guestKick = guest.GetComponent<CourtyardDogKick>();
            var hostKick = host.GetComponent<CourtyardDogKick>();
            Face(host.transform, guest.transform.position);
            Run("wait 0.2");
            Assert.Contains("ЛКМ / RB — пнуть", Screen);
            var hurts = new List<string>();
            for (int kick = 0; kick < 3; kick++)
            {
                // Each kick must bring exactly one impact sound and one hurt sound, and the
                // guest's hit count must go up by one.
                string said = Run("press leftButton", "wait 0.5");
                Assert.Equal(kick + 1, guestKick.ReceivedHits);
                Assert.Single(Sounds(said, "BodyImpact_"));
                hurts.Add(Assert.Single(Sounds(said, "Hurt_")));
                // A second click within the cooldown does nothing.
                Assert.Empty(Sounds(Run("press leftButton", "wait 0.4")));
                Assert.Equal(kick + 1, guestKick.ReceivedHits);
                Assert.Equal(kick + 1, hostKick.KickCount);
                // The second click comes 0.5 s after the first and is refused, while the next
                // kick, 1.2 s after it, lands. So the cooldown lies between those two times.
                Run("wait 0.3");
            }
            // Hurt clips played one after another must differ.
            Assert.NotEqual(hurts[0], hurts[1]);
            Assert.NotEqual(hurts[1], hurts[2]);
            NoExceptions();
        }

        [Fact]
        public void AGuestsKickMayKnockTheHostDownAndKicksShareOneCooldown()
        {
            var (host, guest) = HostMatch(true);
            var actions = guest.GetComponent<CourtyardNetworkActions>();
            var hostKick = host.GetComponent<CourtyardDogKick>();
            var stumble = host.GetComponent<CourtyardStumble>();
            // The guest turns to the host (its client sends the pose).
            guest.transform.rotation = Quaternion.LookRotation(host.transform.position - guest.transform.position);

            // A dog kick, even one out of reach, starts the shared cooldown.
            actions.KickDogServerRpc(CourtyardDog.Instance.NetworkId);
            actions.KickPlayerServerRpc(host.OwnerClientId);
            Run("wait 0.2");
            // The player kick in the same step is refused because the dog kick already started the
            // shared cooldown.
            Assert.Equal(0, hostKick.ReceivedHits);

            int kicks = 0;
            // Each RPC waits 1.2 s to clear the cooldown, and every kick must register as a hit.
            // At most 12 tries are made for one to knock the host down.
            while (!stumble.IsFallen && kicks < 12)
            {
                Run("wait 1.2");
                actions.KickPlayerServerRpc(host.OwnerClientId);
                kicks++;
                Assert.Equal(kicks, hostKick.ReceivedHits);
            }
            Assert.True(stumble.IsFallen);
            Assert.True(kicks > 1, "with the 45 % chance the first kicks here stand");
            Run("wait 0.2");
            Assert.True(host.ReplicatedFallen);
            // The guest steps up to the host, who slid away: a fallen player is not kicked again,
            // a standing one is.
            Vector3 lying = host.transform.position;
            // The guest is put 1.5 behind the fallen host along its own facing, which was set
            // earlier, so the host is in reach.
            guest.transform.position = lying - guest.transform.forward * 1.5f;
            Run("wait 1.2");
            actions.KickPlayerServerRpc(host.OwnerClientId);
            // The hit count is unchanged: a fallen player is not kicked.
            Assert.Equal(kicks, hostKick.ReceivedHits);
            Run("wait 2.5");
            Assert.False(host.ReplicatedFallen);
            actions.KickPlayerServerRpc(host.OwnerClientId);
            // After 2.5 s the host is up again, and the same kick now lands.
            Assert.Equal(kicks + 1, hostKick.ReceivedHits);
            NoExceptions();
        }

        // footsteps

        [Fact]
        public void WalkingStepsAStrideAtATimeWithTheClipsOfTheSurfaceNeverTheSameTwice()
        {
            var player = PlayAlone();
            var steps = player.GetComponent<CourtyardFootsteps>();
            Vector3 from = player.position;
            // W and D together walk diagonally for 3 s.
            string said = Run("hold w d", "wait 3", "release w d", "wait 0.5");
            // From the tile sidewalk over the lawn onto the playground soil.
            var names = Sounds(said);
            // InverseLerp(1, 6, 4) = 0.6, so the stride is 0.64 + 0.6 × 0.71 ≈ 1.07.
            float stride = Mathf.Lerp(0.64f, 1.35f, Mathf.InverseLerp(1f, 6f, 4f));
            // The step count may differ by one either way from the distance covered divided by the
            // stride.
            Assert.InRange(steps.StepCount, (int)(Flat(player.position - from) / stride) - 1, (int)(Flat(player.position - from) / stride) + 1);
            // Clear of the props and lamp posts, then back over the sidewalk onto the road.
            said = Run("hold d", "wait 1.3", "release d", "hold s", "wait 4.3", "release s");
            names.AddRange(Sounds(said));
            // Over both walks, every step gave exactly one sound.
            Assert.Equal(steps.StepCount, names.Count);
            var kinds = new List<string>();
            // The text before '_' is taken as the surface, and only changes are kept, giving the
            // order of surfaces crossed.
            foreach (string name in names) Note(kinds, name.Split('_')[0]);
            Assert.True(new[] { "Tile", "Grass", "Soil", "Tile", "Asphalt" }.SequenceEqual(kinds), string.Join(" ", names));
            // Two steps in a row never use the same clip.
            for (int i = 1; i < names.Count; i++) Assert.NotEqual(names[i - 1], names[i]);
            NoExceptions();
        }

        [Fact]
        public void WetGroundAndPuddlesUseTheirClipsAndWetShoesLeavePrintsThatFade()
        {
            var player = PlayAlone();
            var steps = player.GetComponent<CourtyardFootsteps>();
            var environment = Find<CourtyardEnvironment>();
            // The rain is set without any transition, so the ground is wet from the first step.
            environment.SetWeather(CourtyardEnvironment.Weather.Rain, instant: true);
            var wet = Sounds(Run("hold s", "wait 4.5", "release s"));
            Assert.Contains(wet, n => n.StartsWith("WetTile_"));
            Assert.Contains(wet, n => n.StartsWith("WetAsphalt_"));
            Assert.Contains(wet, n => n.StartsWith("Puddle_"));
            Assert.DoesNotContain(wet, n => n.StartsWith("Tile_") || n.StartsWith("Asphalt_"));
            // While the ground is wet, every step leaves a print.
            Assert.Equal(steps.StepCount, steps.FootprintCount);

            // The rain stops and the ground dries: the shoes still print a few fading steps.
            environment.SetWeather(CourtyardEnvironment.Weather.Clear, instant: true);
            // Advancing the surface water by the full drying time leaves the ground dry.
            environment.AdvanceSurfaceWater(environment.puddleDryingSeconds);
            int printsBefore = steps.FootprintCount, stepsBefore = steps.StepCount;
            var dry = Sounds(Run("hold w", "wait 5", "release w"));
            Assert.All(dry, n => Assert.DoesNotContain("Wet", n));
            Assert.DoesNotContain(dry, n => n.StartsWith("Puddle_"));
            int dryPrints = steps.FootprintCount - printsBefore;
            // At least three dry steps still print, and at least three do not.
            Assert.InRange(dryPrints, 3, steps.StepCount - stepsBefore - 3);
            Color[] colors = GameObject.Find("Fading wet shoe prints").GetComponent<MeshFilter>().sharedMesh.colors;
            // Each print takes four vertex colours, so print n starts at index n × 4. The last dry
            // print's alpha must be under 75% of the first's.
            float firstDry = colors[printsBefore * 4].a, lastDry = colors[(steps.FootprintCount - 1) * 4].a;
            Assert.True(lastDry < firstDry * 0.75f, $"prints fade: {firstDry} -> {lastDry}");
            NoExceptions();
        }

        [Theory]
        [InlineData("standing")]
        [InlineData("airborne")]
        [InlineData("fallen")]
        [InlineData("seated")]
        public void NoStepsWhileStandingAirborneFallenOrSeatedAndNoKnockdownSeated(string state)
        {
            var player = PlayAlone();
            var steps = player.GetComponent<CourtyardFootsteps>();
            var motor = player.GetComponent<FirstPersonController>();
            string said;
            int before;
            Vector3 from;
            switch (state)
            {
                case "standing":
                    before = steps.StepCount; from = player.position;
                    said = Run("wait 2");
                    break;
                case "airborne":
                    Run("hold w", "wait 0.5", "press space");
                    Assert.False(motor.Grounded);
                    before = steps.StepCount; from = player.position;
                    said = "";
                    // Samples every 0.02 s for at most 2.4 s until the player lands.
                    for (int i = 0; i < 120 && !motor.Grounded; i++) said += Run("wait 0.02");
                    break;
                case "fallen":
                    Run("hold w", "wait 0.5");
                    before = steps.StepCount; from = player.position;
                    Assert.True(player.GetComponent<CourtyardStumble>().TryKnockDown(player.forward * 5f));
                    said = Run("wait 1");
                    break;
                default: // sitting down moves the body onto the seat
                    var bench = GameObject.Find("Bench").GetComponent<CourtyardBench>();
                    Approach(player, bench.transform, 1.8f);
                    // Aims the reticle at seat 1 so that E sits the player down there.
                    AimAt(player.GetComponent<CourtyardItemInteraction>(), bench.SeatPosition(1));
                    Run("wait 0.5");
                    before = steps.StepCount; from = player.position;
                    said = Run("press e", "wait 1.5");
                    Assert.True(motor.IsSeated);
                    // The knockdown is refused while seated.
                    Assert.False(player.GetComponent<CourtyardStumble>().TryKnockDown(Vector3.right * 3f));
                    break;
            }
            // In every case but standing the body still travels: it slides, flies or moves onto
            // the seat, yet no step counts.
            if (state != "standing") Assert.True(Flat(player.position - from) > 0.3f, "the body still moves");
            Assert.Equal(before, steps.StepCount);
            // Bark and growl sounds are let through because the dog may make them during the test;
            // no other sound may play.
            Assert.Empty(Sounds(said).Where(n => !n.StartsWith("Bark") && !n.StartsWith("Growl")));
            NoExceptions();
        }

        // the player's knockdown

        [Fact]
        public void KnockDownFallsAlongThePushRefusesWhileDownHoldsThePlayerAndGetsUpWhereTheBodyLies()
        {
            var player = PlayAlone();
            var stumble = player.GetComponent<CourtyardStumble>();
            var visual = player.GetComponent<CourtyardPlayerBinding>().characterAnimator.transform;
            Vector3 from = player.position;
            Assert.True(stumble.TryKnockDown(new Vector3(3f, 2f, 0f)));
            // A second knockdown while down is refused, and FallCount stays at 1.
            Assert.False(stumble.TryKnockDown(Vector3.forward * 3f));
            Assert.Equal(1, stumble.FallCount);
            Run("hold w", "wait 1");
            // Lies along the push (+X), slid a little that way, and W does not move it.
            Assert.True(Vector3.Dot(visual.up, Vector3.right) > 0.95f);
            Vector3 lying = player.position;
            // The push's sideways part is +X, so the body slides over 0.3 along X and less than
            // 0.01 along Z.
            Assert.True(lying.x - from.x > 0.3f && Mathf.Abs(lying.z - from.z) < 0.01f);
            Run("wait 1.4", "release w");
            Assert.Equal(lying, player.position);
            Assert.True(stumble.IsFallen);
            // 2.4 s after the fall the player is still down, and 0.5 s later still recovering;
            // both states refuse a knockdown.
            Assert.False(stumble.TryKnockDown(Vector3.forward * 3f));
            Run("wait 0.5");
            Assert.True(stumble.Recovering);
            Assert.False(stumble.TryKnockDown(Vector3.forward * 3f));
            Run("wait 0.6");
            Assert.False(stumble.IsFallen);
            Assert.True(Vector3.Dot(visual.up, Vector3.up) > 0.999f);
            // 3.5 s after the fall the player stands upright on the spot where the body lay.
            Assert.Equal(lying, player.position);
            Run("hold w", "wait 0.5", "release w", "wait 0.3");
            // W moves the player again, more than 0.5 along Z in 0.8 s.
            Assert.True(player.position.z - lying.z > 0.5f);
            // An upward push with nothing sideways tips the body backwards.
            Assert.True(stumble.TryKnockDown(Vector3.up * 4f));
            Run("wait 0.5");
            Assert.True(Vector3.Dot(visual.up, -player.forward) > 0.95f);
            Assert.Equal(2, stumble.FallCount);
            NoExceptions();
        }

    }
}
