// Stand-in for Unity's player loop (no public Unity counterpart): object registry, message dispatch by reflection, coroutines, simulated time, destroys and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        // ================= registry =================
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> comps = new List<Component>();      // creation order
        static readonly List<Component> ordered = new List<Component>();    // by (execution order, creation)
        static readonly Dictionary<Type, (int version, object list)> allCache = new Dictionary<Type, (int, object)>();
        static int version, idCounter, deferDepth;
        static long seqCounter, rootCounter, fixedSteps;
        static bool dirty, booted;

        internal static int NextInstanceId() => ++idCounter;
        internal static long NextRootOrder() => ++rootCounter;
        internal static void RegisterObject(GameObject go) { objects.Add(go); version++; }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            foreach (GameObject go in objects.ToArray()) if (!go.destroyed) yield return go;
        }

        /// <summary>Every live component of type T (inactive ones too, destroyed ones not), in creation order. The list is a snapshot: do not modify it.</summary>
        public static IReadOnlyList<T> All<T>() where T : class
        {
            if (allCache.TryGetValue(typeof(T), out var e) && e.version == version) return (IReadOnlyList<T>)e.list;
            var l = new List<T>();
            foreach (Component c in comps) if (!c.destroyed && c is T t) l.Add(t);
            allCache[typeof(T)] = (version, l);
            return l;
        }


        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (GameObject go in objects.ToArray()) if (!go.destroyed && (includeInactive || go.activeInHierarchy)) yield return go;
                yield break;
            }
            if (!typeof(Component).IsAssignableFrom(type) && !type.IsInterface && type != typeof(Object)) yield break;
            foreach (Component c in comps.ToArray())
                if (!c.destroyed && type.IsInstanceOfType(c) && (includeInactive || c.go.activeInHierarchy)) yield return c;
        }

        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        static int OrderOf(Type t)
        {
            if (!orderCache.TryGetValue(t, out int o))
                orderCache[t] = o = (t.GetCustomAttribute<DefaultExecutionOrder>(true))?.order ?? 0;
            return o;
        }

        internal static Component NewComponent(GameObject go, Type type)
        {
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
            c.go = go; c.seq = ++seqCounter; c.order = OrderOf(type);
            go.comps.Add(c);
            comps.Add(c);
            int lo = 0, hi = ordered.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (ordered[mid].order <= c.order) lo = mid + 1; else hi = mid; }
            ordered.Insert(lo, c);
            version++;
            return c;
        }

        static int Compare(Component a, Component b) => a.order != b.order ? a.order.CompareTo(b.order) : a.seq.CompareTo(b.seq);

        // ================= messages =================
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>The most derived instance method of that name and parameter count, any access level.</summary>
        public static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            lock (methodCache)
            {
                if (methodCache.TryGetValue(key, out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(object) && m == null; t = t.BaseType)
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == parameterCount) { m = mi; break; }
                methodCache[key] = m;
                return m;
            }
        }

        static object Invoke(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            catch (Exception e) { Report(e); }
            return null;
        }

        /// <summary>Calls a parameterless message (Awake, OnEnable …) on any object if it declares it; exceptions are reported.</summary>
        public static object CallMessage(object target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message, 0);
            return m == null ? null : Invoke(target, m, null);
        }

        /// <summary>Sends a message with an argument (e.g. OnCollisionEnter(Collision)) to one component; true if it has the method.</summary>
        public static bool CallMessage(object target, string message, object argument)
        {
            Type type = target.GetType();
            MethodInfo m = FindMethod(type, message, 1);
            if (m != null && (argument == null ? m.GetParameters()[0].ParameterType.IsValueType : !m.GetParameters()[0].ParameterType.IsInstanceOfType(argument))) m = null;
            if (m != null) { Invoke(target, m, new[] { argument }); return true; }
            m = FindMethod(type, message, 0);
            if (m != null) { Invoke(target, m, null); return true; }
            return false;
        }

        internal static bool SendMessageTo(GameObject go, string name, object value)
        {
            if (go.destroyed || !go.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in go.comps.ToArray()) if (!c.destroyed) any |= CallMessage(c, name, value);
            return any;
        }

        /// <summary>Exceptions thrown by script callbacks (each also logged with Debug.LogException).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>Reports a script exception: logs it and adds it to Exceptions.</summary>
        public static void Report(Exception e)
        {
            lock (Exceptions) Exceptions.Add(e);
            Debug.LogException(e);
        }

        // ================= lifecycle =================
        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its object and enabled flag.</summary>
        internal static void Refresh(Component c)
        {
            if (deferDepth > 0 || c.destroyed || c.dying || c.go == null) return;
            bool active = c.go.activeInHierarchy;
            if (active && !c.awoken)
            {
                c.awoken = true;
                CallMessage(c, "Awake");
                if (c.destroyed || c.dying) return;
                active = c.go.activeInHierarchy;
            }
            bool should = active && (!(c is Behaviour b) || b.enabledValue);
            if (should && !c.enabledState)
            {
                c.enabledState = true;
                if (!c.started && !c.startQueued) { c.startQueued = true; startQueue.Add(c); }
                CallMessage(c, "OnEnable");
            }
            else if (!should && c.enabledState)
            {
                c.enabledState = false;
                CallMessage(c, "OnDisable");
            }
            if (!active && c is MonoBehaviour mb) StopAllCoroutines(mb);
        }

        static void CollectTree(Transform t, List<GameObject> into)
        {
            into.Add(t.go);
            foreach (Transform ch in t.children.ToArray()) CollectTree(ch, into);
        }

        internal static void RefreshTree(GameObject root)
        {
            if (deferDepth > 0) return;
            var gos = new List<GameObject>(); CollectTree(root.transform, gos);
            var list = new List<Component>();
            foreach (GameObject g in gos) list.AddRange(g.comps);
            StableSort(list);
            foreach (Component c in list) Refresh(c);
        }

        static void StableSort(List<Component> list) => list.Sort(Compare); // (order, seq) is a total order

        static readonly List<Component> startQueue = new List<Component>();
        static void StartPass()
        {
            while (startQueue.Count > 0)
            {
                var batch = startQueue.ToArray(); startQueue.Clear();
                Array.Sort(batch, Compare);
                foreach (Component c in batch)
                {
                    c.startQueued = false;
                    if (c.destroyed || c.started || !c.enabledState) continue;
                    c.started = true;
                    object r = CallMessage(c, "Start");
                    if (r is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
                }
            }
        }

        static void Pass(string message)
        {
            foreach (Component c in ordered.ToArray())
            {
                if (c.destroyed || !c.enabledState || !c.started) continue;
                MethodInfo m = FindMethod(c.GetType(), message, 0);
                if (m != null) Invoke(c, m, null);
            }
        }

        internal static void SendQuitMessages()
        {
            foreach (Component c in ordered.ToArray()) if (!c.destroyed && c.awoken) CallMessage(c, "OnApplicationQuit");
        }

        // ================= coroutines =================
        static readonly List<Coroutine> routines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || owner.go == null || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            routines.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                bool more;
                try { more = co.routine.MoveNext(); }
                catch (Exception e) { Report(e); Finish(co); return; }
                if (co.done) return;
                if (!more) { Finish(co); return; }
                object y = co.routine.Current;
                co.waitingOn = y; co.yieldFrame = Time.frameCount; co.yieldFixed = fixedSteps;
                if (y is WaitForSeconds w) { co.resumeAt = Time.timeAsDouble + w.seconds; return; }
                if (y is IEnumerator inner && !(y is CustomYieldInstruction))
                {
                    Coroutine child = StartCoroutine(co.owner, inner);
                    if (child == null || child.done) continue;
                    child.waiter = co; co.waitingOn = child; return;
                }
                if (y is Coroutine c)
                {
                    if (c.done) continue;
                    if (c.waiter == null) c.waiter = co;
                    return;
                }
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            if (co.done) return;
            co.done = true;
            Coroutine w = co.waiter; co.waiter = null;
            if (w != null && !w.done && ReferenceEquals(w.waitingOn, co)) { w.waitingOn = null; Advance(w); }
        }

        static bool OwnerAlive(Coroutine co) => !co.owner.destroyed && co.owner.go != null && co.owner.go.activeInHierarchy;

        static bool Ready(Coroutine co)
        {
            if (co.yieldFrame >= Time.frameCount) return false;
            switch (co.waitingOn)
            {
                case null: return true;
                case WaitForSeconds _: return Time.timeAsDouble >= co.resumeAt - 1e-9;
                case WaitForEndOfFrame _: return false;
                case WaitForFixedUpdate _: return false;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Coroutine child: return child.done;
                default: return true;
            }
        }

        static void ResumeWhere(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine co in routines.ToArray())
            {
                if (co.done) continue;
                if (!OwnerAlive(co)) { co.done = true; continue; }
                bool ok;
                try { ok = ready(co); } catch (Exception e) { Report(e); Finish(co); continue; }
                if (ok) Advance(co);
            }
            routines.RemoveAll(c => c.done);
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine, IEnumerator enumerator)
        {
            foreach (Coroutine co in routines)
                if (!co.done && co.owner == owner && (routine != null ? ReferenceEquals(co, routine) : ReferenceEquals(co.routine, enumerator)))
                { co.done = true; co.waiter = null; }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in routines) if (ReferenceEquals(co.owner, owner)) { co.done = true; co.waiter = null; }
        }

        // ================= destroy =================
        static readonly List<(Object obj, double at)> pendingDestroys = new List<(Object, double)>();

        internal static void QueueDestroy(Object obj, float delay) => pendingDestroys.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 64 && pendingDestroys.Count > 0; guard++)
            {
                double now = Time.timeAsDouble + 1e-9;
                var due = new List<Object>();
                pendingDestroys.RemoveAll(p => { if (p.at <= now) { due.Add(p.obj); return true; } return false; });
                if (due.Count == 0) break;
                foreach (Object o in due) DestroyNow(o);
            }
        }

        /// <summary>Destroys at once: OnDisable, OnDestroy, then the object reads as null.</summary>
        internal static void DestroyNow(Object o)
        {
            if ((object)o == null || o.destroyed || o.dying) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); break;
                case Component c:
                    c.dying = true;
                    if (c.enabledState) { c.enabledState = false; CallMessage(c, "OnDisable"); }
                    if (c.awoken) CallMessage(c, "OnDestroy");
                    MarkDestroyed(c);
                    c.go.comps.Remove(c);
                    break;
                case ScriptableObject so:
                    so.dying = true;
                    CallMessage(so, "OnDisable"); CallMessage(so, "OnDestroy");
                    so.destroyed = true;
                    break;
                default: o.destroyed = true; break;
            }
        }

        static void MarkDestroyed(Component c)
        {
            c.destroyed = true; c.enabledState = false;
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            dirty = true; version++;
        }

        static void DestroyGameObject(GameObject root)
        {
            var gos = new List<GameObject>(); CollectTree(root.transform, gos);
            var list = new List<Component>();
            foreach (GameObject g in gos) { g.dying = true; list.AddRange(g.comps); }
            foreach (Component c in list) c.dying = true;
            foreach (Component c in list) if (c.enabledState && !c.destroyed) { c.enabledState = false; CallMessage(c, "OnDisable"); }
            foreach (Component c in list) if (c.awoken && !c.destroyed) CallMessage(c, "OnDestroy");
            foreach (Component c in list) MarkDestroyed(c);
            foreach (GameObject g in gos) g.destroyed = true;
            Transform rt = root.transform;
            if (rt.parentT != null) { rt.parentT.children.Remove(rt); }
            dirty = true; version++;
        }

        static void Compact()
        {
            if (!dirty) return;
            dirty = false;
            objects.RemoveAll(g => g.destroyed);
            comps.RemoveAll(c => c.destroyed);
            ordered.RemoveAll(c => c.destroyed);
            startQueue.RemoveAll(c => c.destroyed);
        }

        // ================= scenes =================
        public sealed class SceneInfo { public int handle, buildIndex; public string path; }
        const int DontDestroyHandle = 1, EmptySceneHandle = 2;
        static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        static readonly Dictionary<int, (string name, Action build)> builders = new Dictionary<int, (string, Action)>();
        static int sceneCounter = EmptySceneHandle;
        internal static int ActiveSceneHandle { get; private set; } = EmptySceneHandle;
        static (int index, AsyncOperation op)? pendingLoad;

        static EngineLoop() { InitScenes(); }
        static void InitScenes()
        {
            scenes.Clear();
            scenes[DontDestroyHandle] = new SceneInfo { handle = DontDestroyHandle, buildIndex = -1, path = "" };
            scenes[EmptySceneHandle] = new SceneInfo { handle = EmptySceneHandle, buildIndex = -1, path = "" };
            sceneCounter = EmptySceneHandle;
            ActiveSceneHandle = EmptySceneHandle;
        }
        internal static SceneInfo GetSceneInfo(int handle) => scenes.TryGetValue(handle, out var s) ? s : null;

        /// <summary>Root transforms of a scene, in hierarchy order (a fresh list).</summary>
        internal static List<Transform> SceneRoots(int handle)
        {
            var l = new List<Transform>();
            foreach (GameObject g in objects) if (!g.destroyed && g.transform.parentT == null && g.sceneHandle == handle) l.Add(g.transform);
            l.Sort((a, b) => a.rootOrder.CompareTo(b.rootOrder));
            return l;
        }

        /// <summary>Registers the code that builds scene buildIndex (name defaults to "Scene" + index). Builders survive Reset.</summary>
        public static void RegisterScene(int buildIndex, Action build) => RegisterScene(buildIndex, "Scene" + buildIndex, build);
        public static void RegisterScene(int buildIndex, string name, Action build) => builders[buildIndex] = (name, build);

        internal static void RequestLoad(int index, AsyncOperation op)
        {
            if (!builders.ContainsKey(index))
            {
                Debug.LogError("Scene with build index " + index + " couldn't be loaded because it has not been added to the build settings");
                op?.Complete();
                return;
            }
            pendingLoad = (index, op);
        }

        static void LoadSceneNow(int index)
        {
            var (name, build) = builders[index];
            var old = new Scene(ActiveSceneHandle);
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (GameObject g in objects.ToArray())
                    if (!g.destroyed && !g.dying && g.transform.parentT == null && g.sceneHandle != DontDestroyHandle) { DestroyGameObject(g); any = true; }
                if (!any) break;
            }
            Compact();
            if (scenes.TryGetValue(old.handle, out var oldInfo) && old.handle != DontDestroyHandle) scenes.Remove(old.handle);
            SceneManager.RaiseUnloaded(old);
            // The path is made up from the registered name, because scenes here are built by code
            // rather than loaded from a scene asset, so it does not point to any real file.
            var info = new SceneInfo { handle = ++sceneCounter, buildIndex = index, path = "Assets/Scenes/" + name + ".unity" };
            scenes[info.handle] = info;
            ActiveSceneHandle = info.handle;
            deferDepth++;
            // The scene is built by calling the registered builder code, not by loading serialized
            // objects as Unity does. Awake and OnEnable are held back until the builder returns,
            // and then every component is refreshed in execution order.
            try { build?.Invoke(); }
            catch (Exception e) { Report(e); }
            finally { deferDepth--; }
            foreach (Component c in ordered.ToArray()) Refresh(c);
            var scene = new Scene(info.handle);
            SceneManager.RaiseActiveChanged(old, scene);
            SceneManager.RaiseLoaded(scene, LoadSceneMode.Single);
        }

        // ================= boot, frames, reset =================
        /// <summary>Set by Application.Quit (after OnApplicationQuit ran). Run stops when set.</summary>
        public static bool QuitRequested { get; internal set; }

        static void RunInitializers(RuntimeInitializeLoadType kind, List<MethodInfo> all)
        {
            foreach (MethodInfo m in all)
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == kind) Invoke(null, m, null);
        }

        static List<MethodInfo> FindInitializers()
        {
            var seen = new Dictionary<string, Assembly>();
            var todo = new Stack<Assembly>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) todo.Push(a);
            foreach (var b in builders.Values) if (b.build != null) todo.Push(b.build.Method.DeclaringType?.Assembly ?? typeof(EngineLoop).Assembly);
            while (todo.Count > 0)
            {
                Assembly a = todo.Pop();
                string n = a.GetName().Name;
                if (seen.ContainsKey(n) || a.IsDynamic || Skip(n)) continue;
                seen[n] = a;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    if (seen.ContainsKey(r.Name) || Skip(r.Name)) continue;
                    try { todo.Push(Assembly.Load(r)); } catch { }
                }
            }
            var names = new List<string>(seen.Keys); names.Sort(StringComparer.Ordinal);
            var result = new List<MethodInfo>();
            string stubs = typeof(EngineLoop).Assembly.GetName().Name;
            foreach (string n in names)
            {
                Assembly a = seen[n];
                bool refs = n == stubs;
                foreach (AssemblyName r in a.GetReferencedAssemblies()) if (r.Name == stubs) refs = true;
                if (!refs) continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                Array.Sort(types, (x, y) => string.CompareOrdinal(x.FullName, y.FullName));
                foreach (Type t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetParameters().Length == 0 && m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) result.Add(m);
                }
            }
            return result;
        }
        static bool Skip(string n) => n.StartsWith("System") || n.StartsWith("Microsoft") || n == "netstandard" || n == "mscorlib" || n.StartsWith("xunit") || n.StartsWith("testhost") || n == "Concentus";

        /// <summary>Runs [RuntimeInitializeOnLoadMethod]s (SubsystemRegistration … BeforeSceneLoad), builds scene 0 if registered, then the AfterSceneLoad ones.</summary>
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            var inits = FindInitializers();
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, inits);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded, inits);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen, inits);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad, inits);
            if (builders.ContainsKey(0)) LoadSceneNow(0);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, inits);
        }

        static double gameTime, unscaledTime, fixedTime, fixedAccum;

        static void Raise(Action a) { if (a == null) return; foreach (Action d in a.GetInvocationList()) { try { d(); } catch (Exception e) { Report(e); } } }
        static void Raise(Action<float> a, float v) { if (a == null) return; foreach (Action<float> d in a.GetInvocationList()) { try { d(v); } catch (Exception e) { Report(e); } } }

        /// <summary>One frame of 1/60 s (boots first if needed).</summary>
        public static void Step()
        {
            if (!booted) Boot();
            // Every frame advances exactly 1/60 s of simulated time, whatever real time has
            // passed, unlike Unity, where deltaTime follows the measured frame time.
            const double dt = 1.0 / 60.0;
            Time.frameCount++;
            unscaledTime += dt;
            Time.unscaledDeltaTime = (float)dt; Time.unscaledTime = (float)unscaledTime; Time.unscaledTimeAsDouble = unscaledTime;
            // In this stub, realtimeSinceStartup is the simulated unscaled clock, so it advances
            // only when Step runs. Unity's value follows wall-clock time.
            Time.realtimeSinceStartupAsDouble = unscaledTime;
            double sdt = Math.Min(dt, Time.maximumDeltaTime) * Math.Max(0f, Time.timeScale);
            gameTime += sdt;
            SetFrameTime(sdt);

            Raise(FrameStart);
            StartPass();
            double fdt = Time.fixedDeltaTime;
            fixedAccum += sdt;
            while (fdt > 0 && fixedAccum + 1e-9 >= fdt)
            {
                fixedAccum -= fdt; fixedTime += fdt; fixedSteps++;
                Time.deltaTime = (float)fdt; Time.time = (float)fixedTime; Time.timeAsDouble = fixedTime;
                Pass("FixedUpdate");
                Raise(PhysicsStep, (float)fdt);
                ResumeWhere(co => co.waitingOn is WaitForFixedUpdate && co.yieldFixed < fixedSteps);
            }
            SetFrameTime(sdt);
            StartPass();
            Pass("Update");
            Raise(AfterUpdate, Time.deltaTime);
            ResumeWhere(Ready);
            Pass("LateUpdate");
            Raise(Render);
            Raise(GuiBegin);
            // In this stub, OnGUI runs once per frame. Unity calls it several times per frame,
            // once for each GUI event such as layout, repaint and input.
            Pass("OnGUI");
            Raise(GuiEnd);
            ResumeWhere(co => co.waitingOn is WaitForEndOfFrame);
            // Queued destroys are carried out here at the end of the frame, after LateUpdate,
            // rendering, OnGUI and end-of-frame coroutines. Unity carries out destruction after
            // the Update loop but before rendering.
            ProcessDestroys();
            if (pendingLoad.HasValue) { var (index, op) = pendingLoad.Value; pendingLoad = null; LoadSceneNow(index); op?.Complete(); }
            Compact();
            Raise(FrameEnd);
        }

        static void SetFrameTime(double sdt)
        {
            Time.deltaTime = (float)sdt; Time.time = (float)gameTime; Time.timeAsDouble = gameTime;
        }

        /// <summary>Destroys every object (DontDestroyOnLoad ones too, with OnDisable/OnDestroy), clears queues and coroutines,
        /// sets time back to 0, raises Resetting and clears Exceptions. Scene builders stay registered.</summary>
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray()) if (!g.destroyed && !g.dying && g.transform.parentT == null) DestroyGameObject(g);
            foreach (GameObject g in objects.ToArray()) if (!g.destroyed && !g.dying) DestroyGameObject(g);
            objects.Clear(); comps.Clear(); ordered.Clear(); startQueue.Clear(); routines.Clear(); pendingDestroys.Clear(); allCache.Clear();
            pendingLoad = null; dirty = false; version++; deferDepth = 0;
            idCounter = 0; seqCounter = 0; rootCounter = 0; fixedSteps = 0;
            InitScenes();
            gameTime = unscaledTime = fixedTime = fixedAccum = 0;
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = Time.unscaledTime = 0f;
            Time.timeAsDouble = Time.unscaledTimeAsDouble = Time.realtimeSinceStartupAsDouble = 0;
            Time.frameCount = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f; Time.maximumDeltaTime = 0.3333333f;
            QuitRequested = false; booted = false;
            Application.ResetStatics(); SceneManager.ClearEvents();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // The screen size is reset to a fixed 1920 by 1080, unlike Unity, where Screen reports
            // the real window or display size.
            Screen.width = 1920; Screen.height = 1080;
            Raise(Resetting);
            lock (Exceptions) Exceptions.Clear();
        }
    }
}
