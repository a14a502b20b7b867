// Stand-in for Unity's logging, input, scenes, events and physics: Debug, Input (keys a test
// presses for a frame), SceneManager (the active scene), UnityEvent, LayerMask, colliders and
// Physics/NavMesh queries over the colliders and walkable areas a test places.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static event Action<string> Logged;
        static void Write(string level, object message)
        {
            var text = message?.ToString() ?? "null";
            if (BepInEx.Logging.ManualLogSource.Echo) Console.WriteLine($"[{level,-7}:     Unity] {text}");
            Logged?.Invoke(text);
        }
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception e) => Write("Error", e);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>Keys pressed with Press stay down for the next frame only.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        /// <summary>Stand-in API: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => _pressed.Add(key);
        internal static void EndFrame() { _down.Clear(); }
        internal static void BeginFrame() { foreach (var k in _pressed) _down.Add(k); _pressed.Clear(); }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer indexes come from this fixed list, unlike Unity, which takes layer names from the
        /// project's settings; a name not listed gives -1 in both.
        /// </summary>
        static readonly List<string> Names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "PlayerOnlyCollision",
            "NavmeshOnly", "RoomVolume", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject",
            "Enemy", "PlayerVisuals", "Triggers",
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Names.IndexOf(name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        /// <summary>Closest point of the collider's volume to p (p itself when inside).</summary>
        internal virtual Vector3 Closest(Vector3 p) => transform.position + center;
        internal virtual float Entry(Vector3 origin, Vector3 dir, float max)
        {
            // Marches along the ray; good enough for the stand-in's boxes and capsules.
            const float step = 0.02f;
            for (float t = 0f; t <= max; t += step)
                if (Vector3.Distance(Closest(origin + dir * t), origin + dir * t) < 1e-3f) return t;
            return -1f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The box stays axis-aligned whatever the transform's rotation, unlike Unity, where a
        /// BoxCollider turns with its transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + center, Vector3.Scale(size, transform.localScale));
        internal override Vector3 Closest(Vector3 p)
        {
            var b = bounds;
            return new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
        }
        internal override float Entry(Vector3 origin, Vector3 dir, float max)
        {
            var b = bounds;
            float tmin = 0f, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z;
                float d = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z;
                float hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return -1f; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The capsule here always stands along the world y axis and ignores the transform's
        /// rotation and scale, unlike Unity, where its direction property and the transform set the
        /// axis and size.
        /// </summary>
        internal override Vector3 Closest(Vector3 p)
        {
            var c = transform.position + center;
            float half = Math.Max(0f, height / 2f - radius);
            var a = c + Vector3.up * -half; var b = c + Vector3.up * half;
            var s = Physics.ClosestOnSegment(a, b, p);
            var d = p - s;
            return d.magnitude <= radius ? p : s + d.normalized * radius;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// The radius is not scaled by the transform here, unlike Unity, which scales a sphere
        /// collider's radius by the transform's largest axis scale.
        /// </summary>
        internal override Vector3 Closest(Vector3 p)
        {
            var c = transform.position + center;
            var d = p - c;
            return d.magnitude <= radius ? p : c + d.normalized * radius;
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size / 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    /// <summary>Queries over the live, enabled colliders on active objects.</summary>
    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude < 1e-10f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }

        // Distance from the segment a-b to the collider, sampled along the segment.
        static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            float best = float.MaxValue;
            for (int i = 0; i <= 16; i++)
            {
                var p = Vector3.Lerp(a, b, i / 16f);
                best = Math.Min(best, Vector3.Distance(c.Closest(p), p));
            }
            return best;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                // A ray that starts inside a box hits it at distance 0 in this stub, unlike Unity,
                // where a raycast does not detect colliders that contain its origin.
                float t = c.Entry(origin, dir, maxDistance);
                if (t >= 0f && t < best) { best = t; hitInfo = new RaycastHit { point = origin + dir * t, normal = Normal(c, origin + dir * t, dir), distance = t, collider = c }; }
            }
            return best < float.MaxValue;
        }

        // The face the ray entered: the axis along which the point lies furthest out of the
        // collider's centre, against the ray.
        static Vector3 Normal(Collider c, Vector3 point, Vector3 dir)
        {
            // Colliders other than boxes are treated as a unit box around their centre for the
            // normal here, unlike Unity, which gives the normal of the surface that was hit.
            var b = c is BoxCollider box ? box.bounds : new Bounds(c.transform.position + c.center, Vector3.one);
            var d = point - b.center;
            var e = b.extents;
            float ax = Math.Abs(d.x / Math.Max(1e-6f, e.x)), ay = Math.Abs(d.y / Math.Max(1e-6f, e.y)), az = Math.Abs(d.z / Math.Max(1e-6f, e.z));
            if (ay >= ax && ay >= az) return new Vector3(0, d.y >= 0 ? 1 : -1, 0);
            if (ax >= az) return new Vector3(d.x >= 0 ? 1 : -1, 0, 0);
            return new Vector3(0, 0, d.z >= 0 ? 1 : -1);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.Closest(position), position) <= radius).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => SegmentDistance(c, point0, point1) <= radius).ToArray();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
        public float distance;
    }

    /// <summary>The walkable areas are boxes a test places with AddWalkable.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<Bounds> _areas = new List<Bounds>();
        public static void AddWalkable(Bounds area) => _areas.Add(area);
        public static void Clear() => _areas.Clear();

        /// <summary>
        /// areaMask is ignored, so every walkable box counts, unlike Unity, which samples only the
        /// areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var b in _areas)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), Mathf.Clamp(sourcePosition.y, b.min.y, b.max.y),
                    Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = p, hit = true, distance = d }; }
            }
            return hit.hit;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    /// <summary>Stand-in API: LoadScene unloads what is not DontDestroyOnLoad and switches the active scene.</summary>
    public static class SceneManager
    {
        static Scene _active = new Scene { name = "Main" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => _active;
        /// <summary>
        /// The new scene is set up at once, within the call, unlike Unity, where LoadScene
        /// completes in the next frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            var old = _active;
            Engine.Reset();
            _active = new Scene { name = name };
            activeSceneChanged?.Invoke(old, _active);
        }
    }
}

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public class UnityEvent
    {
        readonly List<(Action call, UnityEventCallState state)> _persistent = new List<(Action, UnityEventCallState)>();
        readonly List<Action> _listeners = new List<Action>();
        /// <summary>Stand-in API: a listener set up in the editor, with its call state.</summary>
        public int GetPersistentEventCount() => _persistent.Count;
        public UnityEventCallState GetPersistentListenerState(int index) => _persistent[index].state;
        public Object GetPersistentTarget(int index) => _persistent[index].call.Target as Object;
        public string GetPersistentMethodName(int index) => _persistent[index].call.Method.Name;
        public void Invoke()
        {
            foreach (var p in _persistent.ToList()) if (p.state != UnityEventCallState.Off) p.call();
            foreach (var l in _listeners.ToList()) l();
        }
    }
}

namespace UnityEngine
{
    public class MissingReferenceException : System.Exception { public MissingReferenceException(string message = null) : base(message) { } }
    public class UnassignedReferenceException : System.Exception { public UnassignedReferenceException(string message = null) : base(message) { } }
}

namespace UnityEngine
{
    public class AudioClip : Object { }
}

namespace TMPro
{
    /// <summary>Stand-in for TextMeshPro's UI text.</summary>
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
