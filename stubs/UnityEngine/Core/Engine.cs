// Stand-in for Unity's engine: the part of the player that runs frames, sends messages, clones and destroys.
// Not a Unity type: the stand-in player and the tests drive the game through it. Written from the game's calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<Component> s_Components = new List<Component>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_Doomed = new List<(Object, float)>();
        static readonly List<Component> s_Pending = new List<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static int s_DeferDepth;
        static float s_FixedAccumulator;

        /// <summary>Subsystems (input, physics, audio) join the frame through these from their static constructors.</summary>
        internal static event Action OnFrameStart;
        internal static event Action<float> OnPhysicsStep;
        internal static event Action<float> OnFrameEnd;
        internal static event Action OnReset;

        /// <summary>While set, new game objects are assets (prefabs): in no scene, sent no message.</summary>
        public static bool AssetScope { get; private set; }
        /// <summary>The IMGUI labels drawn by the last frame's OnGUI.</summary>
        public static readonly List<string> GuiLabels = new List<string>();
        /// <summary>Errors the game's code threw, as Unity's console would show them.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool QuitRequested { get; internal set; }
        public static bool BatchMode { get; set; }

        // ---------------------------------------------------------------- objects
        internal static void Register(GameObject go) => s_Objects.Add(go);
        internal static void Unregister(GameObject go) => s_Objects.Remove(go);
        internal static IEnumerable<GameObject> LiveObjects() => s_Objects.Where(g => !g.m_Destroyed && !g.m_IsAsset).ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in LiveObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type == typeof(GameObject)) { yield return go; continue; }
                foreach (var c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>Builds a prefab: what <paramref name="build"/> makes is an asset that only Instantiate brings to life.</summary>
        public static GameObject CreatePrefab(Func<GameObject> build)
        {
            bool was = AssetScope;
            AssetScope = true;
            try { return build(); }
            finally { AssetScope = was; }
        }

        /// <summary>Holds Awake and OnEnable of what is made inside until the outermost scope ends, as a loading scene does.</summary>
        public static void Deferred(Action build)
        {
            s_DeferDepth++;
            try { build(); }
            finally { if (--s_DeferDepth == 0) FlushPending(); }
        }

        static void FlushPending()
        {
            var list = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var c in list)
                if (!c.m_Destroyed && !c.gameObject.m_IsAsset) Refresh(c);
        }

        internal static void ComponentAdded(Component c)
        {
            s_Components.Add(c);
            if (c.gameObject.m_IsAsset) return;
            if (s_DeferDepth > 0) { s_Pending.Add(c); return; }
            Refresh(c);
        }

        static void Refresh(Component c)
        {
            if (c.m_Destroyed || c.gameObject.m_IsAsset || s_Pending.Contains(c)) return;
            bool should = c.gameObject.activeInHierarchy && c.IsEnabledSelf;
            if (should && !c.m_OnEnableCalled)
            {
                if (!c.m_Awoken) { c.m_Awoken = true; Send(c, "Awake"); if (c.m_Destroyed || !c.gameObject.activeInHierarchy || !c.IsEnabledSelf) return; }
                c.m_OnEnableCalled = true;
                Send(c, "OnEnable");
            }
            else if (!should && c.m_OnEnableCalled)
            {
                c.m_OnEnableCalled = false;
                Send(c, "OnDisable");
            }
            else if (!c.m_Awoken && c.gameObject.activeInHierarchy)
            {
                c.m_Awoken = true;
                Send(c, "Awake");
            }
        }

        /// <summary>After a game object's own or inherited active state may have changed.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go.m_IsAsset) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.m_Components.ToArray()) Refresh(c);
            if (!active)
                foreach (var co in s_Coroutines.Where(k => k.m_Owner.gameObject == go).ToArray()) co.m_Done = true;
            foreach (var child in go.transform.m_Children.ToArray()) Refresh(child.gameObject);
        }

        internal static void EnabledChanged(Behaviour b, bool wasActiveAndEnabled) => Refresh(b);

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (s_Doomed.Any(d => ReferenceEquals(d.obj, obj))) return;
            s_Doomed.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_Children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.m_Components.ToArray().Reverse()) DestroyComponent(c);
                go.transform.parent?.m_Children.Remove(go.transform);
                go.OnDestroyed();
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.m_Components.Remove(c);
            }
            else obj.OnDestroyed();
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_OnEnableCalled) { c.m_OnEnableCalled = false; Send(c, "OnDisable"); }
            if (c.m_Awoken) Send(c, "OnDestroy");
            foreach (var co in s_Coroutines.Where(k => k.m_Owner == c)) co.m_Done = true;
            c.OnDestroyed();
            s_Components.Remove(c);
        }

        // ---------------------------------------------------------------- messages
        static MethodInfo Find(Type type, string message)
        {
            if (s_Methods.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == message && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
            return s_Methods[(type, message)] = m;
        }

        internal static bool Has(object target, string message) => Find(target.GetType(), message) != null;

        /// <summary>Calls a message by name, as Unity does (private too, base classes too); what it throws is logged.</summary>
        public static object Send(object target, string message, object arg = null)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return null;
            try
            {
                var result = m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
                // On a MonoBehaviour, any message whose result is an IEnumerator starts a
                // coroutine, Update and FixedUpdate included. Unity runs only certain messages,
                // such as Start, as coroutines.
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
                return result;
            }
            catch (TargetInvocationException e) { Report(e.InnerException); }
            catch (ArgumentException e) { Report(e); }
            return null;
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }

        static IEnumerable<Component> Running() => s_Components.Where(c => !c.m_Destroyed && c.m_OnEnableCalled && !c.gameObject.m_IsAsset).ToArray();

        static void Broadcast(string message)
        {
            foreach (var c in Running())
                if (!c.m_Destroyed && c.m_OnEnableCalled && c is Behaviour) Send(c, message);
        }

        // ---------------------------------------------------------------- coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) { if (co != null) co.m_Done = true; }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_Coroutines.Where(k => k.m_Owner == owner && k.m_Root == routine)) co.m_Done = true;
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_Coroutines.Where(k => k.m_Owner == owner)) co.m_Done = true;
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); co.m_Done = true; return; }
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.m_Done = true;
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                co.m_Wait = cur;
                co.m_Frame = Time.frameCount;
                if (cur is WaitForSeconds w) co.m_WaitUntil = Time.time + w.m_Seconds;
                else if (cur is WaitForSecondsRealtime r) co.m_WaitUntil = Time.unscaledTime + r.m_Seconds;
                return;
            }
        }

        static void ResumeCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy) { co.m_Done = true; continue; }
                if (ready(co)) Advance(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static bool ReadyAfterUpdate(Coroutine co)
        {
            switch (co.m_Wait)
            {
                case WaitForEndOfFrame _: case WaitForFixedUpdate _: return false;
                case WaitForSeconds _: return Time.time >= co.m_WaitUntil;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= co.m_WaitUntil;
                case Coroutine other: return other.m_Done;
                case AsyncOperation op: return op.isDone;
                default: return co.m_Frame < Time.frameCount;
            }
        }

        // ---------------------------------------------------------------- the frame
        /// <summary>Runs one frame of <paramref name="dt"/> seconds of real time.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.BeginFrame(dt);
            SceneManager.ProcessLoads();
            OnFrameStart?.Invoke();
            RunStarts();
            if (Time.timeScale > 0f)
            {
                s_FixedAccumulator += Time.deltaTime;
                float step = Time.fixedDeltaTime;
                while (s_FixedAccumulator >= step - 1e-6f)
                {
                    s_FixedAccumulator -= step;
                    Time.inFixedTimeStep = true;
                    Time.fixedTime += step;
                    Broadcast("FixedUpdate");
                    OnPhysicsStep?.Invoke(step);
                    Time.inFixedTimeStep = false;
                    ResumeCoroutines(co => co.m_Wait is WaitForFixedUpdate);
                }
            }
            RunStarts();
            Broadcast("Update");
            ResumeCoroutines(ReadyAfterUpdate);
            Broadcast("LateUpdate");
            GuiLabels.Clear();
            // OnGUI is sent once per frame, with GuiLabels cleared just before. Unity usually
            // calls it several times per frame, once for each GUI event such as layout, repaint
            // and input.
            Broadcast("OnGUI");
            OnFrameEnd?.Invoke(dt);
            ResumeCoroutines(co => co.m_Wait is WaitForEndOfFrame);
            // Destroyed objects are removed only here, after OnGUI and after WaitForEndOfFrame
            // coroutines resume. Unity removes them after the current Update loop and before
            // rendering, so an end-of-frame coroutine here still finds an object that Unity would
            // already have destroyed.
            foreach (var d in s_Doomed.ToArray())
                if (Time.time >= d.at || d.at <= 0f)
                {
                    s_Doomed.Remove(d);
                    if (!d.obj.m_Destroyed) DestroyNow(d.obj);
                }
        }

        /// <summary>Runs frames of 1/60 s until <paramref name="seconds"/> of real time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f));
            for (int i = 0; i < frames && !QuitRequested; i++) Frame();
        }

        static void RunStarts()
        {
            foreach (var c in Running())
                if (!c.m_Started && c is MonoBehaviour && !c.m_Destroyed && c.m_OnEnableCalled)
                {
                    c.m_Started = true;
                    Send(c, "Start");
                }
        }

        // ---------------------------------------------------------------- boot and reset
        /// <summary>Starts the game as the player does: the RuntimeInitializeOnLoadMethod methods in Unity's order around the first scene.</summary>
        public static void Boot(string firstScene, params Assembly[] game)
        {
            var methods = game.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            void Call(RuntimeInitializeLoadType when)
            {
                foreach (var (m, a) in methods)
                    if (a.loadType == when)
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Report(e.InnerException); }
            }
            Call(RuntimeInitializeLoadType.SubsystemRegistration);
            Call(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Call(RuntimeInitializeLoadType.BeforeSplashScreen);
            Call(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadNow(firstScene);
            Call(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Destroys every object and puts time, scenes and devices back as at start (for tests).</summary>
        public static void Reset()
        {
            foreach (var go in s_Objects.ToArray())
                if (go.transform.parent == null && !go.m_Destroyed) DestroyNow(go);
            s_Objects.Clear();
            s_Components.Clear();
            s_Coroutines.Clear();
            s_Doomed.Clear();
            s_Pending.Clear();
            s_DeferDepth = 0;
            s_FixedAccumulator = 0f;
            GuiLabels.Clear();
            Errors.Clear();
            QuitRequested = false;
            Time.Reset();
            SceneManager.Reset();
            PlayerPrefs.Reload();
            OnReset?.Invoke();
        }

        // ---------------------------------------------------------------- Instantiate
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = null;
            Deferred(() =>
            {
                root = CloneHierarchy(srcGo, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, pair.Value, map);
                    else if (pair.Key is RectTransform srt) CopyFields(srt, pair.Value, map);
                root.name = srcGo.name + "(Clone)";
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
                if (position.HasValue) root.transform.position = position.Value;
                if (rotation.HasValue) root.transform.rotation = rotation.Value;
            });
            return (Object)map[original];
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            bool was = AssetScope;
            AssetScope = false;
            var go = new GameObject(src.name);
            AssetScope = was;
            go.tag = src.tag;
            go.layer = src.layer;
            go.isStatic = src.isStatic;
            go.SetActiveSilently(src.activeSelf);
            map[src] = go;
            var st = src.transform;
            if (st is RectTransform) go.AddComponent<RectTransform>();
            var t = go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[st] = t;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go;
                if (c is Behaviour b) ((Behaviour)nc).SetEnabledSilently(b.enabled);
                go.m_Components.Add(nc);
                map[c] = nc;
                ComponentAdded(nc);
            }
            foreach (var child in st.m_Children)
            {
                var nchild = CloneHierarchy(child.gameObject, map);
                nchild.transform.SetParent(t, false);
            }
            return go;
        }

        static readonly Assembly s_Engine = typeof(Engine).Assembly;

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static bool Serialized(FieldInfo f)
        {
            if (f.IsLiteral || f.IsNotSerialized) return false;
            if (f.DeclaringType.Assembly == s_Engine) return true;
            if (f.IsInitOnly) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            var ft = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(ft) || ft.IsInterface || ft == typeof(object)) return false;
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() != typeof(List<>)) return false;
            return true;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string _: return v;
                case Array a:
                {
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                    return na;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) nl.Add(CopyValue(e, map));
                    return nl;
                }
            }
            var type = v.GetType();
            if (type.IsValueType || (type.Attributes & TypeAttributes.Serializable) == 0 || typeof(Delegate).IsAssignableFrom(type)) return v;
            var n = Activator.CreateInstance(type, true);
            CopyFields(v, n, map);
            return n;
        }
    }
}
