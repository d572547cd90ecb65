// Stand-in for the Unity engine's player loop: component lifecycle (Awake, OnEnable, Start, Update,
// LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy), coroutines, Instantiate as a deep clone,
// Destroy at frame end, and a scene-loading mode in which Awake waits until the scene code has set the
// references between components (as a scene file would hold them). Not Unity; only what the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> toDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static List<Component> loading;
        static DateTime lastFrame;
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static bool QuitRequested;
        public static event Action<GameObject, bool> ActiveChanged;
        public static event Action FrameEnded;


        /// <summary>Empties the scene and every engine-wide state (a new play session).</summary>
        public static void Reset()
        {
            foreach (var g in roots.ToList()) DestroyNow(g);
            roots.Clear(); behaviours.Clear(); containers.Clear(); filled.Clear(); toDestroy.Clear(); Exceptions.Clear();
            loading = null; QuitRequested = false;
            TextScreen.Reset(); Time.Reset(); Input.Reset(); Resources.Reset(); PlayerPrefs.Reset(); Application.Reset();
            lastFrame = DateTime.UtcNow;
        }

        /// <summary>Scene loading: components added until EndLoad get their Awake/OnEnable only then.</summary>
        public static void BeginLoad() => loading = new List<Component>();
        public static void EndLoad()
        {
            var list = loading; loading = null;
            foreach (var c in list) FillSerializedFields(c);
            foreach (var c in list.OfType<MonoBehaviour>()) if (c.go.activeInHierarchy) Awaken(c);
            lastFrame = DateTime.UtcNow;
        }
        public static bool Loading => loading != null;

        /// <summary>A prefab: an asset outside the scene, built by the scene code, that Instantiate copies.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build)
        {
            var wasLoading = loading; loading = null;
            var g = new GameObject(name);
            g.activeSelfValue = false;
            build(g);
            roots.Remove(g);
            foreach (var b in g.GetComponentsInChildren<MonoBehaviour>(true)) behaviours.Remove(b);
            g.activeSelfValue = true;
            loading = wasLoading;
            return g;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
            if (type == typeof(Transform) || type == typeof(RectTransform)) return go.transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = go;
            go.components.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (loading != null) { loading.Add(c); return c; }
            FillSerializedFields(c);
            if (c is MonoBehaviour b && go.activeInHierarchy) Awaken(b);
            return c;
        }

        static void Awaken(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabled && !b.enabledCalled && b.go.activeInHierarchy && !b.destroyed) { b.enabledCalled = true; Call(b, "OnEnable"); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is MonoBehaviour mb && mb.go.activeInHierarchy && loading == null)
            {
                if (b.enabled) Awaken(mb);
                else if (mb.enabledCalled) { mb.enabledCalled = false; Call(mb, "OnDisable"); }
            }
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.activeSelfValue == value) return;
            var was = go.activeInHierarchy;
            go.activeSelfValue = value;
            if (loading == null) ActiveChanged?.Invoke(go, value);
            HierarchyActiveChanged(go, was);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool was)
        {
            if (loading != null || go.destroyed) return;
            var now = go.activeInHierarchy;
            if (was == now) return;
            var all = go.GetComponentsInChildren<MonoBehaviour>(true);
            if (now) { foreach (var b in all) if (b.go.activeInHierarchy) Awaken(b); }
            else foreach (var b in all)
                {
                    foreach (var c in b.coroutines) c.done = true;
                    if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                }
        }

        // ---------- serialized fields: what a scene file would hold ----------
        static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static readonly Assembly engineAssembly = typeof(Object).Assembly;

        static int fillDepth;
        internal static readonly HashSet<GameObject> containers = new HashSet<GameObject>();
        static readonly HashSet<Component> filled = new HashSet<Component>();

        /// <summary>Gives each still-empty serialized field of the component its placeholder now (as the scene file holds them).</summary>
        public static void FillSerializedFields(Component c)
        {
            if (!(c is MonoBehaviour) || c.GetType().Assembly == engineAssembly || fillDepth > 2 || !filled.Add(c)) return;
            fillDepth++;
            try { FillFields(c); } finally { fillDepth--; }
        }

        static void FillFields(Component c)
        {
            foreach (var f in Fields(c.GetType()).Where(IsSerialized))
            {
                if (f.GetValue(c) != null) continue;
                var t = f.FieldType;
                object v = null;
                if (t == typeof(string)) v = "";
                else if (t == typeof(GameObject)) v = Placeholder(c, f.Name);
                else if (typeof(Component).IsAssignableFrom(t))
                {
                    if (t.IsAbstract) continue;
                    // Unity leaves an unassigned GameObject or component reference null, but here
                    // each such empty field gets a new placeholder object of its own.
                    var g = Placeholder(c, f.Name);
                    v = t == typeof(Transform) || t == typeof(RectTransform) ? g.transform : g.AddComponent(t);
                    if (v is UnityEngine.UI.Button || v is UnityEngine.UI.Toggle) Caption(g);
                }
                else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                else if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(t) && !t.IsAbstract) v = Activator.CreateInstance(t);
                else if (t.IsClass && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) &&
                         t.IsDefined(typeof(SerializableAttribute)) && t.GetConstructor(Type.EmptyTypes) != null &&
                         t.Assembly != typeof(object).Assembly) v = Activator.CreateInstance(t);
                if (v != null) f.SetValue(c, v);
            }
        }

        // each placeholder stands in a panel of its own, as a widget in a scene stands in its panel
        static GameObject Placeholder(Component owner, string name)
        {
            var wasLoading = loading; loading = null;
            var panel = new GameObject(name + " panel");
            containers.Add(panel);
            panel.transform.SetParent(owner.transform, false);
            var g = new GameObject(name);
            g.transform.SetParent(panel.transform, false);
            loading = wasLoading;
            return g;
        }

        // a button's or a toggle's caption, as the scene's widgets hold one
        static void Caption(GameObject widget)
        {
            var wasLoading = loading; loading = null;
            var label = new GameObject("label");
            label.transform.SetParent(widget.transform, false);
            label.AddComponent<UnityEngine.UI.Text>();
            label.AddComponent<TMPro.TMP_Text>();
            loading = wasLoading;
        }

        /// <summary>The object's path without the placeholders' panels.</summary>
        public static string ShownPath(GameObject g)
        {
            var p = g.transform.parent;
            var path = g.name;
            for (; p != null; p = p.parent) if (!containers.Contains(p.gameObject)) path = p.name + "/" + path;
            return path;
        }

        /// <summary>The name shown for an object: its nearest named ancestor (not a placeholder's panel) and its own name.</summary>
        public static string Label(GameObject g)
        {
            var p = g.transform.parent;
            while (p != null && containers.Contains(p.gameObject)) p = p.parent;
            return p == null ? g.name : p.name + "/" + g.name;
        }

        // ---------- messages ----------
        internal static MethodInfo FindMethod(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && m == null && b != typeof(MonoBehaviour); b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(t, name)] = m;
        }

        static void Call(MonoBehaviour b, string message)
        {
            var m = FindMethod(b.GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                if (r is IEnumerator e) StartCoroutine(b, e);
            }
            catch (TargetInvocationException ex) { LogException(ex.InnerException); }
        }

        internal static void LogException(Exception ex)
        {
            Exceptions.Add(ex);
            Console.WriteLine($"Exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }

        // ---------- coroutines and Invoke ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            owner.coroutines.Add(c);
            Step(c);
            return c;
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitFor)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= c.resumeAt;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                // Any other yielded value lets the coroutine resume at the next frame's coroutine
                // pass, whereas Unity honours WaitUntil, WaitWhile, WaitForEndOfFrame and custom
                // yield instructions by their own conditions.
                default: return true;
            }
        }

        static void Step(Coroutine c)
        {
            while (!c.done && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { LogException(ex); c.done = true; break; }
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitFor = y;
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
            c.done = true;
            c.owner.coroutines.Remove(c);
        }

        // ---------- the frame ----------
        /// <summary>One frame; deltaTime is the real time since the last frame.</summary>
        public static void Frame()
        {
            var now = DateTime.UtcNow;
            var dt = (float)(now - lastFrame).TotalSeconds;
            lastFrame = now;
            // The step is kept between 0.0001 s and 0.1 s. That cap is lower than Unity's default
            // Time.maximumDeltaTime of a third of a second.
            Frame(Math.Min(Math.Max(dt, 0.0001f), 0.1f));
        }

        public static void Frame(float dt)
        {
            Time.Advance(dt);
            var list = behaviours.ToArray();
            foreach (var b in list) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
            // FixedUpdate runs exactly once per frame, using the frame's variable step. Unity
            // instead runs it zero or more times per frame on a fixed timestep.
            foreach (var b in list) if (Live(b) && b.started) Call(b, "FixedUpdate");
            foreach (var b in list) if (Live(b) && b.started) Call(b, "Update");
            foreach (var c in list.SelectMany(b => b.coroutines.ToArray()).ToArray()) if (!c.done && Ready(c)) Step(c);
            foreach (var b in list) if (Live(b) && b.started) Call(b, "LateUpdate");
            // OnGUI runs once per frame here. Unity calls it once per GUI event, at least for
            // layout and again for repaint, so several times each frame.
            foreach (var b in list) if (Live(b) && b.started) Call(b, "OnGUI");
            Input.EndFrame();
            foreach (var d in toDestroy.Where(d => Time.time >= d.at).ToArray()) { toDestroy.Remove(d); DestroyNow(d.obj); }
            FrameEnded?.Invoke();
        }

        /// <summary>Whether a live behaviour draws an immediate-mode GUI (OnGUI).</summary>
        public static bool DrawsGui => behaviours.Any(b => Live(b) && FindMethod(b.GetType(), "OnGUI") != null);

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.go != null && b.go.activeInHierarchy;

        /// <summary>Runs frames at Application.targetFrameRate (60 when unset) for the given real seconds.</summary>
        public static void RunFor(float seconds, Func<bool> until = null)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && !QuitRequested)
            {
                var start = DateTime.UtcNow;
                Frame();
                if (until != null && until()) return;
                var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                var left = 1.0 / fps - (DateTime.UtcNow - start).TotalSeconds;
                if (left > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.awoken) Call(b, "OnApplicationQuit");
            PlayerPrefs.Save();
            QuitRequested = true;
        }

        // ---------- destroy ----------
        internal static void Destroy(Object o, float t) { if (o != null) toDestroy.Add((o, Time.time + t)); }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToList()) DestroyComponent(c);
                g.destroyed = true;
                if (g.transform.parentValue != null) g.transform.parentValue.children.Remove(g.transform);
                roots.Remove(g);
            }
            else if (o is Transform tr) DestroyNow(tr.gameObject);
            else if (o is Component c) { DestroyComponent(c); c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                foreach (var co in b.coroutines) co.done = true;
                if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                if (b.awoken) Call(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        // ---------- instantiate: deep clone whose inner references point into the clone ----------
        internal static Object Instantiate(Object original, Transform parent)
        {
            if (original is ScriptableObject so) return so.ShallowClone();
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return original.ShallowClone();
            var map = new Dictionary<Object, Object>();
            var wasLoading = loading; loading = null;
            var copy = CloneTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            foreach (var pair in map.ToList()) if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            loading = wasLoading;
            var all = copy.GetComponentsInChildren<MonoBehaviour>(true);
            if (loading != null) loading.AddRange(all);
            else foreach (var b in all) if (b.go.activeInHierarchy) Awaken(b);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            if (containers.Contains(src)) containers.Add(g);
            g.activeSelfValue = src.activeSelfValue;
            map[src] = g; map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                // ShallowClone copies every field, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields and leaves the others as a
                // newly created component would have them.
                var k = (Component)c.ShallowClone();
                k.gameObject = g;
                if (k is MonoBehaviour mb)
                {
                    mb.awoken = mb.started = mb.enabledCalled = false;
                    mb.coroutines = new List<Coroutine>();
                    behaviours.Add(mb);
                }
                g.components.Add(k);
                map[c] = k;
            }
            foreach (var child in src.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        /// <summary>
        /// Only direct Object references, arrays, List&lt;&gt; fields and UnityEvents are rebuilt
        /// here. An instance of a nested serializable class stays shared by the original and the
        /// clone, whereas Unity's Instantiate gives the clone its own copy.
        /// </summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == nameof(Component.go) || f.IsInitOnly) continue;
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array a && !f.FieldType.GetElementType().IsValueType)
                    {
                        var n = (Array)a.Clone();
                        for (var i = 0; i < n.Length; i++) if (n.GetValue(i) is Object e && map.TryGetValue(e, out var m)) n.SetValue(m, i);
                        f.SetValue(c, n);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) n.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        f.SetValue(c, n);
                    }
                    else if (v is UnityEngine.Events.UnityEventBase ev) f.SetValue(c, ev.CloneForInstantiate());
                }
        }

        // ---------- queries ----------
        public static IEnumerable<GameObject> AllGameObjects(bool includeInactive)
        {
            IEnumerable<GameObject> Walk(GameObject g)
            {
                if (g.destroyed || (!includeInactive && !g.activeSelfValue)) yield break;
                yield return g;
                foreach (var c in g.transform.children.ToArray()) foreach (var x in Walk(c.gameObject)) yield return x;
            }
            return roots.ToArray().SelectMany(Walk);
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T))) return AllGameObjects(includeInactive).OfType<T>();
            return AllGameObjects(includeInactive).SelectMany(g => g.components.OfType<T>())
                .Where(c => includeInactive || !(c is Behaviour b) || b.enabled);
        }

        /// <summary>GameObject.Find: a name, or a path of names separated by '/'.</summary>
        public static GameObject FindGameObject(string name, bool includeInactive)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var all = AllGameObjects(includeInactive).ToList();
            return all.FirstOrDefault(g => g.transform.Path == name.TrimStart('/'))
                ?? all.FirstOrDefault(g => g.name == name)
                ?? all.FirstOrDefault(g => g.transform.Path.EndsWith("/" + name));
        }

        /// <summary>"A/B/name": an object called name under ancestors called B and, above it, A.</summary>
        public static bool Matches(GameObject g, string path)
        {
            var parts = path.Trim('/').Split('/');
            if (g.name != parts[parts.Length - 1]) return false;
            var t = g.transform.parent;
            for (var i = parts.Length - 2; i >= 0; i--)
            {
                while (t != null && t.name != parts[i]) t = t.parent;
                if (t == null) return false;
                t = t.parent;
            }
            return true;
        }
    }
}
