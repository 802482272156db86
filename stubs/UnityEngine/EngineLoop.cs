// Stand-in for Unity's player loop (UnityEngine): the host's frame driver, lifecycle messages, coroutines, Time, Application.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, Count }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal bool m_done;
        internal object m_wait;
        internal int m_frame;
        internal float m_until;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Here this clock only advances by the dt passed to Frame, not by wall time as in Unity,
        /// so WaitForSecondsRealtime follows the host's frame steps too.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string in this stub; Unity reports the version of the engine actually running.
        /// </summary>
        public static string unityVersion => "2022.3.62f1";
        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and nothing stops: this stub only sets QuitRequested and raises
        /// Quitting for the host, where Unity closes the player.
        /// </summary>
        public static void Quit(int exitCode) { EngineLoop.RequestQuit(); }
    }

    // Driver for the host (not a Unity API): runs frames and owns the live object lists.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new();
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Coroutine> s_coroutines = new();
        internal static readonly List<(Object obj, float at)> s_destroy = new();
        private static readonly Dictionary<Type, MethodInfo[]> s_messages = new();
        private static readonly Dictionary<Type, int> s_order = new();
        private static float s_fixedAccumulator;
        private static long s_seq;
        private static readonly Dictionary<Behaviour, long> s_created = new();

        public static bool QuitRequested { get; set; }
        public static event Action Quitting;
        internal static void RequestQuit() { QuitRequested = true; Quitting?.Invoke(); }
        public static Action<Exception> LogException = Debug.LogException;

        // Marks a GameObject (and its hierarchy) as an asset such as a prefab: never found, never updated, no lifecycle.
        public static void MakeAsset(GameObject go) { go.m_asset = true; }

        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt;
            // deltaTime is not clamped here; Unity caps it at Time.maximumDeltaTime, so one long
            // host step gives a long frame.
            Time.deltaTime = dt * Time.timeScale; Time.time += Time.deltaTime;
            Input.NextFrame();
            MonoBehaviour[] all = s_behaviours.ToArray();
            // Ties within one execution order run in creation order, which Unity does not promise.
            Array.Sort(all, (a, b) => { int c = Order(a.GetType()).CompareTo(Order(b.GetType())); return c != 0 ? c : s_created[a].CompareTo(s_created[b]); });
            foreach (MonoBehaviour b in all)
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; if (Call(b, Msg.Start) is IEnumerator e && b.m_go.activeInHierarchy) Start(b, e); }
            s_fixedAccumulator += Time.deltaTime;
            int steps = 0;
            // Catch-up stops after five fixed steps and the rest of the backlog is dropped,
            // whereas Unity bounds catch-up through maximumDeltaTime.
            while (s_fixedAccumulator >= Time.fixedDeltaTime && steps++ < 5)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime; Time.fixedTime += Time.fixedDeltaTime;
                foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Call(b, Msg.FixedUpdate);
            }
            if (steps >= 5) s_fixedAccumulator = 0;
            foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Call(b, Msg.Update);
            StepCoroutines();
            foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Call(b, Msg.LateUpdate);
            FlushDestroy();
        }

        // Destroys every object and restarts the game clock (a fresh game in the same process); the unscaled
        // clock runs on for the process, as the plugins' static timers expect.
        public static void Reset()
        {
            foreach (GameObject g in s_objects.ToArray()) if (!g.m_dead && g.m_transform.m_parent is null) DestroyNow(g);
            s_objects.Clear(); s_behaviours.Clear(); s_created.Clear(); s_coroutines.Clear(); s_destroy.Clear(); Physics.s_colliders.Clear();
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = Time.fixedTime = 0f; Time.frameCount = 0; Time.timeScale = 1f;
            s_fixedAccumulator = 0f; QuitRequested = false; Random.Reseed();
        }

        public static void FlushDestroy()
        {
            var due = s_destroy.Where(d => d.at <= Time.time).ToList();
            s_destroy.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) if (!d.obj.m_dead) DestroyNow(d.obj);
        }

        private static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o)) s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        private static MethodInfo[] Messages(Type type)
        {
            if (s_messages.TryGetValue(type, out MethodInfo[] m)) return m;
            m = new MethodInfo[(int)Msg.Count];
            for (int i = 0; i < m.Length; i++)
                for (Type t = type; t is not null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    MethodInfo mi = t.GetMethod(((Msg)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi is not null) { m[i] = mi; break; }
                }
            return s_messages[type] = m;
        }

        internal static object Call(Object o, Msg msg)
        {
            MethodInfo mi = Messages(o.GetType())[(int)msg];
            if (mi is null) return null;
            try { return mi.Invoke(o, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); return null; }
        }

        internal static void Send(Behaviour b, Msg msg)
        {
            if (b is MonoBehaviour mb && msg == Msg.OnDisable && !b.m_go.activeInHierarchy) mb.StopAllCoroutines();
            if (b is MonoBehaviour) Call(b, msg);
        }

        internal static void Added(Component c)
        {
            if (c is Collider col) Physics.s_colliders.Add(col);
            if (c is not Behaviour b) return;
            if (c is MonoBehaviour mb) Register(mb);
            if (c.m_go.activeInHierarchy && !c.m_go.IsAsset) Wake(b);
        }

        internal static void Register(MonoBehaviour mb) { s_behaviours.Add(mb); s_created[mb] = ++s_seq; }

        private static void Wake(Behaviour b)
        {
            if (b.m_awake || b.m_dead) return;
            b.m_awake = true;
            if (b is MonoBehaviour) Call(b, Msg.Awake);
            if (b.m_enabled && !b.m_dead && b.m_go.activeInHierarchy) Send(b, Msg.OnEnable);
        }

        internal static void ActiveChanged(GameObject root, bool active)
        {
            if (root.IsAsset) return;
            foreach (GameObject g in Subtree(root).ToList())
            {
                if (g.activeInHierarchy != active) continue;
                foreach (Behaviour b in g.m_components.OfType<Behaviour>().ToArray())
                {
                    if (b.m_dead) continue;
                    if (active) { if (!b.m_awake) Wake(b); else if (b.m_enabled) Send(b, Msg.OnEnable); }
                    else if (b.m_awake && b.m_enabled) Send(b, Msg.OnDisable);
                    if (!active && b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        internal static IEnumerable<GameObject> Subtree(GameObject g)
        {
            yield return g;
            foreach (Transform c in g.m_transform.m_children.ToArray()) foreach (GameObject d in Subtree(c.m_go)) yield return d;
        }

        internal static void Awaken(GameObject root)
        {
            foreach (GameObject g in Subtree(root).ToList())
                if (g.activeInHierarchy) foreach (Behaviour b in g.m_components.OfType<Behaviour>().ToArray()) Wake(b);
        }

        internal static void MarkDestroy(Object o, float t) => s_destroy.Add((o, Time.time + t));

        internal static void DestroyNow(Object o)
        {
            if (o.m_dead) return;
            if (o is GameObject go)
            {
                List<GameObject> all = Subtree(go).ToList();
                bool asset = go.IsAsset;
                foreach (GameObject g in all)
                    foreach (Component c in g.m_components.ToArray()) if (!asset) Finish(c, g.activeInHierarchy);
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_transform.m_parent = null;
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_components) Kill(c);
                    g.m_dead = true; s_objects.Remove(g);
                }
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                if (c.m_go is not null && !c.m_go.IsAsset) Finish(c, c.m_go.activeInHierarchy);
                Kill(c); c.m_go?.m_components.Remove(c);
            }
            else { o.m_dead = true; if (o is ScriptableObject) Call(o, Msg.OnDestroy); }
        }

        private static void Finish(Component c, bool active)
        {
            if (c.m_dead || c is not Behaviour b || !b.m_awake) return;
            if (active && b.m_enabled) Send(b, Msg.OnDisable);
            if (b is MonoBehaviour mb) { mb.StopAllCoroutines(); Call(b, Msg.OnDestroy); }
        }

        private static void Kill(Component c)
        {
            c.m_dead = true;
            if (c is MonoBehaviour mb) { s_behaviours.Remove(mb); s_created.Remove(mb); }
            if (c is Collider col) Physics.s_colliders.Remove(col);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_root = routine };
            c.m_stack.Push(routine); s_coroutines.Add(c);
            Advance(c);
            return c;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done || c.m_owner.m_dead || !c.m_owner.m_go.activeInHierarchy) { c.m_done = true; continue; }
                if (Ready(c)) Advance(c);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        private static bool Ready(Coroutine c) => c.m_wait switch
        {
            WaitForSeconds => Time.time >= c.m_until,
            Coroutine other => other.m_done,
            _ => Time.frameCount > c.m_frame,
        };

        private static void Advance(Coroutine c)
        {
            c.m_wait = null;
            while (!c.m_done)
            {
                if (c.m_owner.m_dead) { c.m_done = true; return; }
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogException(e); c.m_done = true; return; }
                if (!more) { c.m_stack.Pop(); if (c.m_stack.Count == 0) c.m_done = true; continue; }
                object y = top.Current;
                switch (y)
                {
                    case IEnumerator nested: c.m_stack.Push(nested); continue;
                    case Coroutine other: if (other.m_done) continue; c.m_wait = other; return;
                    case WaitForSeconds w: c.m_wait = w; c.m_until = Time.time + w.m_Seconds; return;
                    // Any other yielded value, null included, resumes after the next frame's
                    // Update; this stub has no end-of-frame or fixed-step wait as Unity does.
                    default: c.m_wait = y; c.m_frame = Time.frameCount; return;
                }
            }
        }
    }

    // Instantiate: built-in state is copied whole; scripts' fields follow Unity's serialization rules
    // (public or [SerializeField] fields of serializable types are copied, [Serializable] classes deep),
    // other fields keep their constructor values. References into the cloned hierarchy are remapped.
    internal static class Clone
    {
        private static readonly Assembly s_engine = typeof(Object).Assembly;

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_dead) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Mesh mesh) return mesh.Copy();
            if (original is Material mat) return new Material(mat) { name = mat.name + "(Clone)" };
            GameObject srcRoot = original is GameObject g ? g : original is Component comp ? comp.m_go : null;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (srcRoot is null)
            {
                var so = (Object)Activator.CreateInstance(original.GetType(), true); map[original] = so;
                CopyFields(original, so, map); so.m_name = original.m_name + "(Clone)";
                return so;
            }
            List<GameObject> sources = EngineLoop.Subtree(srcRoot).ToList();
            var pairs = new List<(Component src, Component dst)>();
            foreach (GameObject s in sources)
            {
                var d = new GameObject(s.m_name, false) { layer = s.layer, tag = s.tag, m_activeSelf = s.m_activeSelf };
                map[s] = d;
                foreach (Component c in s.m_components)
                {
                    if (c.m_dead) continue;
                    var k = (Component)Activator.CreateInstance(c.GetType(), true);
                    k.m_go = d; d.m_components.Add(k); map[c] = k; pairs.Add((c, k));
                    if (k is Transform t) d.m_transform = t;
                }
            }
            foreach (var (src, dst) in pairs)
            {
                CopyFields(src, dst, map);
                if (dst is Behaviour b) { b.m_awake = false; b.m_started = false; }
            }
            var root = (GameObject)map[srcRoot];
            root.m_name = srcRoot.m_name + "(Clone)";
            root.m_transform.m_parent = null;
            if (parent is not null && !parent.m_dead)
            {
                root.m_transform.m_parent = parent; parent.m_children.Add(root.m_transform);
                if (worldStays) root.m_transform.SetPositionAndRotation(position ?? srcRoot.m_transform.position, rotation ?? srcRoot.m_transform.rotation);
            }
            else if (position.HasValue) { root.m_transform.m_localPosition = position.Value; root.m_transform.m_localRotation = rotation.Value; }
            foreach (var (_, dst) in pairs)
            {
                if (dst is Collider col) Physics.s_colliders.Add(col);
                if (dst is MonoBehaviour mb) EngineLoop.Register(mb);
            }
            if (!root.IsAsset) EngineLoop.Awaken(root);
            return map[original];
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] f)) return f;
            var l = new List<FieldInfo>();
            for (Type t = type; t is not null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo x in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (x.DeclaringType == typeof(Object) && x.Name != nameof(Object.m_name)) continue;
                    if (x.DeclaringType.Assembly == s_engine ? !typeof(Delegate).IsAssignableFrom(x.FieldType) && !typeof(Events.UnityEventBase).IsAssignableFrom(x.FieldType) : Serialized(x)) l.Add(x);
                }
            return s_fields[type] = l.ToArray();
        }

        private static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsLiteral && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType);
        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || (t.IsValueType && t.Assembly == s_engine)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Element(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Element(t.GetGenericArguments()[0]);
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }
        private static bool Element(Type e) => !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && Serializable(e);

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                bool engine = f.DeclaringType.Assembly == s_engine;
                f.SetValue(dst, engine ? CopyBuiltin(f.GetValue(src), map) : CopyValue(f.GetValue(src), map, depth));
            }
        }

        private static object CopyBuiltin(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object n) ? n : o;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object ne)) na.SetValue(ne, i);
                    return na;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out Object ne2) ? ne2 : e);
                    return nl;
                case IDictionary dict when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    var nd = (IDictionary)Activator.CreateInstance(v.GetType());
                    foreach (DictionaryEntry e in dict) nd[e.Key is Object ko && map.TryGetValue(ko, out Object nk) ? nk : e.Key] = e.Value is Object vo && map.TryGetValue(vo, out Object nv) ? nv : e.Value;
                    return nd;
                case ICollection when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>):
                    return Activator.CreateInstance(v.GetType(), v);
                default: return v;
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object n) ? n : o;
                case string: return v;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return na;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) nl.Add(CopyValue(e, map, depth));
                    return nl;
            }
            Type t = v.GetType();
            if (t.IsValueType || depth >= 10) return v;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is not null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
