// Stand-in for UnityEngine's object model: Object, GameObject, Component, MonoBehaviour (Awake, Start,
// Update, LateUpdate, coroutines), Transform, ScriptableObject, Resources, Time, scenes and a frame loop.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Method)] public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
    /// <summary>
    /// The order is discarded in this stub: Engine.Frame calls behaviours in scene-walk order,
    /// whereas Unity sorts script callbacks by this value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> Live = new();
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public Object() { Live.Add(this); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, null, null, parent);
        /// <summary>
        /// worldPositionStays is ignored here and the clone always keeps its local pose under
        /// parent, whereas Unity with true keeps the original's world pose.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, null, null, parent);
        /// <summary>
        /// RuntimeHelpers.GetHashCode can give two live objects the same value, so these ids are
        /// not unique as Unity's instance IDs are.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
            => (T)Engine.Clone(original, position, rotation, parent);
        public static void Destroy(Object o) { if (o is not null) Engine.Destroy(o); }
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity waits the delay, and even plain
        /// Destroy in Unity takes effect only at the end of the frame, whereas Engine.Destroy acts
        /// immediately.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing in this stub; Unity moves the object into its DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.SceneObjects(includeInactive).SelectMany(g => g.components).OfType<T>()
            .Where(c => includeInactive || c is not Behaviour b || b.enabled).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o != null).ToArray();
        public static void UnloadUnusedAssets() { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Scene sceneRef;
        internal bool isPrefab;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            sceneRef = SceneManager.GetActiveScene();
        }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.isPrefab ? default : transform.root.gameObject.sceneRef;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (value) Engine.Awaken(this);
            foreach (var b in GetComponentsInChildren<Behaviour>(true)) Engine.Toggle(b, value);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public bool CompareTag(string t) => tag == t;
        public static GameObject Find(string name) => Engine.SceneObjects(false).FirstOrDefault(g => g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            // Every type but Cube gets a SphereCollider and an empty mesh here; Unity gives
            // Capsule and Cylinder a CapsuleCollider, Plane and Quad a MeshCollider, and builds
            // real geometry.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else go.AddComponent<SphereCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        internal void Attach(GameObject go) { _go = go; name = go.name; }
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public string tag { get => _go.tag; set => _go.tag = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type t) => _go.GetComponent(t);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public bool CompareTag(string t) => _go.CompareTag(t);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; if (gameObject.activeInHierarchy) Engine.Toggle(this, value); } }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal bool done;
        internal object waiting;
    }

    public class YieldInstruction { }
    /// <summary>
    /// The deadline is fixed when the instance is built, not when it is yielded, so a reused
    /// instance waits only once; Unity times from the yield and scales by Time.timeScale.
    /// </summary>
    public class WaitForSeconds : YieldInstruction { internal readonly float until; public WaitForSeconds(float s) { until = Time.time + s; } }
    /// <summary>
    /// Nothing marks end of frame here: the coroutine resumes on the next Engine.Frame, between
    /// Update and LateUpdate, whereas Unity resumes it at the end of the current frame.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitUntil : YieldInstruction { internal readonly Func<bool> test; public WaitUntil(Func<bool> test) { this.test = test; } }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.Coroutines.Add(c);
            Engine.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.Coroutines.Where(c => c.owner == this)) c.done = true; }
        /// <summary>
        /// Always false in this stub, which has no Invoke; Unity reports pending Invoke calls.
        /// </summary>
        public bool IsInvoking() => false;
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in _children.ToList()) foreach (var d in c.Walk()) yield return d; }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            // An object unparented here moves to the active scene; in Unity it stays in the scene
            // it was in.
            if (p == null) gameObject.sceneRef = SceneManager.GetActiveScene();
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }
        internal void Detach() { _parent?._children.Remove(this); _parent = null; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t._children.FirstOrDefault(c => c.name == part && c.gameObject != null); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) { var v = localPosition + localRotation * Vector3.Scale(localScale, p); return _parent == null ? v : _parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            var q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(Vector3 e, Space space = Space.Self) => Rotate(e.x, e.y, e.z, space);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void Translate(Vector3 d) => position += d;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Time.timeScale is never applied here, so deltaTime and unscaledDeltaTime stay equal
        /// whatever the scale; in Unity deltaTime is scaled.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Follows simulated time in this stub; Unity's realtimeSinceStartup is wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static double timeAsDouble => time;
        public static float timeScale = 1f;
    }

    /// <summary>The stand-in's player loop: scenes, lifecycle calls, coroutines, cloning and destruction.</summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new();

        /// <summary>Advances one frame: Start, Update, coroutines, LateUpdate.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt; Time.time += dt; Time.frameCount++;
            var behaviours = SceneObjects(false).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours) if (Alive(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (Alive(b)) Call(b, "Update");
            foreach (var c in Coroutines.ToList()) if (!c.done && Ready(c)) { c.waiting = null; Step(c); }
            Coroutines.RemoveAll(c => c.done);
            foreach (var b in behaviours) if (Alive(b)) Call(b, "LateUpdate");
        }

        /// <summary>Runs frames for the given number of seconds.</summary>
        public static void Run(float seconds, float dt = 1f / 30f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt); }

        /// <summary>Loads a scene built by the caller, then raises SceneManager.sceneLoaded.</summary>
        public static Scene LoadScene(string name, Action build)
        {
            var scene = SceneManager.Create(name);
            var previous = SceneManager.GetActiveScene();
            SceneManager.SetActiveScene(scene);
            build();
            SceneManager.RaiseLoaded(scene);
            SceneManager.SetActiveScene(previous.IsValid() ? previous : scene);
            return scene;
        }

        private static bool Alive(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;
        private static bool Ready(Coroutine c) => c.waiting switch
        {
            WaitForSeconds w => Time.time >= w.until,
            WaitUntil u => u.test(),
            Coroutine inner => inner.done,
            _ => true,
        };

        internal static void Step(Coroutine c)
        {
            try
            {
                while (c.stack.Count > 0)
                {
                    if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
                    var top = c.stack.Peek();
                    if (!top.MoveNext()) { c.stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                    c.waiting = top.Current;
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            c.done = true;
        }

        internal static IEnumerable<GameObject> SceneObjects(bool includeInactive) => SceneManager.Loaded.SelectMany(s => s.GetRootGameObjects())
            .SelectMany(g => g.transform.Walk()).Select(t => t.gameObject).Where(g => includeInactive || g.activeInHierarchy).ToList();

        internal static void Call(Component c, string method)
        {
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(c, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        internal static void Awake(Component c)
        {
            if (c is not MonoBehaviour b || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabled) Call(b, "OnEnable");
        }

        internal static void Awaken(GameObject go) { foreach (var c in go.GetComponentsInChildren<Component>(false)) Awake(c); }
        internal static void Toggle(Behaviour b, bool on) { if (b is MonoBehaviour m && m.awoken) Call(m, on ? "OnEnable" : "OnDisable"); }

        internal static void Destroy(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var t in go.transform.Walk().Reverse().ToList())
                    foreach (var c in t.gameObject.components.ToList()) if (c is not Transform) Destroy(c);
                go.transform.Detach();
                foreach (var t in go.transform.Walk()) t.gameObject.destroyed = true;
                return;
            }
            if (o is Transform tr) { Destroy(tr.gameObject); return; }
            if (o is Component comp)
            {
                if (comp is MonoBehaviour m && m.awoken) { if (m.enabled && m.gameObject.activeInHierarchy) Call(m, "OnDisable"); Call(m, "OnDestroy"); }
                comp.gameObject.components.Remove(comp);
                foreach (var co in Coroutines.Where(x => x.owner == comp)) co.done = true;
            }
            o.destroyed = true;
        }

        internal static Object Clone(Object original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            // Fields are copied by reference, so lists and arrays stay shared with the original;
            // Unity's Instantiate serializes the object, giving the copy its own collections.
            if (original is ScriptableObject or Material or Mesh)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                foreach (var f in Fields(original.GetType())) f.SetValue(copy, f.GetValue(original));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original is Component sc ? sc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo.transform, map);
            root.gameObject.name = srcGo.name + "(Clone)";
            root.SetParent(parent, false);
            if (pos.HasValue) root.position = pos.Value;
            if (rot.HasValue) root.rotation = rot.Value;
            foreach (var pair in map.Where(p => p.Key is Component && p.Key is not Transform))
                foreach (var f in Fields(pair.Key.GetType()))
                {
                    if (!Serialized(f)) continue;
                    object v = f.GetValue(pair.Key);
                    // Only references to objects inside the cloned hierarchy are remapped; other
                    // reference fields, such as lists, stay shared with the source component
                    // instead of being copied as Unity does.
                    if (v is Object uo && uo is not null && map.TryGetValue(uo, out var mapped)) v = mapped;
                    if (f.GetValue(pair.Value) is Unity.Netcode.NetworkVariableBase nv && v is Unity.Netcode.NetworkVariableBase src) nv.CopyFrom(src);
                    else if (!f.IsInitOnly) f.SetValue(pair.Value, v);
                }
            if (root.gameObject.activeInHierarchy) Awaken(root.gameObject);
            return original is Component c ? map[c] : root.gameObject;
        }

        private static bool Serialized(FieldInfo f) => f.DeclaringType.Namespace is "UnityEngine" or "UnityEngine.Rendering.HighDefinition" or "TMPro"
            ? !f.Name.Contains("k__BackingField") || f.DeclaringType != typeof(Object)
            : (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized;

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }

        private static Transform CloneTree(Transform src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.gameObject.layer, tag = src.gameObject.tag };
            if (!src.gameObject.activeSelf) go.SetActive(false);
            map[src.gameObject] = go; map[src] = go.transform;
            go.transform.localPosition = src.localPosition; go.transform.localRotation = src.localRotation; go.transform.localScale = src.localScale;
            foreach (var c in src.gameObject.components.Where(c => c is not Transform))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.components.Add(copy);
                if (c is Behaviour b && !b.enabled) ((Behaviour)copy).enabled = false;
                map[c] = copy;
            }
            foreach (Transform child in src) CloneTree(child, map).SetParent(go.transform, false);
            return go.transform;
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool isLoaded { get { int h = handle; return h != 0 && SceneManager.Loaded.Any(s => s.handle == h); } }
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return h == 0 ? Array.Empty<GameObject>() : Object.Live.OfType<GameObject>()
                .Where(g => g != null && !g.isPrefab && g.transform.parent == null && g.sceneRef.handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static readonly List<Scene> Loaded = new();
        private static Scene _active;
        private static int _next;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene()
        {
            if (!_active.IsValid()) { _active = Create("Main"); }
            return _active;
        }
        public static bool SetActiveScene(Scene s) { _active = s; return true; }
        internal static Scene Create(string name) { var s = new Scene { handle = ++_next, name = name }; Loaded.Add(s); return s; }
        /// <summary>
        /// Always reports Additive here; Unity passes the mode the scene was loaded with.
        /// </summary>
        internal static void RaiseLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Additive);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneRef = scene;
    }
}
