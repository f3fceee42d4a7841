// Stand-in for the engine (UnityEngine, UnityEngine.AI, UnityEngine.SceneManagement): objects,
// a transform hierarchy without rotation, scenes, time, seeded random numbers, vector maths,
// rigidbodies that move by their velocity, axis-aligned box colliders with ray and sphere
// queries, and a navmesh made of walkable boxes.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public virtual string name { get; set; } = "";

        // Objects that are part of an active scene object, or not part of any GameObject.
        public static T[] FindObjectsOfType<T>() where T : Object
            => Live<T>().Where(o => o is GameObject g ? g.InLoadedScene : o is Component c ? c.gameObject != null && c.gameObject.InLoadedScene : true).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // Marks this object and its ancestors but not its children; Unity moves the whole root
            // hierarchy into its DontDestroyOnLoad scene.
            for (var t = go.transform; t != null; t = t.parent) t.gameObject._scene = SceneManager.DontDestroy;
        }
        internal static IEnumerable<T> Live<T>() => Registry.Values.OfType<T>().ToList();
        internal void Destroy() => Registry.Remove(Pointer);
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal Scene _scene = SceneManager.Active;
        bool _active = true;
        internal readonly List<Component> _components = new List<Component>();
        public Transform transform { get; }

        /// <summary>
        /// A GameObject made without a name is called GameObject here, while Unity names it New
        /// Game Object.
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Scene scene => _scene;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InLoadedScene => activeInHierarchy && _scene.IsValid() && !WasCollected;
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            found.AddRange(_components.OfType<T>());
            foreach (var child in transform._children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent
        {
            get => _parent;
            set { var p = position; _parent?._children.Remove(this); _parent = value; value?._children.Add(this); position = p; }
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
        /// <summary>
        /// Always one here; Unity multiplies the local scales up the hierarchy.
        /// </summary>
        public Vector3 lossyScale => Vector3.one;
    }

    public static class Time
    {
        /// <summary>
        /// These are settable and nothing advances them here, while Unity's time and frameCount are
        /// read-only and advance each frame; the host therefore steps them itself.
        /// </summary>
        public static float time { get; set; }
        public static int frameCount { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Random
    {
        static System.Random _rng = new System.Random(0);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble stays below 1, so maxInclusive is never returned, unlike Unity's float Range.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt((float)_rng.NextDouble());
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // Rotation about z, then x, then y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        static Quaternion Axis(float ax, float ay, float az, float deg)
        {
            float h = deg * Mathf.PI / 360f, s = Mathf.Sin(h);
            return new Quaternion(ax * s, ay * s, az * s, Mathf.Cos(h));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // A body without mass, rotation or gravity, whose position is its transform's.
    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void AddForce(Vector3 force, ForceMode mode)
            => velocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? force : force * Time.fixedDeltaTime;
        /// <summary>
        /// Ignores worldPoint and angularVelocity, while Unity adds the spin's contribution at that
        /// point.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity;
    }

    // An axis-aligned box of the given size around its transform's position.
    public class Collider : Component
    {
        /// <summary>
        /// Unity's Collider has no size or center of its own, but here every Collider is a box that
        /// has both.
        /// </summary>
        public Vector3 center, size = Vector3.one;
        public bool isTrigger;
        public Bounds bounds => new Bounds(transform.position + center, size);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(QueryTriggerInteraction q)
            => Object.FindObjectsOfType<Collider>().Where(c => !c.isTrigger || q != QueryTriggerInteraction.Ignore);

        // Moves every non-kinematic body by its velocity; no gravity and no collisions.
        public static void Simulate(float step)
        {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic) rb.position += rb.velocity * step;
        }

        /// <summary>
        /// Does nothing here; Unity pushes pending transform changes to its physics scene. No sync
        /// is needed in this stub because bodies and colliders read their transforms directly.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// layerMask is ignored because objects have no layers here, while Unity skips colliders
        /// whose layer is not in the mask. The same holds for OverlapSphere and CheckSphere.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(queryTriggerInteraction))
            {
                // Slab test: the entry distance and the face it enters through. A ray that starts
                // inside a box does not hit it.
                var b = c.bounds;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                Vector3 normal = default;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = Get(origin, axis), d = Get(dir, axis), lo = Get(b.min, axis), hi = Get(b.max, axis);
                    if (Math.Abs(d) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; normal = default; Set(ref normal, axis, d > 0 ? -1f : 1f); }
                    exit = Math.Min(exit, t2);
                }
                if (miss || enter > exit || enter < 0f || enter > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = c });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(queryTriggerInteraction).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        static void Set(ref Vector3 v, int axis, float f) { if (axis == 0) v.x = f; else if (axis == 1) v.y = f; else v.z = f; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        internal static Scene Active;
        internal static readonly Scene DontDestroy = new Scene { name = "DontDestroyOnLoad" };
        static readonly List<Scene> _loaded = new List<Scene>();

        public static int sceneCount => _loaded.Count;
        public static Scene GetSceneAt(int index) => _loaded[index];

        // Unloads the scenes loaded before, with their objects and navmesh, and makes this one the
        // active scene.
        public static void LoadScene(string sceneName)
        {
            // Runs at once and accepts any name, while Unity's LoadScene takes effect at the next
            // frame and fails for a scene that is not in the build.
            foreach (var go in Object.Live<GameObject>())
                if (go._scene.IsValid() && go._scene.name != DontDestroy.name)
                    foreach (var t in go.GetComponentsInChildren<Component>(true).Append<Object>(go)) t.Destroy();
            _loaded.Clear();
            AI.NavMesh.Areas.Clear();
            Active = new Scene { name = sceneName };
            _loaded.Add(Active);
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The walkable boxes that make up the navmesh; the host registers them.
        public static readonly List<Bounds> Areas = new List<Bounds>();

        /// <summary>
        /// areaMask is ignored, so every registered box counts as walkable.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            foreach (var b in Areas)
            {
                var p = b.ClosestPoint(sourcePosition);
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && (!hit.hit || d < hit.distance)) hit = new NavMeshHit { position = p, distance = d, hit = true };
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Always succeeds here, while Unity's Warp returns false when the position is not near a
        /// navmesh.
        /// </summary>
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
    }
}
