// Stand-in for the Unity Input System's actions and PlayerInput (Starter Assets actions: Move = WASD, Look = mouse delta, Jump = Space, Sprint = Left Shift), sending OnMove/OnLook/OnJump/OnSprint as "Send Messages" does.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    /// <summary>An action read from the stand-in devices; PlayerInput's frame update tracks its changes.</summary>
    public sealed partial class InputAction
    {
        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        /// <summary>"&lt;Keyboard&gt;/wasd" (2D vector, normalized), "&lt;Mouse&gt;/delta", "&lt;Mouse&gt;/scroll", "&lt;Mouse&gt;/leftButton" …, or "&lt;Keyboard&gt;/KEY" (a Keyboard property name without "Key").</summary>
        public string binding { get; }
        internal object previous, now;
        internal int updatedFrame = -1;

        public InputAction(string name, InputActionType type, string binding) { this.name = name; this.type = type; this.binding = binding; now = previous = Zero; }

        object Zero => type == InputActionType.Button ? (object)0f : Vector2.zero;
        object Raw => enabled ? Read() : Zero;

        object Read()
        {
            var k = Keyboard.current; var m = Mouse.current;
            // Only these cases and "<Keyboard>/" plus a key name are understood, and any other
            // binding reads as zero. Unity resolves control paths and composites instead.
            // "<Keyboard>/wasd" is a fixed 2D composite: holding W and D gives (1,1), normalized
            // to about (0.707, 0.707).
            switch (binding)
            {
                case "<Keyboard>/wasd":
                    var v = new Vector2((k.dKey.isPressed ? 1f : 0f) - (k.aKey.isPressed ? 1f : 0f), (k.wKey.isPressed ? 1f : 0f) - (k.sKey.isPressed ? 1f : 0f));
                    return v == Vector2.zero ? v : v.normalized;
                case "<Mouse>/delta": return m.delta.ReadValue();
                case "<Mouse>/scroll": return m.scroll.ReadValue();
                case "<Mouse>/leftButton": return m.leftButton.ReadValue();
                case "<Mouse>/rightButton": return m.rightButton.ReadValue();
                case "<Mouse>/middleButton": return m.middleButton.ReadValue();
            }
            if (binding != null && binding.StartsWith("<Keyboard>/") && InputHost.TryKey(binding.Substring(11), out var key)) return k[key].ReadValue();
            return Zero;
        }
        static bool Actuated(object v) => v is Vector2 p ? p != Vector2.zero : v is float f && f >= 0.5f;

        public void Enable() { if (!enabled) { enabled = true; previous = now = Zero; } }
        public void Disable() { enabled = false; previous = now = Zero; }

        /// <summary>Called once a frame (by PlayerInput) after the devices update.</summary>
        internal void Tick() { previous = now; now = Raw; updatedFrame = InputHost.Frames; }
        void Sync() { if (updatedFrame != InputHost.Frames) Tick(); }

        public TValue ReadValue<TValue>() where TValue : struct => InputValue.Convert<TValue>(Raw);
        public bool WasPressedThisFrame() { Sync(); return Actuated(now) && !Actuated(previous); }
        public bool WasReleasedThisFrame() { Sync(); return !Actuated(now) && Actuated(previous); }
        public override string ToString() => (actionMap != null ? actionMap.name + "/" : "") + name;
    }

    public sealed partial class InputActionMap
    {
        public string name { get; }
        readonly List<InputAction> list = new List<InputAction>();
        public IReadOnlyList<InputAction> actions => list;
        public bool enabled { get; private set; }
        public InputActionMap(string name) { this.name = name; }
        /// <summary>
        /// Adding an action to an enabled map enables the new action here, whereas Unity throws an
        /// InvalidOperationException.
        /// </summary>
        public InputAction AddAction(InputAction action) { action.actionMap = this; list.Add(action); if (enabled) action.Enable(); return action; }
        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            foreach (var a in list) if (string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("Cannot find action '" + actionName + "' in map '" + name + "'");
            return null;
        }
        public void Enable() { enabled = true; foreach (var a in list) a.Enable(); }
        public void Disable() { enabled = false; foreach (var a in list) a.Disable(); }
        public override string ToString() => name;
    }

    public sealed partial class InputActionAsset
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();
        internal PlayerInput owner;
        public IReadOnlyList<InputActionMap> actionMaps => maps;

        public void AddActionMap(InputActionMap map) { maps.Add(map); }
        public InputActionMap FindActionMap(string mapName, bool throwIfNotFound = false)
        {
            foreach (var m in maps) if (string.Equals(m.name, mapName, StringComparison.OrdinalIgnoreCase)) return m;
            if (throwIfNotFound) throw new ArgumentException("Cannot find action map '" + mapName + "'");
            return null;
        }
        /// <summary>"Move" or "Player/Move".</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else if (actionNameOrId != null) foreach (var m in maps) if ((found = m.FindAction(actionNameOrId)) != null) break;
            if (found == null && throwIfNotFound) throw new ArgumentException("Cannot find action '" + actionNameOrId + "'");
            return found;
        }

        /// <summary>The Starter Assets actions: map "Player" with Move (WASD, 2D vector, normalized), Look (mouse delta), Jump (Space), Sprint (Left Shift).</summary>
        public static InputActionAsset StarterAssets()
        {
            var asset = new InputActionAsset();
            var map = new InputActionMap("Player");
            map.AddAction(new InputAction("Move", InputActionType.Value, "<Keyboard>/wasd"));
            map.AddAction(new InputAction("Look", InputActionType.Value, "<Mouse>/delta"));
            map.AddAction(new InputAction("Jump", InputActionType.Button, "<Keyboard>/space"));
            map.AddAction(new InputAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift"));
            asset.AddActionMap(map);
            return asset;
        }
    }

    /// <summary>The value passed with an On{Action} message.</summary>
    public partial class InputValue
    {
        readonly object value;
        public InputValue(object value) { this.value = value; }
        public TValue Get<TValue>() where TValue : struct => Convert<TValue>(value);
        public bool isPressed => Get<float>() >= 0.5f;

        /// <summary>
        /// Mismatched types are converted, not rejected. A Vector2 read as float gives its length,
        /// a float read as bool is true from 0.5 up, a float read as Vector2 becomes (f, 0), and
        /// any other pair gives default. Unity throws on a type mismatch.
        /// </summary>
        internal static TValue Convert<TValue>(object v) where TValue : struct
        {
            if (v is TValue t) return t;
            object r = null;
            if (typeof(TValue) == typeof(float)) r = v is Vector2 p ? p.magnitude : v is bool b ? (b ? 1f : 0f) : 0f;
            else if (typeof(TValue) == typeof(bool)) r = v is Vector2 p ? p != Vector2.zero : v is float f && f >= 0.5f;
            else if (typeof(TValue) == typeof(Vector2)) r = v is float f ? new Vector2(f, 0f) : Vector2.zero;
            return r is TValue c ? c : default;
        }
    }

    /// <summary>Carries the Starter Assets actions; each frame, while active and enabled and notificationBehavior is SendMessages,
    /// it sends OnMove/OnLook (when the value changes; Look also every frame it is non-zero) and OnJump/OnSprint (on press and on release)
    /// to its GameObject.</summary>
    public partial class PlayerInput : MonoBehaviour
    {
        static readonly List<PlayerInput> live = new List<PlayerInput>();

        InputActionAsset asset;
        InputActionMap map;
        readonly Dictionary<InputAction, object> sent = new Dictionary<InputAction, object>();
        public PlayerNotifications notificationBehavior = PlayerNotifications.SendMessages;
        public string defaultActionMap = "Player";

        /// <summary>This component's own copy of the Starter Assets actions (created on first use).</summary>
        public InputActionAsset actions
        {
            get
            {
                // This getter never returns null: it builds fresh Starter Assets actions when
                // there is none or the asset now belongs to another PlayerInput. Unity's
                // PlayerInput.actions stays null until one is assigned.
                if (asset == null || asset.owner != this) { asset = InputActionAsset.StarterAssets(); asset.owner = this; map = null; }
                return asset;
            }
            set { asset = value; if (asset != null) asset.owner = this; map = null; }
        }

        public InputActionMap currentActionMap
        {
            get => map ??= actions.FindActionMap(defaultActionMap) ?? (actions.actionMaps.Count > 0 ? actions.actionMaps[0] : null);
            set { if (map != null && map != value && inputIsActive) map.Disable(); map = value; if (map != null && inputIsActive) map.Enable(); sent.Clear(); }
        }

        public bool inputIsActive => currentActionMap != null && currentActionMap.enabled;

        public void ActivateInput() { currentActionMap?.Enable(); sent.Clear(); }
        public void DeactivateInput() { currentActionMap?.Disable(); }

        void OnEnable()
        {
            if (!live.Contains(this)) live.Add(this);
            ActivateInput();
        }

        void OnDisable()
        {
            live.Remove(this);
            DeactivateInput();
        }

        internal static void ClearAll() => live.Clear();

        internal static void UpdateAll()
        {
            foreach (var p in live.ToArray())
            {
                if (p == null) { live.Remove(p); continue; }
                p.Tick();
            }
        }

        void Tick()
        {
            var m = currentActionMap;
            if (m == null) return;
            foreach (var a in m.actions) a.Tick();
            if (!isActiveAndEnabled || !m.enabled || notificationBehavior != PlayerNotifications.SendMessages) return;
            foreach (var a in m.actions)
            {
                if (!a.enabled) continue;
                object value = a.now;
                bool send;
                if (a.type == InputActionType.Button) send = a.WasPressedThisFrame() || a.WasReleasedThisFrame();
                else
                {
                    send = !sent.TryGetValue(a, out var last) ? !Equals(value, Vector2.zero) : !Equals(last, value);
                    if (a.name == "Look" && !Equals(value, Vector2.zero)) send = true;
                }
                if (!send) continue;
                sent[a] = value;
                try { gameObject.SendMessage("On" + a.name, new InputValue(value), SendMessageOptions.DontRequireReceiver); }
                catch (Exception e) { Debug.LogException(e); }
                if (this == null || !isActiveAndEnabled) return;
            }
        }
    }
}
