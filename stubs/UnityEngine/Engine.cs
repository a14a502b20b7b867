// Stand-in for the Unity engine's object model: Object lifetime, GameObject and its components,
// Behaviour messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy),
// coroutines and Time, driven frame by frame by Engine (stand-in API for the example and tests).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool destroyed;
        public string name { get; set; } = "";

        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// The object is destroyed at once, so it tests as null and OnDisable and OnDestroy have
        /// run before this call returns. Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child, its root is marked here, whereas Unity only honours root objects and
            // warns for a child. The flag is read only by Reset.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = Engine.Live<T>(inactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => Engine.Live<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        /// <summary>
        /// The copy is placed at the origin with no rotation, whereas Unity's one-argument
        /// Instantiate keeps the original's position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var copy = Engine.Clone(go, position, rotation);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponent(original.GetType());
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        GameObject(string name, bool register)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this, name = name });
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This is always the active scene, not the scene the object belongs to as in Unity.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (activeInHierarchy) Engine.Activate(c);
            return c;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Engine.ActiveBehaviours(this);
            _activeSelf = value;
            Engine.HierarchyChanged(this, before);
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponents<T>() => transform.GetComponents<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => gameObject == null ? null
            : gameObject.components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => gameObject.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
                foreach (var child in t.children.ToList()) Walk(child);
            }
            Walk(transform);
            return list.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        /// <summary>
        /// includeInactive is ignored, so inactive parents are searched by both overloads. Unity's
        /// default skips components on inactive parents.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.GetComponents<T>());
            return list.ToArray();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool wasActive = isActiveAndEnabled;
                _enabled = value;
                Engine.EnabledChanged(this, wasActive);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;
        internal bool awoken, started, onEnableSent;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float waitUntil;
        internal int yieldedFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float _until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Stand-in API: the frame driver. Each Step moves Time on by FrameSeconds, calls
    /// Start on new behaviours, then Update, resumes coroutines, then LateUpdate.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Seconds one frame lasts.</summary>
        public static float FrameSeconds = 0.05f;
        /// <summary>Exceptions thrown by messages and coroutines, which Unity logs and goes on.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Runs frames for this many seconds of real time.</summary>
        public static void Run(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until - 1e-4f) Frame();
        }

        /// <summary>Runs frames until the condition holds or the time is up; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f)
        {
            float until = Time.realtimeSinceStartup + maxSeconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup >= until) return false;
                Frame();
            }
            return true;
        }

        static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            // Real time moves by FrameSeconds per frame rather than by the wall clock. With
            // FrameSeconds 0.05, a WaitForSecondsRealtime(1) ends after about 20 frames.
            Time.realtimeSinceStartup += FrameSeconds;
            Time.time += Time.deltaTime;
            Input.BeginFrame();
            foreach (var b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var co in _coroutines.ToList()) Resume(co);
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            Photon.Pun.PhotonNetwork.Tick();
            Input.EndFrame();
        }

        static List<Behaviour> Behaviours()
            => objects.ToList().SelectMany(g => g.components.ToList()).OfType<Behaviour>().Where(b => !b.destroyed).ToList();

        internal static List<T> Live<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components)
                    if (!c.destroyed && c is T t) list.Add(t);
            }
            return list;
        }

        /// <summary>Calls a message method (Awake, Update, ...) declared on the type or its bases; an
        /// exception is logged and kept in Errors, as Unity does.</summary>
        public static object Send(Component c, string message)
        {
            var m = Message(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Fail(e.InnerException ?? e); }
            return null;
        }

        static MethodInfo Message(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return _messages[(type, name)] = m;
        }

        static void Fail(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.isActiveAndEnabled && !b.onEnableSent) { b.onEnableSent = true; Send(b, "OnEnable"); }
        }

        internal static List<Behaviour> ActiveBehaviours(GameObject root)
            => root.GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();

        internal static void HierarchyChanged(GameObject root, List<Behaviour> before)
        {
            foreach (var b in root.GetComponentsInChildren<Behaviour>(true).ToList())
            {
                bool now = b.isActiveAndEnabled;
                if (now && !before.Contains(b)) Activate(b);
                else if (!b.awoken && b.gameObject.activeInHierarchy) Activate(b);
                else if (!now && before.Contains(b)) Deactivate(b);
            }
        }

        internal static void EnabledChanged(Behaviour b, bool wasActive)
        {
            if (b.isActiveAndEnabled && !wasActive) Activate(b);
            else if (!b.isActiveAndEnabled && wasActive) Deactivate(b);
        }

        static void Deactivate(Behaviour b)
        {
            if (b.onEnableSent) { b.onEnableSent = false; Send(b, "OnDisable"); }
            if (!b.gameObject.activeInHierarchy && b is MonoBehaviour mb) StopAll(mb);
        }

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c);
                go.destroyed = true;
                go.transform.SetParent(null);
                objects.Remove(go);
            }
            else if (obj is Transform t) Destroy(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b.onEnableSent) { b.onEnableSent = false; Send(b, "OnDisable"); }
                if (b is MonoBehaviour mb) StopAll(mb);
                if (b.awoken) Send(b, "OnDestroy");
            }
            else if (!(c is Transform)) Send(c, "OnDestroy");
            c.destroyed = true;
        }


        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer, tag = original.tag };
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Only the component types are copied, each with fresh default fields. Children, field
            // values and the original's active state are not carried over, whereas Unity copies
            // the whole hierarchy with its serialized values.
            foreach (var c in original.components.Skip(1)) copy.AddComponent(c.GetType());
            return copy;
        }

        /// <summary>Stand-in API: destroys every object that is not DontDestroyOnLoad and stops the
        /// timers, as a scene unload does; tests call it between tests.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToList())
                if (!go.destroyed && go.transform.parent == null && !go.persistent) Destroy(go);
            Time.timeScale = 1f;
        }

        // ---- coroutines -----------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // On an inactive object the coroutine still starts and runs to its first yield, then
            // is finished at the next Resume. Unity refuses to start it and logs an error.
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            Finish(co);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _coroutines.Where(c => c.owner == owner && c.root == routine).ToList()) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            if (co.done) return;
            co.done = true;
            _coroutines.Remove(co);
            // Disposing runs the iterators' finally blocks, as Unity does when it stops a coroutine.
            while (co.stack.Count > 0) (co.stack.Pop() as IDisposable)?.Dispose();
        }

        static void Resume(Coroutine co)
        {
            if (co.done) return;
            if (co.owner is null || co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { Finish(co); return; }
            switch (co.waiting)
            {
                case null: if (co.yieldedFrame >= Time.frameCount) return; break;
                case WaitForSeconds _: if (Time.time < co.waitUntil) return; break;
                case Coroutine other: if (!other.done) return; break;
                case CustomYieldInstruction custom: if (custom.keepWaiting) return; break;
            }
            Advance(co);
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Fail(e); Finish(co); return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; _coroutines.Remove(co); return; }
                    continue;
                }
                var y = top.Current;
                co.waiting = y;
                co.yieldedFrame = Time.frameCount;
                switch (y)
                {
                    case WaitForSeconds w: co.waitUntil = Time.time + w.seconds; return;
                    case CustomYieldInstruction c: if (c.keepWaiting) return; continue;
                    case IEnumerator nested: co.stack.Push(nested); co.waiting = null; continue;
                    case Coroutine other: if (other.done) continue; return;
                    // WaitForEndOfFrame lands here and resumes on the next frame after Update, not
                    // at the end of the current frame as in Unity.
                    default: co.waiting = null; return;
                }
            }
        }

    }
}
