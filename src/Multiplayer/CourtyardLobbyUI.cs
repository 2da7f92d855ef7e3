/*
 * Draws the pre-match screen with immediate-mode GUI on a 1200×800 canvas scaled to fit, reading
 * and writing fields of the CourtyardSession on the same GameObject. Start builds a portrait: a
 * copy of the player prefab's visual placed far away on layer 31, filmed by a camera that renders
 * only that layer into a RenderTexture. Outside a lobby the right panel shows connection fields,
 * and inside one it shows player rows and ready/start controls. Update and OnGUI hide the preview
 * rig and stop its camera once session.InGame is true, and OnDestroy frees the rig and the
 * texture.
 */
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    /// <summary>Authored pre-match party screen with an isolated runtime portrait.</summary>
    public sealed class CourtyardLobbyUI : MonoBehaviour
    {
        /// <summary>
        /// Start needs this component and a playerPrefab carrying CourtyardNetworkPlayer, otherwise
        /// CreatePortrait throws.
        /// </summary>
        CourtyardSession session;
        GUIStyle title, heading, text, small, button, field;
        readonly Color ink = new Color(.055f,.075f,.09f,.97f);
        readonly Color accent = new Color(.72f,.88f,.40f);
        const int CapacityRows = CourtyardSession.Capacity;
        RenderTexture portrait;
        GameObject previewRoot;
        Camera previewCamera;
        /// <summary>
        /// Both flags start true and are only ever set to true, so the select buttons just confirm
        /// the single option.
        /// </summary>
        bool characterSelected = true;
        bool levelSelected = true;
        /// <summary>
        /// When set, this replaces session.Status in the footer, and Host, Join and the ready
        /// button clear it.
        /// </summary>
        string notice;

        void Start()
        {
            session = GetComponent<CourtyardSession>();
            CreatePortrait();
        }

        void CreatePortrait()
        {
            Animator source = session.playerPrefab.GetComponent<CourtyardNetworkPlayer>().visual;
            previewRoot = new GameObject("Lobby character preview");
            // The copy is placed far from the scene and, with its layer changed, only the portrait
            // camera sees it.
            previewRoot.transform.position = new Vector3(1000, 1000, 1000);
            GameObject copy = Instantiate(source.gameObject, previewRoot.transform);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.Euler(0, 155, 0);
            // Inactive children are included, so every part ends up on layer 31, while only active
            // colliders get disabled.
            foreach (Transform child in copy.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 31;
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>()) collider.enabled = false;
            // With root motion off, the animator cannot move the copy out of the camera's framing.
            copy.GetComponent<Animator>().applyRootMotion = false;
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>();
            // The visual needs at least one Renderer, or this index throws, and the combined
            // bounds set where the camera and light aim.
            Bounds b = renderers[0].bounds;
            foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
            portrait = new RenderTexture(480, 640, 24);
            previewCamera = new GameObject("Portrait camera").AddComponent<Camera>();
            previewCamera.transform.SetParent(previewRoot.transform);
            previewCamera.transform.position = b.center + new Vector3(0, .05f, -3.7f);
            previewCamera.transform.LookAt(b.center);
            // The camera mask and the light mask both hold only layer 31, so the copy is lit and
            // drawn apart from the scene.
            previewCamera.cullingMask = 1 << 31;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = new Color(.09f,.12f,.14f);
            previewCamera.fieldOfView = 34; previewCamera.nearClipPlane = .1f; previewCamera.farClipPlane = 10;
            // Renders into portrait, not to the screen, and OnGUI draws that texture.
            previewCamera.targetTexture = portrait;
            Light light = new GameObject("Portrait key light").AddComponent<Light>();
            light.transform.SetParent(previewRoot.transform, false); light.type = LightType.Point;
            light.transform.position = b.center + new Vector3(-1, 1.5f, -2); light.range = 6; light.intensity = 8; light.cullingMask = 1 << 31;
        }

        void Update()
        {
            if (session == null || previewRoot == null) return;
            // A reopened lobby reuses its single preview character; the match player is the authored source.
            if (previewRoot.activeSelf == session.InGame) previewRoot.SetActive(!session.InGame);
        }

        void Styles()
        {
            // The styles are built on first use because GUI.skin can only be read inside OnGUI.
            if (title != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 56, fontStyle = FontStyle.Bold };
            heading = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            text = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, richText = false };
            small = new GUIStyle(text) { fontSize = 13 };
            button = new GUIStyle(GUI.skin.button) { fontSize = 17, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(12, 12, 8, 8) };
            field = new GUIStyle(GUI.skin.textField) { fontSize = 18, padding = new RectOffset(12, 12, 9, 9) };
            foreach (var label in new[] { title, heading, text, small }) label.normal.textColor = new Color(.94f,.96f,.94f);
        }

        void OnGUI()
        {
            if (session == null) return;
            // The camera is enabled again here whenever the lobby comes back, so the portrait
            // renders only while the screen is shown.
            if (previewCamera != null) previewCamera.enabled = !session.InGame;
            if (session.InGame) return;
            Styles();
            // These are saved so the end of OnGUI can undo the scaling, tint and enabled state for
            // other GUI code.
            var old = GUI.matrix; var oldColor = GUI.color; var oldEnabled = GUI.enabled;
            // At 1920×1080 the scale is min(1.6, 1.35)=1.35, so the canvas is 1620×1080, centred
            // with a 150 px margin on each side.
            float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1200 * scale) * .5f, (Screen.height - 800 * scale) * .5f, 0), Quaternion.identity, Vector3.one * scale);
            // The oversized rectangle dims the margins outside the scaled canvas too.
            Fill(new Rect(-5000, -5000, 10000, 10000), new Color(.015f,.025f,.035f,.76f));
            GUI.Label(new Rect(48, 30, 700, 28), "ZENTETRO  /  СОВМЕСТНАЯ ПРОГУЛКА", small);
            GUI.Label(new Rect(44, 60, 900, 78), session.InLobby ? "СОБИРАЕМСЯ ВО ДВОРЕ" : "ВСТРЕТИМСЯ ВО ДВОРЕ", title);
            GUI.Label(new Rect(48, 144, 960, 40), session.InLobby ? "Одна компания. Один двор. Все готовы — можно выходить." : "Позовите друзей и исследуйте знакомый двор вместе.", text);

            // Character choice and preview are deliberately independent of the multiplayer host's current character.
            Fill(new Rect(48, 204, 310, 490), ink);
            if (portrait != null) GUI.DrawTexture(new Rect(62, 220, 282, 350), portrait, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(70, 572, 260, 28), "01  /  ПЕРСОНАЖ", small);
            GUI.Label(new Rect(70, 600, 268, 36), "Парень в спортивке", heading);
            if (Action(new Rect(70,647,266,30), characterSelected ? "✓  Выбран" : "Выбрать", true)) {
                characterSelected = true;
                // Sends the typed name and profile index 0, but only when a local networked player
                // exists.
                if (session.LocalPlayer != null) session.LocalPlayer.SetProfileServerRpc(new FixedString64Bytes(session.PlayerName), 0);
                notice = "Выбран текущий персонаж. Другие появятся позже.";
            }

            Fill(new Rect(382, 204, 770, 160), ink);
            GUI.Label(new Rect(406, 222, 440, 24), "02  /  УРОВЕНЬ", small);
            GUI.Label(new Rect(406, 253, 450, 42), "ДВОР", heading);
            GUI.Label(new Rect(406, 300, 450, 44), "Панельные дома, скамейки и детская площадка.\nДоступен один уровень · до 4 игроков", small);
            // Inside a lobby only the host can press this button, and outside one anyone can.
            GUI.enabled = !session.InLobby || session.IsHost;
            if (Action(new Rect(928,264,200,46), levelSelected ? "✓  Выбран" : "Выбрать", true)) { levelSelected = true; notice = "Выбран уровень «Двор»."; }
            GUI.enabled = true;

            Fill(new Rect(382, 388, 770, 306), ink);
            if (session.InLobby) Lobby(); else Connection();
            GUI.Label(new Rect(48, 714, 1104, 46), notice ?? session.Status, text);
            GUI.Label(new Rect(48, 770, 1104, 22), "ЛОКАЛЬНАЯ СЕТЬ / VPN     ·     UDP " + session.Port + "     ·     ТЕКУЩИЙ ПЕРСОНАЖ + ДВОР", small);
            GUI.matrix = old; GUI.color = oldColor; GUI.enabled = oldEnabled;
        }

        void Connection()
        {
            GUI.Label(new Rect(406, 407, 420, 32), "03  /  ПРИСОЕДИНЯЙТЕСЬ", heading);
            // Everything down to the offline button is greyed out while a connection attempt runs,
            // which blocks a second Host or Join.
            GUI.enabled = !session.Connecting;
            GUI.Label(new Rect(406, 452, 250, 24), "Ваше имя", small);
            session.PlayerName = GUI.TextField(new Rect(406, 480, 250, 44), session.PlayerName, 16, field);
            GUI.Label(new Rect(678, 452, 280, 24), "IP хозяина комнаты", small);
            session.Address = GUI.TextField(new Rect(678, 480, 280, 44), session.Address, 45, field);
            GUI.Label(new Rect(980, 452, 148, 24), "Порт", small);
            // Port stays a string of up to 5 characters and is not checked here.
            session.Port = GUI.TextField(new Rect(980, 480, 148, 44), session.Port, 5, field);
            if (Action(new Rect(406, 545, 346, 50), "Создать комнату", true)) { notice = null; session.Host(); }
            if (Action(new Rect(774, 545, 354, 50), session.Connecting ? "Подключение…" : "Подключиться")) { notice = null; session.Join(); }
            if (Action(new Rect(406, 620, 346, 44), "Играть одному")) session.PlayOffline();
            GUI.enabled = true;
            // Returning after Leave skips the hint label for this frame.
            if (session.Connecting && Action(new Rect(774,620,354,44), "Отменить")) { session.Leave(); return; }
            GUI.Label(new Rect(774,619,354,50), "IP и порт вам сообщает хозяин.\nОдин компьютер: 127.0.0.1", small);
        }

        void Lobby()
        {
            // Sorting by Slot keeps each player on the same row between frames.
            var players = CourtyardNetworkPlayer.Players.OrderBy(p => p.Slot.Value).ToArray();
            GUI.Label(new Rect(406, 406, 410, 32), "03  /  КОМПАНИЯ  " + players.Length + "/" + CapacityRows, heading);
            // The host copies its own LocalAddress, while a client copies the Address it typed in.
            if (Action(new Rect(942,406,186,30), "Скопировать адрес")) { GUIUtility.systemCopyBuffer = (session.IsHost ? session.LocalAddress : session.Address) + ":" + session.Port; notice = "Адрес скопирован. Передайте друзьям IP и порт."; }
            for (int i = 0; i < CapacityRows; i++)
            {
                // Rows sit 37 px apart, so row 2 is at y=525, and rows without a player show a
                // waiting line.
                float y = 451 + i * 37;
                if (i < players.Length)
                {
                    var p = players[i];
                    // The host tag goes to whoever owns the server's client id, and the "you" tag
                    // to the locally owned player.
                    GUI.Label(new Rect(406, y, 470, 30), p.DisplayName.Value.ToString() + (p.OwnerClientId == NetworkManager.ServerClientId ? "  ·  хозяин" : "") + (p.IsOwner ? "  ·  вы" : ""), text);
                    GUI.color = p.Ready.Value ? accent : Color.white;
                    GUI.Label(new Rect(945, y, 190, 30), p.Ready.Value ? "●  Готов" : "○  Выбирает", text);
                    GUI.color = Color.white;
                }
                else GUI.Label(new Rect(406, y, 690, 30), "—  Ждём друга", small);
            }
            var local = session.LocalPlayer;
            // A disabled GUI.Button returns false, so local is only used on the next line when it
            // is not null.
            GUI.enabled = local != null;
            if (Action(new Rect(406, 616, 220, 50), local != null && local.Ready.Value ? "Отменить готовность" : "Я готов", true)) { notice = null; local.SetReadyServerRpc(!local.Ready.Value); }
            // session.CanStart alone decides whether the start button works, and a client sees the
            // "host starts" label.
            GUI.enabled = session.CanStart;
            if (Action(new Rect(648, 616, 256, 50), session.IsHost ? "Выйти во двор →" : "Запускает хозяин", true)) session.StartMatch();
            GUI.enabled = true;
            if (Action(new Rect(926, 616, 202, 50), "Покинуть")) session.Leave();
        }

        /// <summary>
        /// Primary buttons take the accent tint, and the previous background colour is put back
        /// after drawing.
        /// </summary>
        bool Action(Rect rect, string label, bool primary = false)
        {
            var previous = GUI.backgroundColor; GUI.backgroundColor = primary ? accent : new Color(.30f,.36f,.39f);
            bool pressed = GUI.Button(rect, label, button); GUI.backgroundColor = previous; return pressed;
        }

        static void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
        /// <summary>
        /// Destroying previewRoot also removes the copy, the camera and the light parented under
        /// it, and the texture is released before it is destroyed.
        /// </summary>
        void OnDestroy() { if (previewRoot != null) Destroy(previewRoot); if (portrait != null) { portrait.Release(); Destroy(portrait); } }
    }
}
