/*
 * Runs the lobby and connection lifecycle for up to four players over Netcode for GameObjects.
 * Awake builds a NetworkManager with a UnityTransport in code and wires its callbacks. Host or
 * Join checks the input through Prepare and then starts it, Approve screens each request, and
 * Connected spawns a player object in a free slot. Status holds the message for the player, while
 * Connecting, InGame and Offline track the phase, and Update ends a stalled attempt. Leave shuts
 * the manager down and reloads the scene, and OnDestroy detaches the callbacks Awake attached.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZenteTro.Multiplayer
{
    /// <summary>
    /// The very early execution order lets Awake publish Instance and hide the scene player before
    /// scripts with default order run.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class CourtyardSession : MonoBehaviour
    {
        public const int Capacity = 4;
        /// <summary>
        /// Prepare sends this as UTF-8 connection data, and Approve compares it as a whole string,
        /// so any difference rejects the client.
        /// </summary>
        public const string Protocol = "ZenteTro-7-volga-lights";

        public GameObject playerPrefab;
        public CourtyardVoiceBackend voiceBackend;
        public GameObject scenePlayer;
        public Vector3 spawnOrigin;
        public Quaternion spawnRotation = Quaternion.identity;

        private NetworkManager manager;
        private UnityTransport transport;
        private ThirdPersonCameraFollow cameraFollow;
        private Vector3 menuCameraPosition;
        private Quaternion menuCameraRotation;
        /// <summary>
        /// Both are unscaled-time stamps: connectionDeadline ends a connection attempt in Update,
        /// and noticeUntil ends the in-game notice box in OnGUI.
        /// </summary>
        private float connectionDeadline, noticeUntil;
        /// <summary>
        /// Set by Leave so that the disconnect raised by its own shutdown is not reported as a lost
        /// connection.
        /// </summary>
        private bool leaving;

        public static CourtyardSession Instance { get; private set; }
        public string PlayerName { get; set; }
        public string Address { get; set; } = "127.0.0.1";
        public string Port { get; set; } = "7777";
        public string Status { get; private set; } = "Создайте комнату или подключитесь к друзьям.";
        public bool Connecting { get; private set; }
        public bool InGame { get; private set; }
        public bool Offline { get; private set; }
        /// <summary>
        /// Reads false during offline play.
        /// </summary>
        public bool IsNetworkActive => manager != null && manager.IsListening && !Offline;
        /// <summary>
        /// The notice stays up for three seconds of unscaled time, and OnGUI draws it only while
        /// InGame.
        /// </summary>
        public void ShowNotice(string value)
        {
            Status = value; noticeUntil = Time.unscaledTime + 3f;
        }
        public bool IsHost => manager != null && manager.IsHost;
        public bool InLobby => manager != null && manager.IsConnectedClient && !InGame;
        public string LocalAddress { get; private set; } = "127.0.0.1";
        /// <summary>
        /// The first tracked player this instance owns, or null before its object has spawned.
        /// </summary>
        public CourtyardNetworkPlayer LocalPlayer => CourtyardNetworkPlayer.Players.FirstOrDefault(p => p != null && p.IsOwner);

        /// <summary>
        /// True only on the host before the match, when every connected client has a spawned player
        /// and all of them are ready. For example, three connected clients with two player objects
        /// give false.
        /// </summary>
        public bool CanStart => IsHost && !InGame && CourtyardNetworkPlayer.Players.Count > 0 &&
            CourtyardNetworkPlayer.Players.Count == manager.ConnectedClients.Count &&
            CourtyardNetworkPlayer.Players.All(p => p.Ready.Value);

        private void Awake()
        {
            Instance = this;
            Application.runInBackground = true;
            // Saved values fill the form, and the saved name passes through CleanName like a typed
            // one.
            PlayerName = CleanName(PlayerPrefs.GetString("ZenteTro.Multiplayer.Name", "Игрок"));
            Address = PlayerPrefs.GetString("ZenteTro.Multiplayer.Address", "127.0.0.1");
            if (scenePlayer) scenePlayer.SetActive(false);
            // Remembers the menu camera pose so SetGameVisible(false) can restore it, and keeps
            // the follow script off until a game starts.
            if (Camera.main)
            {
                cameraFollow = Camera.main.GetComponent<ThirdPersonCameraFollow>();
                if (cameraFollow) cameraFollow.enabled = false;
                menuCameraPosition = Camera.main.transform.position;
                menuCameraRotation = Camera.main.transform.rotation;
            }
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            try {
                LocalAddress = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a =>
                    a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString()
                    ?? "127.0.0.1";
            } catch (SocketException) {}

            var managerObject = new GameObject("Courtyard Network Manager");
            transport = managerObject.AddComponent<UnityTransport>();
            manager = managerObject.AddComponent<NetworkManager>();
            // Scene management is off and approval is on, so every join passes through Approve,
            // and Connected spawns the player objects itself.
            manager.NetworkConfig = new NetworkConfig {
                NetworkTransport = transport, PlayerPrefab = playerPrefab,
                EnableSceneManagement = false, ConnectionApproval = true,
                TickRate = 30, ProtocolVersion = 7, ClientConnectionBufferTimeout = 10
            };
            manager.AddNetworkPrefab(playerPrefab);
            manager.ConnectionApprovalCallback += Approve;
            manager.OnClientConnectedCallback += Connected;
            manager.OnClientDisconnectCallback += Disconnected;
            manager.OnTransportFailure += TransportFailed;
            gameObject.AddComponent<CourtyardVoiceService>().Initialize(manager, voiceBackend);
        }

        private IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            string Arg(string key)
            {
                int index = Array.IndexOf(args, key);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            }
            if (Arg("-yard-name") != null) PlayerName = CleanName(Arg("-yard-name"));
            if (Arg("-yard-port") != null) Port = Arg("-yard-port");
            // Waits one frame before hosting or joining from the command line.
            yield return null;
            if (args.Contains("-yard-host")) Host();
            else if (Arg("-yard-join") != null) { Address = Arg("-yard-join"); Join(); }
            // Polls for up to 20 seconds for the local player to spawn, then marks it ready
            // through the server RPC; if it never appears, nothing is sent.
            if (args.Contains("-yard-ready"))
            {
                float deadline = Time.unscaledTime + 20f;
                while (LocalPlayer == null && Time.unscaledTime < deadline) yield return null;
                if (LocalPlayer != null) LocalPlayer.SetReadyServerRpc(true);
            }
        }

        private void Update()
        {
            // Connected clears Connecting for the local client, so passing the 12-second deadline
            // set in Prepare means no answer came, and the attempt is shut down.
            if (Connecting && Time.unscaledTime > connectionDeadline)
            {
                Status = "Нет ответа. Проверьте IP, порт и общую сеть/VPN.";
                Connecting = false; manager.Shutdown(false);
            }
        }

        /// <summary>
        /// Drops control characters and angle brackets, keeps at most 16 characters, then trims,
        /// and an empty result falls back to the default name; for example, " &lt;Ann&gt;\t"
        /// becomes "Ann".
        /// </summary>
        public static string CleanName(string value) =>
            new string((value ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(16).ToArray()).Trim() is var name && name.Length > 0 ? name : "Игрок";

        private bool Prepare(bool host)
        {
            // Refuses while a session is running, shutting down or already connecting.
            if (manager.IsListening || manager.ShutdownInProgress || Connecting) return false;
            // "0" is rejected explicitly and values above 65535 fail the ushort parse, which
            // leaves 1 to 65535.
            if (!ushort.TryParse(Port, out ushort port) || port == 0)
            { Status = "Порт должен быть числом от 1 до 65535."; return false; }
            // Only clients need an address, and it must parse as IPv4.
            if (!host && (!IPAddress.TryParse(Address.Trim(), out IPAddress ip) || ip.AddressFamily != AddressFamily.InterNetwork))
            { Status = "Введите IPv4-адрес, например 192.168.1.10."; return false; }
            PlayerName = CleanName(PlayerName);
            PlayerPrefs.SetString("ZenteTro.Multiplayer.Name", PlayerName);
            PlayerPrefs.SetString("ZenteTro.Multiplayer.Address", Address.Trim());
            PlayerPrefs.Save();
            transport.SetConnectionData(host ? "127.0.0.1" : Address.Trim(), port, host ? "0.0.0.0" : null);
            manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(Protocol);
            Status = host ? "Создание комнаты…" : "Подключение…";
            Connecting = true; connectionDeadline = Time.unscaledTime + 12f;
            return true;
        }

        /// <summary>
        /// A failed start clears Connecting so that another attempt can be made.
        /// </summary>
        public void Host() { if (!Prepare(true)) return; if (!manager.StartHost()) { Connecting = false; Status="Не удалось открыть порт. Попробуйте другой."; } }
        public void Join() { if (!Prepare(false)) return; if (!manager.StartClient()) { Connecting = false; Status="Не удалось начать подключение."; } }

        private void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // The checks run in order: match already started, room full, protocol mismatch. An
            // empty reason means approval. CreatePlayerObject is false because Connected spawns
            // the object with a slot.
            string reason = InGame ? "Игра уже началась. Дождитесь новой комнаты." :
                manager.ConnectedClients.Count >= Capacity ? "Комната заполнена (4 игрока)." :
                Encoding.UTF8.GetString(request.Payload) != Protocol ? "Версии игры не совпадают." : "";
            response.Approved = reason.Length == 0; response.CreatePlayerObject = false; response.Reason = reason; response.Pending = false;
        }

        private void Connected(ulong clientId)
        {
            // Runs on every peer for its own id, but only the server goes on to spawn.
            if (clientId == manager.LocalClientId) { Connecting = false; Status = "Выберите персонажа и подтвердите готовность."; }
            if (!manager.IsServer) return;
            // Picks the lowest slot that no tracked player uses; with slots 0 and 2 taken, slot 1
            // is chosen.
            int slot = Enumerable.Range(0, Capacity).First(i => CourtyardNetworkPlayer.Players.All(p => p.Slot.Value != i));
            var playerObject = Instantiate(playerPrefab, SpawnPosition(slot), spawnRotation);
            // The slot is set before spawning so the object starts with it.
            playerObject.GetComponent<CourtyardNetworkPlayer>().Slot.Value = slot;
            playerObject.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
        }

        private void Disconnected(ulong clientId)
        {
            // On the server, a remote client's departure only clears its world-sync state.
            if (manager.IsServer && clientId != manager.LocalClientId) { CourtyardWorldSync.Instance?.Cleanup(clientId); return; }
            // Ignores its own Leave, and ignores other clients' departures unless still
            // connecting; otherwise it returns to the menu with the server's reason or a default
            // message.
            if (leaving || (clientId != manager.LocalClientId && !Connecting)) return;
            Connecting = false;
            string reason = manager.DisconnectReason;
            Status = string.IsNullOrWhiteSpace(reason) ? "Соединение закрыто. Хозяин мог покинуть комнату." : reason;
            SetGameVisible(false);
        }

        private void TransportFailed()
        { Connecting = false; SetGameVisible(false); Status = "Ошибка сети. Проверьте доступность порта и подключение."; }

        public void StartMatch()
        {
            if (!CanStart) return;
            // Flags every tracked player as playing, after CanStart has already required all of
            // them to be ready.
            foreach (var player in CourtyardNetworkPlayer.Players.ToArray()) player.Playing.Value = true;
            Debug.Log($"[Yard Multiplayer] Match started: {CourtyardNetworkPlayer.Players.Count} players, level=yard, character=tracksuit");
        }

        /// <summary>
        /// Slots form a two-column grid 1.5 apart, lifted 0.12 and turned by spawnRotation: slot 0
        /// sits at (0, 0.12, 0), slot 1 at (1.5, 0.12, 0) and slot 3 at (1.5, 0.12, 1.5).
        /// </summary>
        public Vector3 SpawnPosition(int slot) => spawnOrigin + spawnRotation * new Vector3((slot % 2) * 1.5f, 0.12f, (slot / 2) * 1.5f);

        public void SetGameVisible(bool value)
        {
            InGame = value;
            if (cameraFollow) cameraFollow.enabled = value;
            // Leaving the game frees the cursor and restores the camera pose saved in Awake.
            if (!value)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                if (Camera.main)
                    Camera.main.transform.SetPositionAndRotation(menuCameraPosition, menuCameraRotation);
            }
        }

        public void PlayOffline()
        {
            // Unavailable while a network session runs or connects; offline play uses the scene's
            // own player instead of a spawned one.
            if (manager.IsListening || Connecting) return;
            Offline = true;
            SetGameVisible(true);
            scenePlayer.SetActive(true);
        }

        public void Leave()
        {
            // The leaving flag stops repeated calls and tells Disconnected to stay quiet.
            if (leaving) return;
            leaving = true;
            Connecting = false;
            manager.Shutdown(false);
            StartCoroutine(ReloadAfterShutdown());
        }

        /// <summary>
        /// Waits until the shutdown completes, destroys the manager object, waits one more frame,
        /// then reloads the active scene.
        /// </summary>
        private IEnumerator ReloadAfterShutdown()
        {
            while (manager != null && manager.ShutdownInProgress) yield return null;
            if (manager != null) Destroy(manager.gameObject);
            yield return null;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private void OnGUI()
        {
            // Draws only the timed notice during play.
            if (InGame && Time.unscaledTime < noticeUntil)
                GUI.Box(new Rect(Screen.width / 2f - 220, Screen.height - 100, 440, 40), Status);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Unsubscribes before shutting down so that the shutdown's callbacks do not reach this
            // destroyed component.
            if (manager == null) return;
            manager.ConnectionApprovalCallback -= Approve;
            manager.OnClientConnectedCallback -= Connected;
            manager.OnClientDisconnectCallback -= Disconnected;
            manager.OnTransportFailure -= TransportFailed;
            manager.Shutdown(false);
            Destroy(manager.gameObject);
        }
    }
}
