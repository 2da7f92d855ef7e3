// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject): a live registry driven by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        internal int instanceId;
        internal bool destroyed, dying;
        internal string objectName = "";

        public Object() { instanceId = EngineLoop.NextInstanceId(); }

        /// <summary>
        /// Here the name of a destroyed object can still be read and set. Unity throws
        /// MissingReferenceException for that.
        /// </summary>
        public string name
        {
            get => this is Component c && c.go != null ? c.go.objectName : objectName;
            set { if (this is Component c && c.go != null) c.go.objectName = value ?? ""; else objectName = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = (object)x == null, yn = (object)y == null;
            if (xn && yn) return true;
            if (yn) return !Alive(x);
            if (xn) return !Alive(y);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => Alive(o);

        // ---- destroy ----
        /// <summary>Destroys at the end of the current frame (or after t seconds of game time).</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) EngineLoop.QueueDestroy(obj, t); }

        // ---- instantiate ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, false, true, position, rotation);
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        // ---- find ----
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { foreach (Object o in EngineLoop.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) return (T)o; return null; }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in EngineLoop.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return list.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeSelfValue = true;
        internal int sceneHandle;
        readonly Transform transformValue;
        string tagValue = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            objectName = name ?? "";
            sceneHandle = EngineLoop.ActiveSceneHandle;
            EngineLoop.RegisterObject(this);
            transformValue = (Transform)EngineLoop.NewComponent(this, typeof(Transform));
            transformValue.rootOrder = EngineLoop.NextRootOrder();
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here. Unity logs an error when asked for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, and null or empty becomes "Untagged".
        /// Unity throws for a tag that is not defined in the tag manager, and CompareTag logs an
        /// error for one.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => tagValue == tag;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy
        {
            get { for (Transform t = transformValue; t != null; t = t.parentT) if (!t.go.activeSelfValue || t.go.destroyed) return false; return true; }
        }
        public SceneManagement.Scene scene => new SceneManagement.Scene(transformValue.root.go.sceneHandle);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            activeSelfValue = value;
            EngineLoop.RefreshTree(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) return null;
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
            { Debug.LogError("AddComponent: cannot add " + componentType + " to " + name); return null; }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            { Debug.LogWarning("The component " + componentType.Name + " can't be added to " + name + " because it already has one"); return null; }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && req != typeof(Transform) && GetComponent(req) == null) AddComponent(req);
            Component c = EngineLoop.NewComponent(this, componentType);
            EngineLoop.Refresh(c);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in comps) if (c is T t) results.Add(t); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (T t in EachInChildren<T>(transformValue, includeInactive)) return t; return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => new List<T>(EachInChildren<T>(transformValue, includeInactive)).ToArray();

        public T GetComponentInParent<T>(bool includeInactive) { foreach (T t in EachInParent<T>(includeInactive)) return t; return default; }

        static IEnumerable<T> EachInChildren<T>(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.go.activeInHierarchy) yield break;
            foreach (Component c in t.go.comps.ToArray()) if (c is T x && !c.destroyed) yield return x;
            foreach (Transform ch in t.children.ToArray()) foreach (T x in EachInChildren<T>(ch, includeInactive)) yield return x;
        }
        IEnumerable<T> EachInParent<T>(bool includeInactive)
        {
            for (Transform t = transformValue; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (Component c in t.go.comps.ToArray()) if (c is T x && !c.destroyed) yield return x;
            }
        }

        // ---- messages ----
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!EngineLoop.SendMessageTo(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- static finds ----
        /// <summary>An active object by name, or by path "a/b/c" ("/a/b" anchors at a root).</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] parts = name.TrimStart('/').Split('/');
            bool anchored = name.StartsWith("/");
            foreach (GameObject go in EngineLoop.LiveObjects())
            {
                if (go.objectName != parts[parts.Length - 1] || !go.activeInHierarchy) continue;
                Transform t = go.transformValue; bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--) { t = t.parentT; ok = t != null && t.go.objectName == parts[i]; }
                if (ok && (!anchored || t.parentT == null)) return go;
            }
            return null;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal long seq;
        internal int order;
        internal bool awoken, enabledState, started, startQueued;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; if (go != null && !destroyed) EngineLoop.Refresh(this); }
        }
        public bool isActiveAndEnabled => enabledValue && !destroyed && go != null && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine, null);
        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // Here an abstract type or a type that is not a ScriptableObject throws from
            // Activator.CreateInstance or the cast. Unity instead logs and returns null.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.CallMessage(so, "Awake");
            EngineLoop.CallMessage(so, "OnEnable");
            return so;
        }
    }
}
