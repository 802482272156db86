// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }

    public class Object
    {
        private static int s_nextId;
        internal int m_id = NextId();
        internal static int NextId() => ++s_nextId;
        internal bool m_dead;
        internal string m_name = "";

        public string name
        {
            get => this is Component c && c.m_go is not null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go is not null) c.m_go.m_name = value; else m_name = value; }
        }
        public int GetInstanceID() => m_id;
        public override string ToString() => m_dead ? "null" : $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_dead;
        public static implicit operator bool(Object o) => o is not null && !o.m_dead;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.m_dead;
            if (an) return b.m_dead;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is not null && !obj.m_dead) EngineLoop.MarkDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, and any live object is destroyed at
        /// once; Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj is not null && !obj.m_dead) EngineLoop.DestroyNow(obj); }

        /// <summary>
        /// The body is empty in this stub, so the call has no effect; in Unity it moves the
        /// object's root into a scene that is kept when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone.Instantiate(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone.Instantiate(original, null, true, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive).ToArray();
        /// <summary>
        /// Both FindObjectsByType overloads ignore sortMode and return objects in the order this
        /// stub keeps them; Unity sorts by instance ID when FindObjectsSortMode.InstanceID is
        /// passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Find<Object>(false).Where(type.IsInstanceOfType).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Find<Object>(false).Where(type.IsInstanceOfType).ToArray();
        internal static IEnumerable<T> Find<T>(bool includeInactive)
        {
            foreach (GameObject go in EngineLoop.s_objects.ToArray())
            {
                if (go.m_dead || go.IsAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.m_components.ToArray()) if (!c.m_dead && c is T t) yield return t;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal Transform m_transform;
        internal bool m_activeSelf = true, m_asset;
        /// <summary>
        /// The layer is a plain field with no range check; Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer;
        /// <summary>
        /// The tag is a plain field that accepts any string; Unity throws when a tag is set that is
        /// not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool withTransform)
        {
            m_name = name;
            if (withTransform) { m_transform = new Transform { m_go = this }; m_components.Add(m_transform); }
            EngineLoop.s_objects.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform?.m_parent is null || m_transform.m_parent.m_go.activeInHierarchy);
        internal bool IsAsset { get { Transform t = m_transform; while (t?.m_parent is not null) t = t.m_parent; return t?.m_go.m_asset ?? m_asset; } }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy; m_activeSelf = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && m_transform is not RectTransform) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this; m_components.Add(c);
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true)) if (GetComponent(r.m_Type0) is null) AddComponent(r.m_Type0);
            EngineLoop.Added(c);
            return c;
        }
        private void ReplaceTransform(Transform rt)
        {
            Transform old = m_transform; rt.m_go = this;
            rt.m_localPosition = old.m_localPosition; rt.m_localRotation = old.m_localRotation; rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent; if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children); foreach (Transform ch in rt.m_children) ch.m_parent = rt;
            m_components[m_components.IndexOf(old)] = rt; m_transform = rt; old.m_dead = true;
        }

        public T GetComponent<T>() { foreach (Component c in m_components) if (!c.m_dead && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (!c.m_dead && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in m_components) if (!c.m_dead && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component is not null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_dead).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_dead && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform ch in m_transform.m_children.ToArray()) foreach (GameObject g in ch.m_go.Descendants(includeInactive)) yield return g;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (GameObject g in Descendants(includeInactive)) { T c = g.GetComponent<T>(); if (c is not null) return c; } return default; }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { foreach (GameObject g in Descendants(includeInactive)) { Component c = g.GetComponent(type); if (c is not null) return c; } return null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        internal IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent) if (includeInactive || t.m_go.activeInHierarchy) yield return t.m_go;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (GameObject g in Ancestors(includeInactive)) { T c = g.GetComponent<T>(); if (c is not null) return c; } return default; }
        public Component GetComponentInParent(Type type, bool includeInactive = false) { foreach (GameObject g in Ancestors(includeInactive)) { Component c = g.GetComponent(type); if (c is not null) return c; } return null; }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public static GameObject Find(string name)
        {
            foreach (GameObject g in EngineLoop.s_objects.ToArray())
            {
                if (g.m_dead || g.IsAsset || !g.activeInHierarchy) continue;
                if (name.Contains('/')) { if (g.m_transform.m_parent is null) { string[] p = name.TrimStart('/').Split('/', 2); if (g.m_name == p[0]) { Transform t = g.m_transform.Find(p[1]); if (t is not null && t.m_go.activeInHierarchy) return t.m_go; } } }
                else if (g.m_name == name) return g;
            }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_go.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_go.GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, m_awake, m_started;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awake && m_go is not null && m_go.activeInHierarchy && !m_dead) EngineLoop.Send(this, value ? Msg.OnEnable : Msg.OnDisable);
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_awake && !m_dead && m_go is not null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new NullReferenceException("routine is null");
            if (m_go is null || !m_go.activeInHierarchy || m_dead) { Console.Error.WriteLine($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            return EngineLoop.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine is not null) routine.m_done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this && c.m_root == routine) c.m_done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in EngineLoop.s_coroutines) if (c.m_owner == this) c.m_done = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true); so.m_name = "";
            EngineLoop.Call(so, Msg.Awake); EngineLoop.Call(so, Msg.OnEnable);
            return so;
        }
    }
}
