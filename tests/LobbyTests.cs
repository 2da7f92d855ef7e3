/*
 * Exercises the lobby and session through the GameFixture helpers. Boot starts the scene, Run
 * feeds scripted input commands and returns what was printed meanwhile, and Screen is a text dump
 * of the current UI whose lines are matched against expected labels and buttons. Remote players
 * are simulated with NetworkHost.RemoteConnect and RemoteDisconnect, after which Guest calls the
 * player's server RPCs as that player's own game would. Refusals are read back from
 * NetworkHost.LastReason. The last test instead starts the built program in a child process with
 * command-line flags and checks its console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZenteTro.Multiplayer;

namespace Courtyard.Tests
{
    /// <summary>Lobby and session: validation, host, ready and start, join, alone, leave, flags, guests.</summary>
    public class LobbyTests : GameFixture
    {
        /// <summary>
        /// Connection payload of a matching client, the UTF-8 bytes of CourtyardSession.Protocol.
        /// Guest sends it by default, so approval tests pass other bytes to get a version refusal.
        /// </summary>
        static readonly byte[] Payload = Encoding.UTF8.GetBytes(CourtyardSession.Protocol);

        /// <summary>
        /// Read through Instance on every use rather than cached, because returning to the main
        /// menu replaces the session object.
        /// </summary>
        static CourtyardSession Session => CourtyardSession.Instance;

        /// <summary>
        /// Yields null when no player has this owner, as after a refused connect or a disconnect,
        /// so it is only dereferenced after a successful connect.
        /// </summary>
        static CourtyardNetworkPlayer PlayerOf(ulong client) =>
            CourtyardNetworkPlayer.Players.FirstOrDefault(p => p.OwnerClientId == client);

        /// <summary>Boots the scene and opens a room with the lobby's button.</summary>
        void HostRoom()
        {
            // Boot is needed before any Run, since the scripted commands act on the loaded scene.
            Boot();
            // The first wait lets the lobby UI appear before the click, and the second gives
            // hosting time to start before InLobby is checked.
            Run("wait 1", "click Создать комнату", "wait 0.2");
            Assert.True(Session.InLobby);
        }

        /// <summary>A remote client connects with this payload (as a transport would deliver it) and, when
        /// approved, sends its profile and readiness as its own game would.</summary>
        static bool Guest(ulong client, string name, bool ready, byte[] payload = null)
        {
            // On refusal nothing else happens and false is returned; NetworkHost.LastReason then
            // holds the refusal text.
            if (!NetworkHost.RemoteConnect(client, payload ?? Payload)) return false;
            var player = PlayerOf(client);
            // The profile goes first so the lobby row shows the name before any ready state
            // changes.
            player.SetProfileServerRpc(name, 0);
            if (ready) player.SetReadyServerRpc(true);
            return true;
        }

        [Fact]
        public void LobbyValidatesPortAndAddressAndCleansTheName()
        {
            Boot();
            // Text fields are addressed by index: field 3 takes the port, field 2 the address and
            // field 1 the name, as the resulting messages show.
            Run("wait 1", "type 3 abc", "click Создать комнату", "wait 0.1");
            Assert.Contains("label  Порт должен быть числом от 1 до 65535.", Screen);
            Assert.False(Session.InLobby);
            // A valid port is typed first so the failure comes from the out-of-range octet 300.
            Run("type 3 7777", "type 2 300.1.1.1", "click Подключиться", "wait 0.1");
            Assert.Contains("label  Введите IPv4-адрес, например 192.168.1.10.", Screen);
            Assert.False(Session.Connecting);
            // The tab, angle brackets and padding are removed, and the cleaned name is what shows
            // on screen and what is stored under the prefs key.
            Run("type 1 \t<Боря>  ", "click Создать комнату", "wait 0.2");
            Assert.Contains("label  Боря  ·  хозяин  ·  вы", Screen);
            Assert.Equal("Боря", PlayerPrefs.GetString("ZenteTro.Multiplayer.Name", ""));
            NoExceptions();
        }

        /// <summary>
        /// CleanName trims whitespace and drops control characters and angle brackets, so the tag
        /// text survives as "bВася/b". It keeps the first 16 characters (20 letters become 16) and
        /// falls back to "Игрок" when nothing is left or the input is null.
        /// </summary>
        [Theory]
        [InlineData("  Боря  ", "Боря")]
        [InlineData("<b>Вася</b>\n", "bВася/b")]
        [InlineData("Абвгдеёжзийклмнопрст", "Абвгдеёжзийклмно")]
        [InlineData(" <> \t", "Игрок")]
        [InlineData(null, "Игрок")]
        public void CleanNameDropsControlsAndBracketsCutsTo16AndFallsBack(string typed, string expected) =>
            Assert.Equal(expected, CourtyardSession.CleanName(typed));

        /// <summary>
        /// Ports 0 and 65536 fall outside 1 to 65535. An IPv6 literal and a plain word are not
        /// IPv4. Port 65535 with a padded address passes, so the upper bound is inclusive and the
        /// address is trimmed.
        /// </summary>
        [Theory]
        [InlineData("0", "127.0.0.1", "Порт должен быть числом от 1 до 65535.")]
        [InlineData("65536", "127.0.0.1", "Порт должен быть числом от 1 до 65535.")]
        [InlineData("7777", "::1", "Введите IPv4-адрес, например 192.168.1.10.")]
        [InlineData("7777", "двор", "Введите IPv4-адрес, например 192.168.1.10.")]
        [InlineData("65535", " 127.0.0.1 ", "Подключение…")]
        public void JoinChecksThePortBeforeTheAddress(string port, string address, string status)
        {
            Boot();
            Run("wait 1");
            // The fields are set directly on the session, bypassing the text inputs, so only
            // Join's checks are under test.
            Session.Port = port; Session.Address = address;
            Session.Join();
            Assert.Equal(status, Session.Status);
            // Connecting turns true only when both checks pass and the status becomes the
            // connecting text.
            Assert.Equal(status == "Подключение…", Session.Connecting);
        }

        [Fact]
        public void HostOpensTheRoomAndCopiesTheAddress()
        {
            HostRoom();
            string lobby = Screen;
            Assert.Contains("label  СОБИРАЕМСЯ ВО ДВОРЕ", lobby);
            // The company counter reads 1 of 4 with only the host present.
            Assert.Contains("label  03  /  КОМПАНИЯ  1/4", lobby);
            Assert.Contains("label  Игрок  ·  хозяин  ·  вы", lobby);
            Assert.Contains("label  ○  Выбирает", lobby);
            // Three empty rows fill the four slots beside the host's row.
            Assert.Equal(3, lobby.Split('\n').Count(l => l == "label  —  Ждём друга"));
            // Start stays disabled while the host itself is not ready.
            Assert.Contains("button  Выйти во двор → (disabled)", lobby);
            string printed = Run("click Скопировать адрес", "wait 0.1");
            // Run returns the printed log; copying prints a clipboard line with LocalAddress and
            // the default port 7777.
            Assert.Contains("[clipboard] " + Session.LocalAddress + ":7777", printed);
            Assert.Contains("label  Адрес скопирован. Передайте друзьям IP и порт.", Screen);
            NoExceptions();
        }

        [Fact]
        public void ReadyThenStartPutsThePlayerAtItsSlotWithCameraAndCursor()
        {
            HostRoom();
            // Readiness changes both the status label and the button text, which becomes "cancel
            // readiness".
            Run("click Я готов", "wait 0.1");
            Assert.Contains("label  ●  Готов", Screen);
            Assert.Contains("button  Отменить готовность", Screen);
            string printed = Run("click Выйти во двор", "wait 1");
            // A lone ready host may start, and the log counts one player.
            Assert.Contains("Match started: 1 players", printed);
            var player = Session.LocalPlayer;
            Assert.True(Session.InGame && player.Playing.Value);
            // The host holds slot 0, so it must spawn within 0.3 units of SpawnPosition(0).
            Assert.True(Vector3.Distance(Session.SpawnPosition(0), player.transform.position) < 0.3f);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            Assert.Contains("box  Удерживайте V, чтобы говорить", Screen);
            Assert.DoesNotContain("Создать комнату", Screen);
            // The camera stays close behind the player as it walks.
            Run("hold w", "wait 1", "release w", "wait 0.5");
            // A second of walking must carry the player more than a unit from its spawn point.
            Assert.True(Vector3.Distance(Session.SpawnPosition(0), player.transform.position) > 1f);
            Assert.True(Vector3.Distance(Camera.main.transform.position, player.transform.position) < 6f);
            NoExceptions();
        }

        [Fact]
        public void GuestsTakeFreeSlotsAndBlockTheStartUntilReady()
        {
            HostRoom();
            Run("click Я готов", "wait 0.1");
            // The host is ready but the guest is not, so the start button must stay disabled.
            Assert.True(Guest(1, "Гость", ready: false));
            Run("wait 0.1");
            // Host holds slot 0, so the first guest lands in slot 1.
            Assert.Equal(1, PlayerOf(1).Slot.Value);
            Assert.Contains("label  03  /  КОМПАНИЯ  2/4", Screen);
            // Matched as a whole line, because the guest's row carries none of the "host" or "you"
            // suffixes that the host's row has.
            Assert.Contains("label  Гость", Screen.Split('\n'));
            Assert.Contains("button  Выйти во двор → (disabled)", Screen);
            PlayerOf(1).SetReadyServerRpc(true);
            Run("wait 0.1");
            // An exact line match excludes the "(disabled)" variant, which would also contain this
            // text.
            Assert.Contains("button  Выйти во двор →", Screen.Split('\n'));
            // A guest that left frees its slot for the next one.
            Assert.True(Guest(2, "Третий", ready: true));
            NetworkHost.RemoteDisconnect(1);
            Assert.True(Guest(3, "Четвёртый", ready: true));
            // Guest 2 took slot 2, guest 1 then left, and guest 3 receives the freed slot 1 rather
            // than slot 3.
            Assert.Equal(1, PlayerOf(3).Slot.Value);
            Assert.Equal(2, PlayerOf(2).Slot.Value);
            NoExceptions();
        }

        [Fact]
        public void ApprovalRefusesWrongVersionFullRoomAndStartedGame()
        {
            HostRoom();
            // Bytes differing from Protocol are refused with the version-mismatch reason.
            Assert.False(Guest(1, "Старый", false, Encoding.UTF8.GetBytes("ZenteTro-6")));
            Assert.Equal("Версии игры не совпадают.", NetworkHost.LastReason);
            // Three guests plus the host make the room full at four.
            for (ulong id = 1; id <= 3; id++) Assert.True(Guest(id, "Гость" + id, ready: true));
            // The first failing rule gives the reason: a full room before a wrong version.
            Assert.False(Guest(4, "Пятый", false, Encoding.UTF8.GetBytes("ZenteTro-6")));
            Assert.Equal("Комната заполнена (4 игрока).", NetworkHost.LastReason);
            // Freeing a place ensures the later refusals come from the started game, not from a
            // full room.
            NetworkHost.RemoteDisconnect(3);
            // The host readies last so every player is ready and the start button is enabled.
            Run("click Я готов", "wait 0.1", "click Выйти во двор", "wait 0.2");
            Assert.True(Session.InGame);
            // After the start the game refuses even a right version in a room with room left.
            Assert.False(Guest(5, "Поздний", false));
            Assert.Equal("Игра уже началась. Дождитесь новой комнаты.", NetworkHost.LastReason);
            Assert.False(Guest(6, "Старый", false, Encoding.UTF8.GetBytes("ZenteTro-6")));
            Assert.Equal("Игра уже началась. Дождитесь новой комнаты.", NetworkHost.LastReason);
            // Host plus guests 1 and 2 remain; neither late connect added a player.
            Assert.Equal(3, CourtyardNetworkPlayer.Players.Count);
            NoExceptions();
        }

        [Fact]
        public void LeavingGuestGivesBackItsPropAndSeat()
        {
            HostRoom();
            Run("click Я готов", "wait 0.1");
            Guest(1, "Гость", ready: true);
            Guest(2, "Сосед", ready: true);
            Run("click Выйти во двор", "wait 0.5");
            var world = CourtyardWorldSync.Instance;
            var guest = PlayerOf(1).GetComponent<CourtyardNetworkActions>();
            var neighbour = PlayerOf(2).GetComponent<CourtyardNetworkActions>();
            var item = world.items[0];
            // Placed one unit from item 0 so the take falls within reach.
            guest.transform.position = item.transform.position + Vector3.right;
            Assert.True(world.TryTake(guest, 0));
            // A bench with neither ride nor vehicleSeat set is picked as the seat to test.
            var bench = world.benches.First(b => b.ride == null && b.vehicleSeat == null);
            int benchId = world.BenchId(bench);
            neighbour.transform.position = bench.BoardingPosition(0);
            Assert.True(world.TrySeat(neighbour, benchId, 0));
            // Applying the seat records client 2 as the occupant, which SeatFree then reports.
            world.ApplySeat(benchId, 0, 2);
            Assert.False(world.SeatFree(bench, 0));
            NetworkHost.RemoteDisconnect(1);
            NetworkHost.RemoteDisconnect(2);
            Run("wait 0.1");
            // After both disconnects the item's owner is reset to Nobody and the per-client item
            // and seat records for ids 1 and 2 are cleared.
            Assert.Equal(CourtyardWorldSync.Nobody, world.ItemOwner(0));
            Assert.False(world.HasItem(1));
            Assert.False(world.HasSeat(2));
            Assert.True(world.SeatFree(bench, 0));
            // Only the host's player remains.
            Assert.Single(CourtyardNetworkPlayer.Players);
            NoExceptions();
        }

        [Fact]
        public void JoinWithoutHostTimesOutAfter12SecondsAndCancelReturnsToTheLobby()
        {
            Boot();
            // Nothing hosts on this address, so the attempt can only end by timeout or cancel.
            Run("wait 1", "type 2 127.0.0.1", "click Подключиться", "wait 0.1");
            // While connecting, the join button shows progress and is disabled, a cancel button
            // appears and hosting is blocked.
            Assert.Contains("button  Подключение… (disabled)", Screen);
            Assert.Contains("button  Отменить", Screen);
            Assert.Contains("button  Создать комнату (disabled)", Screen);
            Run("wait 11.5");
            // Still connecting at 11.6 seconds; by 12.2 seconds the timeout message is shown,
            // bracketing the twelve-second limit.
            Assert.Contains("label  Подключение…", Screen);
            Run("wait 0.6");
            Assert.Contains("label  Нет ответа. Проверьте IP, порт и общую сеть/VPN.", Screen);
            Assert.Contains("button  Подключиться", Screen.Split('\n'));
            // A timed-out attempt also stops the network manager.
            Assert.False(NetworkManager.Singleton.IsListening);
            // A second attempt is cancelled after one second to test the cancel path separately.
            Run("click Подключиться", "wait 1", "click Отменить", "wait 1");
            Assert.Contains("label  Создайте комнату или подключитесь к друзьям.", Screen);
            Assert.DoesNotContain("Отменить", Screen);
            Assert.False(Session.Connecting || NetworkManager.Singleton.IsListening);
            // The old attempt is gone: no timeout fires later in the fresh lobby.
            Run("wait 12");
            Assert.Contains("label  Создайте комнату или подключитесь к друзьям.", Screen);
            NoExceptions();
        }

        [Fact]
        public void PlayAloneActivatesTheScenePlayerWithoutASession()
        {
            Boot();
            Run("wait 1", "click Играть одному", "wait 0.5");
            // The offline path enables the scene's own player object rather than spawning a
            // networked one.
            var scenePlayer = Session.scenePlayer;
            Assert.True(scenePlayer.activeSelf);
            Assert.True(Session.Offline && Session.InGame);
            Assert.False(Session.IsNetworkActive || NetworkManager.Singleton.IsListening);
            Assert.Empty(CourtyardNetworkPlayer.Players);
            Vector3 start = scenePlayer.transform.position;
            Run("hold w", "wait 1", "release w", "wait 0.5");
            Assert.True(Vector3.Distance(start, scenePlayer.transform.position) > 1f);
            Assert.True(Vector3.Distance(Camera.main.transform.position, scenePlayer.transform.position) < 6f);
            NoExceptions();
        }

        [Fact]
        public void MainMenuFromAHostedMatchReloadsTheLobbyWhereHostingWorksAgain()
        {
            HostRoom();
            Run("click Я готов", "wait 0.1", "click Выйти во двор", "wait 0.5", "press escape", "wait 0.2");
            var oldSession = Session;
            Run("click В главное меню", "wait 1");
            // Compared with == so that UnityEngine.Object equality, which treats a destroyed
            // object as null, applies to the replaced session.
            Assert.True(oldSession == null);
            Assert.NotNull(Session);
            Assert.Contains("label  ВСТРЕТИМСЯ ВО ДВОРЕ", Screen);
            Assert.Empty(CourtyardNetworkPlayer.Players);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Run("click Создать комнату", "wait 0.2");
            Assert.Contains("label  Игрок  ·  хозяин  ·  вы", Screen);
            // Leaving the room must stop listening so that the next host on the same port can
            // start.
            Run("click Покинуть", "wait 1");
            Assert.Contains("button  Создать комнату", Screen);
            Assert.False(NetworkManager.Singleton.IsListening);
            Run("click Создать комнату", "wait 0.2");
            Assert.True(Session.InLobby);
            NoExceptions();
        }

        [Fact]
        public void QuitFromThePauseMenuEndsTheProgram()
        {
            Boot();
            Run("wait 1", "click Играть одному", "wait 0.5", "press escape", "wait 0.2", "click Выйти из игры");
            Assert.True(EngineLoop.QuitRequested);
            // Once quit is requested the loop refuses further commands, so Execute returns false.
            Assert.False(Yard.Execute("wait 1", Output));
        }

        [Fact]
        public void FlagsOpenAReadyRoomUnderTheGivenNameAndPort()
        {
            // The built program is run through the dotnet host named by DOTNET_HOST_PATH, or
            // through "dotnet" on the PATH when that variable is unset.
            string dll = Path.Combine(AppContext.BaseDirectory, "Yard.dll");
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, UseShellExecute = false };
            // UTF-8 without a byte-order mark, so the first command is not read with a BOM in
            // front of it.
            info.StandardInputEncoding = new UTF8Encoding(false);
            foreach (string arg in new[] { dll, "-yard-name", "Боря", "-yard-port", "7790", "-yard-host", "-yard-ready" }) info.ArgumentList.Add(arg);
            // Both the Linux and the Windows config locations point at PrefsFolder, so the child
            // process stores its settings there.
            info.Environment["XDG_CONFIG_HOME"] = PrefsFolder;
            info.Environment["APPDATA"] = PrefsFolder;
            using var process = Process.Start(info);
            // Stdin is closed after the script so the child reaches the quit command and sees end
            // of input.
            process.StandardInput.Write("wait 1\nscreen\nquit\n");
            process.StandardInput.Close();
            // Stderr is drained asynchronously while stdout is read, so neither full pipe can
            // block the child.
            var stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            Assert.True(process.ExitCode == 0, output + stderr.Result);
            Assert.Contains("label  Боря  ·  хозяин  ·  вы", output);
            Assert.Contains("label  ●  Готов", output);
            Assert.Contains("UDP 7790", output);
            // Carriage returns are stripped for Windows output, and the trailing newline proves
            // the button has no "(disabled)" suffix.
            Assert.Contains("button  Выйти во двор →\n", output.Replace("\r", ""));
            Assert.DoesNotContain("[exception]", output);
        }
    }
}
