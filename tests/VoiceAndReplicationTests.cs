/*
 * Tests proximity voice chat and world replication by driving hosted and joined matches through
 * NetworkHost. VoiceFixture hosts a match with scripted guests, builds Opus packets and voice
 * headers byte by byte, feeds a guest's upstream frames through the engine loop and parses what
 * the host relays from NetworkHost.Outbox. The voice tests cover both backends: range, muting,
 * header round trips, rejection of malformed packets, gain from distance and occlusion, and the
 * legacy token bucket. CourtyardVoiceBuffer is tested on its own for jitter delay, reordering,
 * concealment and replays. The replication tests call server and client RPCs directly by
 * reflection to check poses, items, rides, the dog and the dog state's wire layout. Many helpers
 * read or clear the shared outbox, so the order of calls within a test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Concentus.Enums;
using Concentus.Structs;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZenteTro;
using ZenteTro.Multiplayer;

namespace Courtyard.Tests
{
    /// <summary>A hosted match with guests joined through the stand-in's hooks; voice frames as bytes.</summary>
    public abstract class VoiceFixture : GameFixture
    {
        /// <summary>
        /// Guests send their frames to the host on the Up channels, and the host relays them to
        /// each client on the Down channels; the Legacy pair serves the legacy backend.
        /// </summary>
        protected const string Up = "Yard.MetaVoice.Up.1", Down = "Yard.MetaVoice.Down.1", LegacyUp = "Yard.Voice.Up.1", LegacyDown = "Yard.Voice.Down.1";
        /// <summary>
        /// First throws if no spawned player belongs to the client, so a missing join fails the
        /// test at once.
        /// </summary>
        protected static CourtyardNetworkPlayer Player(ulong id) => CourtyardNetworkPlayer.Players.First(p => p.OwnerClientId == id);
        protected static CourtyardWorldSync World => CourtyardWorldSync.Instance;
        /// <summary>
        /// Picks the voice peer whose Player is the avatar of that client.
        /// </summary>
        protected static CourtyardMetaVoicePeer Peer(ulong id) =>
            UnityEngine.Object.FindObjectsByType<CourtyardMetaVoicePeer>(FindObjectsSortMode.None).First(p => p.Player == Player(id));

        /// <summary>Hosts a room; the guests connect, name themselves and get ready; the match starts.</summary>
        protected void HostMatch(CourtyardVoiceBackend backend, params ulong[] guests)
        {
            global::Yard.CourtyardScene.VoiceBackend = backend; // what the start's -legacy-voice flag sets
            // The finally puts the default back even if Boot throws, so later tests start with the
            // MetaVoiceChat backend.
            try { Boot(); } finally { global::Yard.CourtyardScene.VoiceBackend = CourtyardVoiceBackend.MetaVoiceChat; }
            Run("wait 0.5", "click Создать комнату", "wait 0.5");
            foreach (ulong id in guests)
            {
                // Each guest connects with the session's protocol bytes as its payload, and the
                // host must accept it.
                Assert.True(NetworkHost.RemoteConnect(id, Encoding.UTF8.GetBytes(CourtyardSession.Protocol)));
                // Calling the server RPCs directly sets the guest's name and readiness on the host
                // without a network round trip.
                Player(id).SetProfileServerRpc(new FixedString64Bytes("Гость" + id), 0);
                Player(id).SetReadyServerRpc(true);
            }
            Run("click Я готов", "wait 0.2", "click Выйти во двор", "wait 1");
            // Clearing the outbox drops lobby and start traffic, so Relayed sees only what the
            // test itself causes.
            NetworkHost.ClearOutbox();
        }
        protected void HostMatch(params ulong[] guests) => HostMatch(CourtyardVoiceBackend.MetaVoiceChat, guests);

        /// <summary>Moves a remote avatar so its voice position is at the point (nothing else moves it here).</summary>
        protected static void PlaceVoice(ulong id, Vector3 voice, float yaw)
        {
            // The rotation is set before VoicePosition is read, so the offset is measured with the
            // new yaw.
            var t = Player(id).transform;
            t.rotation = Quaternion.Euler(0f, yaw, 0f);
            // The avatar moves by the gap between the wanted and the current voice point, so its
            // own offset from that point is kept.
            t.position += voice - Player(id).VoicePosition;
        }

        /// <summary>20 ms 48 kHz Opus packets of a tone (mono unless asked).</summary>
        internal static byte[][] Speech(int frames, int channels = 1, int samples = 960)
        {
            // One encoder is shared across all frames, so each packet carries on from the previous
            // codec state.
            var encoder = new OpusEncoder(48000, channels, OpusApplication.OPUS_APPLICATION_VOIP) { UseInbandFEC = true, PacketLossPercent = 10 };
            // The PCM and output buffers are reused for every frame; ToArray copies each packet
            // out before the next encode overwrites the buffer.
            var pcm = new short[samples * channels]; var packet = new byte[1000];
            return Enumerable.Range(0, frames).Select(f =>
            {
                // This is a 220 Hz sine of amplitude 6000. f * samples keeps the phase running
                // across frames, and i / channels gives both stereo channels the same sample. At
                // 48 kHz, 960 samples is 20 ms and 480 is 10 ms.
                for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(6000 * Math.Sin((f * samples + i / channels) * 2 * Math.PI * 220 / 48000));
                // Encode returns the packet length, so only that prefix of the 1000-byte buffer is
                // kept.
                return packet.Take(encoder.Encode(pcm, 0, samples, packet, 0, packet.Length)).ToArray();
            }).ToArray();
        }

        protected static byte[] Bytes(Action<BinaryWriter> write) { var s = new MemoryStream(); write(new BinaryWriter(s)); return s.ToArray(); }

        /// <summary>The voice header: int index, double timestamp, ushort delay ms, ushort length, then the payload.</summary>
        protected static byte[] Frame(int index, double timestamp, byte[] payload, int delayMs = 20, int? length = null) =>
            Bytes(w => { w.Write(index); w.Write(timestamp); w.Write((ushort)delayMs); w.Write((ushort)(length ?? payload.Length)); w.Write(payload); });

        /// <summary>The legacy header: uint talk stream, ushort sequence, ushort length, then the payload.</summary>
        protected static byte[] LegacyFrame(uint stream, ushort sequence, byte[] payload) =>
            Bytes(w => { w.Write(stream); w.Write(sequence); w.Write((ushort)payload.Length); w.Write(payload); });

        /// <summary>Frames relayed to a client: (origin, payload).</summary>
        protected static List<(ulong Origin, byte[] Payload)> Relayed(ulong target, bool legacy = false) =>
            NetworkHost.Outbox.Where(m => m.Name == (legacy ? LegacyDown : Down) && m.TargetClientId == target).Select(m =>
            {
                // Each relayed message starts with the origin client id. The header is then
                // skipped: 6 bytes for legacy (uint stream and ushort sequence), otherwise 14 (int
                // index, double timestamp and ushort delay).
                var r = new BinaryReader(new MemoryStream(m.Data));
                ulong origin = r.ReadUInt64(); r.ReadBytes(legacy ? 6 : 14);
                // The ushort length says how many payload bytes follow, so a 24-byte message (8 +
                // 14 + 2) yields an empty payload.
                return (origin, r.ReadBytes(r.ReadUInt16()));
            }).ToList();

        /// <summary>Runs frames while a guest's upstream frames arrive, 50 a second.</summary>
        protected void GuestTalks(ulong id, byte[][] packets, ref int index, bool legacy = false)
        {
            // Every pass advances the engine one step, and five steps out of six deliver a frame.
            // At the host's 60 steps a second this gives 50 frames a second, so 50 packets span
            // about a second.
            for (int step = 0, sent = 0; sent < packets.Length; step++, EngineLoop.Step())
                if (step % 6 != 5)
                {
                    // Legacy frames use a fixed talk stream 7 with the running index as the
                    // sequence. The current format pairs the index with a 20 ms-per-frame
                    // timestamp, so index 100 gets 2.0.
                    NetworkHost.DeliverNamedMessage(id, legacy ? LegacyUp : Up, legacy
                        ? LegacyFrame(7, (ushort)index, packets[sent++]) : Frame(index, index * 0.02, packets[sent++]));
                    // index is passed by ref, so a second call carries on numbering where the
                    // first stopped.
                    index++;
                }
        }

        /// <summary>
        /// Finds the method by name, non-public ones included, and invokes it directly with no
        /// network in between; args must match its parameters in count and type.
        /// </summary>
        protected static void Rpc(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
    }

    public class VoiceChatTests : VoiceFixture
    {
        [Theory]
        [InlineData(CourtyardVoiceBackend.MetaVoiceChat)]
        [InlineData(CourtyardVoiceBackend.Legacy)]
        public void HoldVToTalkToGuestsWithin32MetresReleaseMuteAndPauseStop(CourtyardVoiceBackend backend)
        {
            // Both backends run the same steps; legacy only changes which channel names Relayed
            // reads.
            bool legacy = backend == CourtyardVoiceBackend.Legacy;
            HostMatch(backend, 1, 2);
            // Guest 1 stands 31 m and guest 2 stands 33 m to the right of the host's voice, one on
            // each side of the 32 m hearing range.
            PlaceVoice(1, Player(0).VoicePosition + Vector3.right * 31f, 0f);
            PlaceVoice(2, Player(0).VoicePosition + Vector3.right * 33f, 0f);
            // Counts only frames with a payload sent to the guest, then clears the outbox, so each
            // call covers just the time since the previous one.
            int Spoken(ulong id) { int n = Relayed(id, legacy).Count(f => f.Payload.Length > 0); NetworkHost.ClearOutbox(); return n; }
            Run("hold v", "wait 1");
            Assert.Contains("box  Говорите · вас слышат рядом", Screen);
            Assert.Empty(Relayed(2, legacy));
            // One second of holding V at 50 frames a second; the range allows for start-up and
            // timing slack.
            Assert.InRange(Spoken(1), 35, 55);
            Run("wait 3"); // the one-second capture clip wraps its write position back to zero
            Assert.Contains("box  Говорите · вас слышат рядом", Screen);
            Run("release v", "wait 0.3");
            Assert.Contains("box  Удерживайте V, чтобы говорить", Screen);
            Run("hold v", "wait 0.3", "press escape", "wait 0.1"); // the pause menu stops talking
            // Drops frames sent before the pause took effect, so the next count covers only paused
            // time.
            Spoken(1);
            Run("wait 0.5");
            Assert.Equal(0, Spoken(1));
            // Transmitting stays false while paused even though V is still held.
            Assert.False(CourtyardVoiceService.Instance.Transmitting);
            // Muting one's own microphone goes through the voice settings. V is held again after
            // the menu closes, so only the mute can stop sending.
            Run("release v", "click Настройки", "click Голос", "click Выключить мой микрофон", "press escape", "hold v", "wait 0.3");
            Assert.Contains("box  Микрофон выключен", Screen);
            Spoken(1);
            Run("wait 0.5");
            Assert.Equal(0, Spoken(1));
            NoExceptions();
        }

        [Theory]
        [InlineData(CourtyardVoiceBackend.MetaVoiceChat)]
        [InlineData(CourtyardVoiceBackend.Legacy)]
        public void GuestVoiceIsRelayedPlayedNamedAsSpeakingAndMutedByName(CourtyardVoiceBackend backend)
        {
            bool legacy = backend == CourtyardVoiceBackend.Legacy;
            HostMatch(backend, 1, 2);
            // Starting the index at 100 shows that relaying works when a talk does not start from
            // zero.
            int index = 100;
            byte[][] speech = Speech(50);
            GuestTalks(1, speech, ref index, legacy);
            // Guest 2 gets all 50 of guest 1's frames, and the 21st relayed payload is
            // byte-identical to the 21st one sent.
            var down = Relayed(2, legacy).Where(f => f.Origin == 1).ToList();
            Assert.Equal(50, down.Count);
            Assert.Equal(speech[20], down[20].Payload);
            // Played on the host, with the guest's name tag saying it speaks.
            float Gain() => legacy ? Find<CourtyardVoiceSpeaker>().Gain : Peer(1).Gain;
            // The legacy backend plays through the one CourtyardVoiceSpeaker, and MetaVoiceChat
            // through guest 1's peer. Between 40 and 50 of the 50 frames must be decoded, which
            // leaves room for frames still buffered.
            Assert.InRange(legacy ? Find<CourtyardVoiceSpeaker>().Buffer.Decoded : Peer(1).Voice.DecodedFrames, 40, 50);
            Assert.True(legacy || Peer(1).Output.PlayedSamples > 0);
            // The gain must be audible but no louder than full volume.
            Assert.InRange(Gain(), 0.1f, 1f);
            Assert.Contains("Гость1 · говорит", Screen);

            // The guest is muted by its display name in the voice settings.
            Run("press escape", "click Настройки", "click Голос", "click Не слышать: Гость1", "press escape");
            // Guest 1 keeps talking after the mute, so the zero gain and missing speaking tag come
            // from the mute, not from silence.
            GuestTalks(1, Speech(25), ref index, legacy);
            Assert.True(CourtyardVoiceService.Instance.IsMuted(1));
            Assert.Equal(0f, Gain());
            Assert.Contains("label  Гость1", Screen);
            Assert.DoesNotContain("· говорит", Screen);
            NoExceptions();
        }

        [Fact]
        public void RelayedFrameHeaderReadsBackAsWritten()
        {
            HostMatch(1, 2);
            byte[] payload = Speech(1)[0];
            // A 30 ms delay lets the time the host adds while relaying be checked.
            NetworkHost.DeliverNamedMessage(1, Up, Frame(123456, 12.5, payload, delayMs: 30));
            // Length over 24 picks the relay to guest 2 that carries a payload, since origin (8),
            // header (14) and length (2) come to 24 bytes.
            byte[] data = NetworkHost.Outbox.Single(m => m.Name == Down && m.TargetClientId == 2 && m.Data.Length > 24).Data;
            var r = new BinaryReader(new MemoryStream(data));
            // The host puts the sender's client id, 1, first.
            Assert.Equal(1UL, r.ReadUInt64());
            Assert.Equal(123456, r.ReadInt32());
            Assert.Equal(12.5, r.ReadDouble());
            Assert.Equal(47, r.ReadUInt16()); // 30 ms plus the host's 1/60 s frame
            Assert.Equal(payload, r.ReadBytes(r.ReadUInt16()));
            // The reader ends exactly at the end of the message, so nothing follows the payload.
            Assert.Equal(data.Length, r.BaseStream.Position);
            // A valid frame must not count as rejected.
            Assert.Equal(0, CourtyardVoiceService.Instance.RejectedPackets);
        }

        [Fact]
        public void MalformedOrForeignFramesAreRejectedAndNotRelayed()
        {
            HostMatch(1, 2);
            byte[] good = Speech(1)[0];
            // Each entry breaks one rule: ten bytes, shorter than the 16-byte header; a declared
            // length one past the payload; a 401 ms delay; a negative index; a NaN or negative
            // timestamp; a 1001-byte payload; a stereo packet; a 10 ms packet; a 40-byte filler
            // payload; a sender with no player; and a down message from a guest.
            var bad = new List<(ulong Sender, string Name, byte[] Data)>
            {
                (1, Up, new byte[10]), (1, Up, Frame(1, 0.02, good, length: good.Length + 1)), (1, Up, Frame(1, 0.02, good, delayMs: 401)),
                (1, Up, Frame(-1, 0.02, good)), (1, Up, Frame(1, double.NaN, good)), (1, Up, Frame(1, -1, good)),
                (1, Up, Frame(1, 0.02, new byte[1001])), (1, Up, Frame(1, 0.02, Speech(1, channels: 2)[0])),
                (1, Up, Frame(1, 0.02, Speech(1, samples: 480)[0])), (1, Up, Frame(1, 0.02, Enumerable.Repeat((byte)0xFF, 40).ToArray())),
                (9, Up, Frame(1, 0.02, good)), // nobody's player
                (1, Down, new byte[8].Concat(Frame(1, 0.02, good)).ToArray()), // only the host sends down
            };
            var service = CourtyardVoiceService.Instance;
            foreach (var (sender, name, data) in bad)
            {
                int before = service.RejectedPackets;
                NetworkHost.DeliverNamedMessage(sender, name, data);
                // Each bad message must raise the count by exactly one, so none is counted twice
                // or passed over.
                Assert.Equal(before + 1, service.RejectedPackets);
            }
            // Origin 0 is the host and is ignored; no guest frame may have reached guest 2.
            Assert.Empty(Relayed(2).Where(f => f.Origin != 0));
            // Timestamps follow the 20 ms step: index 1 at 0.02 and index 2 at 0.04.
            NetworkHost.DeliverNamedMessage(1, Up, Frame(1, 0.02, good));
            NetworkHost.DeliverNamedMessage(1, Up, Frame(2, 0.04, new byte[0])); // an empty frame needs no Opus check
            // Both the good frame and the empty one are relayed to guest 2.
            Assert.Equal(2, Relayed(2).Count(f => f.Origin == 1));
            // The total equals the number of bad messages, so the two good frames added no
            // rejections.
            Assert.Equal(bad.Count, service.RejectedPackets);
            NoExceptions();
        }

        [Fact]
        public void RemoteGainFollowsDistanceFacingAndOcclusion()
        {
            HostMatch(1);
            var peer = Peer(1);
            // Puts guest 1 distance metres straight ahead of the host's ears at the given yaw,
            // optionally with a wall halfway between them. It then waits 0.6 s for the gain to
            // settle and returns it.
            float Gain(float distance, float yaw, bool wall = false)
            {
                Vector3 ears = Player(0).VoicePosition;
                var block = wall ? new GameObject("Test wall") : null;
                // The 3 by 3 m slab is only 0.3 m thick along the line between the two, so it
                // stands across the sound's path.
                if (wall) { block.transform.position = ears + Vector3.forward * distance / 2f; block.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.3f); }
                PlaceVoice(1, ears + Vector3.forward * distance, yaw);
                Run("wait 0.6");
                // The wall is removed before the next sample, so only the occluded call sees it.
                if (wall) UnityEngine.Object.Destroy(block);
                return peer.Gain;
            }
            Assert.Equal(0.5, Gain(4f, 180f), 0.005); // 2 m / 4 m, facing the listener
            Assert.Equal(0.5 * 0.65, Gain(4f, 0f), 0.005); // turned away
            // Behind the wall and facing the listener, the gain is the 0.5 from distance times
            // 0.3, which is 0.15.
            Assert.Equal(0.5 * 0.3, Gain(4f, 180f, wall: true), 0.005);
            // Read before any further frame runs, so the cutoff still comes from the occluded
            // sample.
            Assert.Equal(1300, peer.Cutoff, 5.0);
            // At 25 m, distance alone would give 2/25 = 0.08; the expected 0.04 is half that.
            Assert.Equal(0.04, Gain(25f, 180f), 0.005); // fading out towards 30 m
            // At 30.5 m the guest is silent.
            Assert.Equal(0, Gain(30.5f, 180f), 0.001);
            NoExceptions();
        }

        [Fact]
        public void LegacyHostLimitsEachSpeakerWithATokenBucketAndChecksPackets()
        {
            HostMatch(CourtyardVoiceBackend.Legacy, 1, 2);
            byte[] good = Speech(1)[0];
            var service = CourtyardVoiceService.Instance;
            // Twelve packets from guest 1 arrive back to back with no time between them.
            for (ushort i = 0; i < 12; i++) NetworkHost.DeliverNamedMessage(1, LegacyUp, LegacyFrame(1, i, good));
            Assert.Equal(8, Relayed(2, true).Count); // a full bucket holds 8
            // The other 4 of the 12 are rejected.
            Assert.Equal(4, service.RejectedPackets);
            // Guest 2's packet passes even though guest 1's bucket is empty, and it reuses stream
            // id 1.
            NetworkHost.DeliverNamedMessage(2, LegacyUp, LegacyFrame(1, 0, good));
            Assert.Single(Relayed(1, true), f => f.Origin == 2); // each speaker has its own bucket
            Run("wait 0.1"); // 55 a second: 5.5 tokens
            // Eight more packets meet 5.5 tokens: 5 pass and 3 are rejected.
            for (ushort i = 12; i < 20; i++) NetworkHost.DeliverNamedMessage(1, LegacyUp, LegacyFrame(1, i, good));
            Assert.Equal(8 + 5, Relayed(2, true).Count);
            Run("wait 0.3"); // refills up to 8, no more
            // 0.3 s would add 16.5 tokens, but the cap keeps 8, so 8 of these 10 pass and 2 are
            // rejected.
            for (ushort i = 20; i < 30; i++) NetworkHost.DeliverNamedMessage(1, LegacyUp, LegacyFrame(1, i, good));
            Assert.Equal(8 + 5 + 8, Relayed(2, true).Count);
            // Cut to good.Length bytes, the message leaves fewer payload bytes after the 8-byte
            // header than its length field declares.
            NetworkHost.DeliverNamedMessage(2, LegacyUp, LegacyFrame(1, 1, good).Take(good.Length).ToArray());
            // A stereo packet is refused even though guest 2 has tokens left.
            NetworkHost.DeliverNamedMessage(2, LegacyUp, LegacyFrame(1, 2, Speech(1, channels: 2)[0]));
            // The total is 4 from the first burst, 3 and 2 from the later ones, and the 2
            // malformed packets.
            Assert.Equal(4 + 3 + 2 + 2, service.RejectedPackets);
            NoExceptions();
        }
    }

    public class VoiceBufferTests
    {
        /// <summary>
        /// Eight mono 20 ms packets shared by every test.
        /// </summary>
        static readonly byte[][] Packets = VoiceFixture.Speech(8);
        /// <summary>
        /// Push picks the packet by its sequence, so seq must stay below 8; size can declare a
        /// length other than the packet's own.
        /// </summary>
        bool Push(CourtyardVoiceBuffer buffer, uint talk, ushort seq, double now, int? size = null) => buffer.Push(talk, seq, Packets[seq], size ?? Packets[seq].Length, now);

        [Fact]
        public void PlaysInOrderAfter60MsAndConcealsAShortGap()
        {
            var buffer = new CourtyardVoiceBuffer();
            foreach (ushort seq in new ushort[] { 0, 2, 1, 4, 5 }) Assert.True(Push(buffer, 1, seq, 0)); // reordered, 3 lost
            // 59 ms after the pushes, one millisecond before the 60 ms delay ends, nothing is
            // decoded.
            buffer.Pump(0.059);
            Assert.Equal(0, buffer.Decoded);
            // Just past the delay plus five 20 ms frame periods, frames 0 to 5 are due: five were
            // received and the lost frame 3 is concealed.
            buffer.Pump(0.061 + 0.02 * 5);
            Assert.Equal(6, buffer.Decoded);
            Assert.Equal(1, buffer.Concealed);
            var played = new float[6 * 960];
            // Reading exactly 6 × 960 samples drains everything decoded.
            buffer.ReadAudio(played);
            Assert.Equal(0, buffer.QueuedSamples);
            // Amplitude 6000 out of 32768 is about 0.18, inside the expected range.
            Assert.InRange(played.Max(), 0.1f, 0.25f);
            Assert.False(Push(buffer, 1, 2, 0.2)); // already played: a replay
            Assert.Equal(1, buffer.Rejected);
        }

        [Fact]
        public void RejectsReplaysOldStreamsAndBadPacketsAndEndsAfterFourMissingFrames()
        {
            var buffer = new CourtyardVoiceBuffer();
            Assert.True(Push(buffer, 5, 0, 0));
            Assert.False(Push(buffer, 5, 0, 0)); // still waiting: a replay
            Assert.False(Push(buffer, 4, 1, 0)); // an older talk
            // A three-byte filler payload fails the packet check.
            Assert.False(buffer.Push(5, 1, new byte[] { 0xFF, 0xFF, 0xFF }, 3, 0));
            // A declared size of zero is refused.
            Assert.False(Push(buffer, 5, 1, 0, size: 0));
            Assert.Equal(4, buffer.Rejected);
            buffer.Pump(0.06 + 0.02 * 5); // frame 0, then 1..4 missing
            // Concealed frames count as decoded, giving 1 real plus 3 concealed. At the fourth
            // missing frame the stream ends instead of concealing again.
            Assert.Equal(1 + 3, buffer.Decoded);
            Assert.Equal(3, buffer.Concealed);
            Assert.Equal(0, buffer.QueuedSamples); // the stream ended
            Assert.True(Push(buffer, 6, 0, 1)); // a newer talk starts afresh
            buffer.Pump(1.3); // over 120 ms late: restart
            // Decoded stays at 4, so the late talk's frame is not decoded in this pump.
            Assert.Equal(4, buffer.Decoded);
        }
    }

    public class ReplicationTests : VoiceFixture
    {
        /// <summary>A pose chunk for PoseServerRpc: the head turned by yaw, other bones as they are.</summary>
        static object[] Pose(CourtyardNetworkPlayer player, float headYaw, Vector3 visualPosition, Quaternion visualRotation, bool fallen = false)
        {
            // Reads the first 28 HumanBodyBones values. Bones the avatar lacks come back null and
            // are sent as zero positions and identity rotations.
            var bones = Enumerable.Range(0, 28).Select(i => player.visual.GetBoneTransform((HumanBodyBones)i)).ToArray();
            // The array follows PoseServerRpc's parameters: a first value the test later sets to
            // 14, the bone positions, the bone rotations with the head replaced by the yaw, the
            // visual's position and rotation, and the fallen flag.
            return new object[] { 0, bones.Select(b => b != null ? b.localPosition : Vector3.zero).ToArray(),
                bones.Select((b, i) => i == (int)HumanBodyBones.Head ? Quaternion.Euler(0f, headYaw, 0f) : b != null ? b.localRotation : Quaternion.identity).ToArray(),
                visualPosition, visualRotation, fallen };
        }

        /// <summary>
        /// The angle from identity equals the sent yaw, because the pose gives the head a pure yaw
        /// rotation.
        /// </summary>
        static float HeadYaw(CourtyardNetworkPlayer player) => Quaternion.Angle(Quaternion.identity, player.visual.GetBoneTransform(HumanBodyBones.Head).localRotation);

        [Fact]
        public void GuestPosesAreCheckedThenMoveItsAvatarSmoothlyUnderItsNameTagAndAFallShows()
        {
            HostMatch(1);
            var guest = Player(1);
            Vector3 start = guest.visual.transform.localPosition;
            Rpc(guest, "PoseServerRpc", Pose(guest, 40f, start + Vector3.forward * 0.3f, Quaternion.identity));
            Rpc(guest, "PoseServerRpc", Pose(guest, 80f, start, Quaternion.identity)); // too soon after: dropped
            // One 60 Hz frame later the head is only part of the way from 0 to 40 degrees, so the
            // pose is smoothed rather than jumped to.
            Run("wait 0.017");
            Assert.InRange(HeadYaw(guest), 5f, 35f); // on its way
            Run("wait 0.5");
            Assert.Equal(40f, HeadYaw(guest), 1f);
            // The visual has moved the 0.3 m forward that the first pose asked for.
            Assert.Equal(0.3f, guest.visual.transform.localPosition.z - start.z, 2);
            Assert.Contains("label  Гость1", Screen);
            // Refused: a non-finite bone, a zero rotation, a bad offset, a position out of range.
            var nan = Pose(guest, 80f, start, Quaternion.identity); ((Quaternion[])nan[2])[3] = new Quaternion(float.NaN, 0, 0, 1);
            // Setting the first argument to 14 makes the bad offset.
            var offset = Pose(guest, 80f, start, Quaternion.identity); offset[0] = 14;
            // default(Quaternion) is all zeros, the zero rotation; 5000 on each axis is the
            // out-of-range position.
            foreach (var bad in new[] { nan, offset, Pose(guest, 80f, start, default), Pose(guest, 80f, Vector3.one * 5000f, Quaternion.identity) })
                Rpc(guest, "PoseServerRpc", bad);
            Run("wait 0.3");
            // None of the four bad poses changed the head.
            Assert.Equal(40f, HeadYaw(guest), 1f);
            // A fall shows: the avatar lies down as sent, with its fallen state and no capsule.
            Quaternion lying = Quaternion.Euler(85f, 0f, 0f);
            // The head yaw stays the same, so only the fall changes.
            Rpc(guest, "PoseServerRpc", Pose(guest, 40f, start, lying, fallen: true));
            Run("wait 0.5");
            Assert.True(guest.ReplicatedFallen && guest.GetComponent<CourtyardStumble>().IsFallen);
            Assert.False(guest.GetComponent<CharacterController>().enabled);
            // The visual lies at the sent rotation, to the nearest degree.
            Assert.Equal(0f, Quaternion.Angle(lying, guest.visual.transform.localRotation), 0);
            NoExceptions();
        }

        [Fact]
        public void GuestFollowsHostSnapshotsAndSendsItsOwnActionsAsRequests()
        {
            Boot();
            // The client joins through the lobby's connect button.
            Run("wait 0.5", "click Подключиться", "wait 0.2");
            var session = CourtyardSession.Instance;
            // Player objects are spawned for clients 0 and 1 on this client: index 0 is the host's
            // avatar and index 1 is the local one.
            var objects = NetworkHost.JoinAsClient(1, session.playerPrefab, 0, 1);
            CourtyardNetworkPlayer host = objects[0].GetComponent<CourtyardNetworkPlayer>(), me = objects[1].GetComponent<CourtyardNetworkPlayer>();
            var hostActions = host.GetComponent<CourtyardNetworkActions>();
            // The host's side is written straight into the network variables: the local player
            // takes slot 1, the host gets a name and its spawn point, and both are marked as
            // playing.
            me.Slot.Value = 1;
            host.DisplayName.Value = new FixedString64Bytes("Хозяин");
            host.transform.position = session.SpawnPosition(0);
            host.Playing.Value = me.Playing.Value = true;
            Run("wait 1");
            Assert.True(World.IsMirror);
            Assert.Contains("label  Хозяин", Screen);

            // Props: newer revisions only; a far jump snaps, a small one is smoothed.
            var ball = World.items[0];
            // Moves 5 m along x towards the origin, far enough to count as a jump.
            Vector3 spot = ball.transform.position + new Vector3(ball.transform.position.x > 0f ? -5f : 5f, 0f, 0f);
            // Builds a state for item 0 at a given revision and place; the holder defaults to
            // Nobody.
            YardItemState Item(uint revision, Vector3 at, ulong holder = CourtyardWorldSync.Nobody) =>
                new YardItemState { id = 0, revision = revision, holder = holder, position = at, rotation = Quaternion.identity };
            // Revision 5, 5 m away, is applied at once.
            hostActions.ItemsClientRpc(new[] { Item(5, spot) });
            Assert.Equal(spot, ball.transform.position);
            // Revision 4 is older than 5, so it is ignored even after waiting.
            hostActions.ItemsClientRpc(new[] { Item(4, spot + Vector3.right) });
            Run("wait 0.3");
            Assert.Equal(spot, ball.transform.position);
            // Revision 6 moves the ball 1 m, which is smoothed: one frame later it is between 0.1
            // and 0.9 m along.
            hostActions.ItemsClientRpc(new[] { Item(6, spot + Vector3.right) });
            Run("wait 0.017");
            Assert.InRange(ball.transform.position.x, spot.x + 0.1f, spot.x + 0.9f);
            Run("wait 0.5");
            Assert.Equal(spot.x + 1f, ball.transform.position.x, 2);

            // Seats, rides, weather and time, the dog (newer revisions only) and the car lights.
            var seats = Enumerable.Repeat(CourtyardWorldSync.Nobody, World.benches.Length * 3).ToArray();
            // Each bench has three seat slots, indexed bench × 3 + seat, each holding a client id
            // or Nobody.
            seats[1] = 0; // the host on bench 0, seat 1
            var swing = World.rides[0];
            // Starts from the current environment state and changes the time, weather, rain and
            // cycle.
            var sky = World.environment.CaptureNetworkState();
            sky.time = 21.5f; sky.weather = (int)CourtyardEnvironment.Weather.Rain; sky.rain = 1f; sky.cycle = true;
            hostActions.WorldClientRpc(new[] { new YardRideState { id = 0, angle = 25f, speed = 10f, legs = 0.5f } }, seats, sky);
            var dog = Find<CourtyardDog>();
            var dogState = dog.Capture();
            dogState.revision = 50; dogState.position = new Vector3(0f, 0f, 5f);
            hostActions.DogClientRpc(dogState);
            // Revision 49 is older than 50, so this state and its move to x = 6 are ignored.
            dogState.revision = 49; dogState.position = new Vector3(6f, 0f, 5f);
            hostActions.DogClientRpc(dogState);
            // After this byte, vehicle 0's cabin and instrument lights are both expected on.
            hostActions.VehicleLightsClientRpc(new byte[] { 3 });
            Run("wait 0.5");
            var hostSeat = host.GetComponent<CourtyardBenchInteraction>();
            Assert.Equal((World.benches[0], 1), (hostSeat.CurrentBench, hostSeat.SeatIndex));
            Assert.Equal(25f, swing.Angle);
            Assert.Equal((21.5f, CourtyardEnvironment.Weather.Rain), (World.environment.timeOfDay, World.environment.weather)); // the host's clock only
            // The dog ends at the revision-50 position, to one decimal place.
            Assert.Equal(0f, Vector3.Distance(new Vector3(0f, 0f, 5f), dog.transform.position), 1);
            Assert.True(World.vehicleLights[0].CabinOn && World.vehicleLights[0].InstrumentsOn);

            // My take is a request: nothing is in hand until the host grants it.
            var items = me.GetComponent<CourtyardItemInteraction>();
            var myActions = me.GetComponent<CourtyardNetworkActions>();
            var capsule = me.GetComponent<CharacterController>();
            // The capsule is disabled around the teleport so the direct position change holds.
            void MoveMe(Vector3 to) { capsule.enabled = false; me.transform.position = to; capsule.enabled = true; }
            // The player stands 1.6 m short of the ball's new spot along z.
            MoveMe(new Vector3(spot.x + 1f, 0f, spot.z - 1.6f));
            Run("mouse 0 -150", "wait 0.5");
            for (int pass = 0; pass < 3; pass++, Run("wait 0.5")) // let the aim ray meet the ball
            {
                Ray ray = items.GetAimRay();
                // Finds where the aim ray reaches the ball's height and shifts the player by the
                // horizontal gap so the ray passes through the ball; three passes absorb the
                // change each move makes.
                Vector3 shift = ball.transform.position - ray.GetPoint((ball.transform.position.y - ray.origin.y) / ray.direction.y);
                MoveMe(me.transform.position + new Vector3(shift.x, 0f, shift.z));
            }
            Assert.Same(ball, items.FocusedItem);
            Run("press e", "wait 0.2");
            // Pressing E only sends a take request, so nothing is in hand and the ball is not
            // held.
            Assert.Null(items.HeldItem);
            Assert.False(ball.IsHeld);
            // The host's grant, revision 7 with holder 1, is what puts the ball in hand.
            Rpc(myActions, "TakeClientRpc", Item(7, ball.transform.position, 1));
            Run("wait 0.3");
            Assert.Same(ball, items.HeldItem);
            Run("press q", "wait 0.2"); // letting go is a request too
            Assert.Null(items.HeldItem);
            // Ownership stays with client 1 until the host confirms the release.
            Assert.Equal(1UL, World.ItemOwner(0));
            // The host's release at revision 9 clears the holder.
            myActions.ItemReleasedClientRpc(Item(9, spot));
            Assert.False(ball.IsHeld);
            Assert.Equal(CourtyardWorldSync.Nobody, World.ItemOwner(0));
            Rpc(myActions, "TakeClientRpc", Item(10, ball.transform.position, 1)); // granted again, then released by the host
            Assert.Same(ball, items.HeldItem);
            myActions.ItemReleasedClientRpc(Item(11, spot));
            Assert.Null(items.HeldItem);

            // A seat the host gives me on the swing: I ride it myself, and its snapshots no longer move it.
            int swingBench = Array.FindIndex(World.benches, b => b.ride == swing);
            // The host seats client 1 in seat 0 of that bench.
            hostActions.SeatClientRpc(swingBench, 0, 1);
            Assert.Same(World.benches[swingBench], me.GetComponent<CourtyardBenchInteraction>().CurrentBench);
            // Holding W drives the swing from the seat for a second.
            Run("hold w", "wait 1", "release w");
            // The snapshot now lists client 1 in seat 0 of the swing bench.
            seats[swingBench * 3] = 1;
            hostActions.WorldClientRpc(new[] { new YardRideState { id = 0, angle = -40f } }, seats, sky);
            // Client 1 is riding the swing, so the snapshot's -40 angle is not applied.
            Assert.NotEqual(-40f, swing.Angle);
            NoExceptions();
        }

        [Fact]
        public void HostTakesRideMotionOnlyFromItsRiderWrappedAndClamped()
        {
            HostMatch(1);
            var swing = World.rides[0];
            int swingBench = Array.FindIndex(World.benches, b => b.ride == swing);
            var guest = Player(1).GetComponent<CourtyardNetworkActions>();
            // Every field is out of range: an angle past 360, a huge speed, a slide above 1 and
            // negative legs.
            var state = new YardRideState { id = 0, angle = 370f, speed = 5000f, slide = 2f, legs = -1f };
            Rpc(guest, "RideServerRpc", state);
            Assert.Equal(0f, swing.Angle); // not its rider
            // The guest stands at seat 0's boarding position before asking for it.
            Player(1).transform.position = World.benches[swingBench].BoardingPosition(0);
            Rpc(guest, "SitServerRpc", swingBench, 0); // the guest's seat request
            // The host now records client 1 as the swing's rider.
            Assert.Equal(1UL, World.RideOwner(swing));
            Rpc(guest, "RideServerRpc", state);
            // 370 wraps to 10, rounded to absorb float error; speed is clamped to 2000, slide to 1
            // and legs to 0.
            Assert.Equal((10f, 2000f, 1f, 0f), ((float)Math.Round(swing.Angle, 3), swing.AngularSpeed, swing.SlideProgress, swing.LegExtension));
            state.angle = float.NaN;
            // A NaN angle is ignored, leaving 10.
            Rpc(guest, "RideServerRpc", state);
            Assert.Equal(10f, swing.Angle, 3);
            NoExceptions();
        }
    }

    public class WireOrderTests
    {
        [Fact]
        public void DogStateKeepsItsFixedWireOrder()
        {
            var state = new YardDogState
            {
                id = 0xA1B2C3D4, revision = 7, position = new Vector3(1, 2, 3), rotation = new Quaternion(0, 0.6f, 0, 0.8f),
                velocity = new Vector3(-1, 0, 0.5f), mood = 4, target = 0x0102030405060708UL, bark = 9, barkTime = 12.25, biteTime = 13.5,
                fallen = true, ragPositions = new[] { new Vector3(4, 5, 6) }, ragRotations = new[] { Quaternion.identity, new Quaternion(1, 0, 0, 0) }
            };
            byte[] bytes;
            // The writer starts at 64 bytes and may grow to 1024.
            using (var writer = new FastBufferWriter(64, Allocator.Temp, 1024)) { writer.WriteValueSafe(state); bytes = writer.ToArray(); }
            // The fields are read back one by one in the expected order and widths; each ragdoll
            // array has an int count in front of it, first 1 and then 2.
            var r = new BinaryReader(new MemoryStream(bytes));
            // id, revision, position, rotation, velocity, mood, target, bark, bark and bite times, fallen, then the ragdoll arrays.
            Assert.Equal(new object[] { 0xA1B2C3D4u, 7u, 1f, 2f, 3f, 0f, 0.6f, 0f, 0.8f, -1f, 0f, 0.5f, (byte)4, 0x0102030405060708UL, 9u, 12.25, 13.5, true, 1, 4f, 5f, 6f, 2 },
                new object[] { r.ReadUInt32(), r.ReadUInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                    r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadByte(), r.ReadUInt64(), r.ReadUInt32(), r.ReadDouble(), r.ReadDouble(),
                    r.ReadBoolean(), r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt32() });
            // After the count of 2, only the two quaternions remain, 4 floats of 4 bytes each: 2 ×
            // 16 bytes.
            Assert.Equal(bytes.Length, r.BaseStream.Position + 2 * 16);

            YardDogState copy;
            // Reading the bytes back must restore the values, the ragdoll rotations included.
            using (var reader = new FastBufferReader(bytes, Allocator.Temp)) reader.ReadValueSafe(out copy);
            Assert.Equal((state.target, state.biteTime, true), (copy.target, copy.biteTime, copy.fallen));
            Assert.Equal(state.ragRotations, copy.ragRotations);
        }
    }
}
