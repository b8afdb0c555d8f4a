// Stand-in for the Unity engine (UnityEngine, its Rendering, SceneManagement and Events parts, Unity.Collections):
// live objects, components, frames, vector maths and box ray casts done for real; rendering, sound and particles
// only keep their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new();
        internal static readonly List<(float at, Object obj)> later = new();
        internal bool destroyed;
        public string name { get; set; }

        public Object() => live.Add(this);

        public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();

        /// <summary>
        /// A zero delay destroys the object at once in this stub, so it is gone before the next
        /// line runs; Unity defers every Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f) later.Add((Time.time + t, obj));
            else obj?.End();
        }

        /// <summary>
        /// Destroying a component alone leaves it in its GameObject's component list, so
        /// GetComponent still returns it; Unity removes it from the object.
        /// </summary>
        internal virtual void End()
        {
            destroyed = true;
            live.Remove(this);
        }

        /// <summary>
        /// For anything but a GameObject, this makes a shallow field copy that belongs to no
        /// GameObject. Unity, given a component, clones its whole GameObject and returns the
        /// matching component on the clone.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object =>
            (T)(original is GameObject g ? g.Clone(null, new Dictionary<Object, Object>()) : original.Copy());

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject g = Instantiate(original);
            g.transform.position = position;
            g.transform.rotation = rotation;
            return g;
        }

        internal Object Copy()
        {
            var c = (Object)MemberwiseClone();
            live.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>Adds the component and runs its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs here; Unity also calls OnEnable right after Awake when a component
            // is added to an active object.
            c.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        internal override void End()
        {
            base.End();
            foreach (Component c in components) c.End();
            foreach (Transform c in transform.children.ToList()) c.gameObject.End();
            transform.parent?.children.Remove(transform);
        }

        /// <summary>A copy with its components and children; fields that pointed into the original point
        /// into the copy.</summary>
        internal GameObject Clone(Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(parent == null ? name + "(Clone)" : name) { layer = layer };
            map[this] = g;
            map[transform] = g.transform;
            g.transform.position = transform.position;
            g.transform.rotation = transform.rotation;
            g.transform.localScale = transform.localScale;
            g.transform.SetParent(parent);
            // Each component is copied field by field, private and non-serialized fields included,
            // whereas Unity's Instantiate carries over only serialized state.
            foreach (Component c in components.Where(c => c is not Transform))
                g.components.Add((Component)(map[c] = c.Copy()));
            foreach (Transform c in transform.children) c.gameObject.Clone(g.transform, map);
            if (parent != null) return g;
            // References are remapped only in fields that hold an Object directly, so an Object
            // inside an array or list still points to the original; Unity also remaps serialized
            // arrays and lists.
            foreach (Component c in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object copy)) f.SetValue(c, copy);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public bool enabled { get; set; } = true;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// A Start or Update that returns IEnumerator is called once here and its result is
        /// dropped; Unity runs an IEnumerator Start as a coroutine.
        /// </summary>
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        private Vector3 p;
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// Setting rotation neither moves nor turns the children here, whereas in Unity a parent's
        /// rotation turns its children with it.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(localScale, parent.lossyScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>World position; moving a transform moves its children with it.</summary>
        public Vector3 position
        {
            get => p;
            set
            {
                Vector3 d = value - p;
                p = value;
                foreach (Transform c in children) c.position += d;
            }
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            if (c.Next()) Coroutine.running.Add(c);
            return c;
        }
    }

    public class Coroutine
    {
        internal static readonly List<Coroutine> running = new();
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;

        internal bool Next()
        {
            if (owner.destroyed || !routine.MoveNext()) return false;
            // Only WaitForSeconds delays. Any other yielded value, a nested coroutine included,
            // resumes on the next Step, whereas Unity waits for a yielded coroutine to finish.
            resumeAt = Time.time + (routine.Current is WaitForSeconds w ? w.seconds : 0f);
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }

        /// <summary>Stand-in call: one frame of the given length. Coroutines due go on, behaviours not yet
        /// started run Start, enabled behaviours run Update, and delayed Destroys that are due happen.</summary>
        public static void Step(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            // Coroutines resume before Start and Update here; Unity resumes them after all Update
            // calls of the frame.
            foreach (Coroutine c in Coroutine.running.ToList())
                if (time >= c.resumeAt && !c.Next()) Coroutine.running.Remove(c);
            foreach (MonoBehaviour b in Object.live.OfType<MonoBehaviour>().ToList())
            {
                if (b.destroyed || !b.enabled) continue;
                if (!b.started)
                {
                    b.started = true;
                    b.Call("Start");
                }
                b.Call("Update");
            }
            foreach (var d in Object.later.Where(d => d.at <= time).ToList())
            {
                Object.later.Remove(d);
                Object.Destroy(d.obj);
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = from.magnitude * to.magnitude;
            return d < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>Turns current toward target by at most maxRadiansDelta, in the plane of the two.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float cm = current.magnitude, tm = target.magnitude;
            if (cm < 1e-5f || tm < 1e-5f) return current;
            float m = cm + Mathf.Clamp(tm - cm, -maxMagnitudeDelta, maxMagnitudeDelta);
            Vector3 a = current / cm, b = target / tm;
            if (Angle(a, b) * Mathf.Deg2Rad <= maxRadiansDelta) return b * m;
            Vector3 side = b - a * Dot(a, b);
            if (side.sqrMagnitude < 1e-10f) side = Cross(a, Mathf.Abs(a.x) < 0.9f ? right : up);
            side = side.normalized;
            return (a * Mathf.Cos(maxRadiansDelta) + side * Mathf.Sin(maxRadiansDelta)) * m;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>The rotation whose forward is the given direction and whose up is as near world up as it can be.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(Vector3.up, f);
            r = r.sqrMagnitude > 1e-10f ? r.normalized : Vector3.right;
            Vector3 u = Vector3.Cross(f, r);
            float t = r.x + u.y + f.z, s;
            if (t > 0f)
            {
                s = Mathf.Sqrt(t + 1f) * 2f;
                return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            s = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z), t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new(1f, 0f, 0f);
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// On a RaycastHit with no collider, such as the default one Raycast gives on a miss, this
        /// throws in this stub; Unity returns null.
        /// </summary>
        public Transform transform => collider.transform;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>An axis-aligned box: rotation is not taken into account.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>The distance along the ray to the box; a ray that starts inside does not hit it.</summary>
        internal bool Cast(Ray ray, out float distance)
        {
            Vector3 c = transform.position + center, h = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float near = 0f, far = float.MaxValue;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], min = c[i] - h[i], max = c[i] + h[i];
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return near > 0f;
        }
    }

    public static class Physics
    {
        /// <summary>Every enabled box on a layer in the mask that the ray reaches within maxDistance, in no order.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            // Only BoxColliders can be hit in this stub; Unity casts against every collider type.
            foreach (BoxCollider c in Object.live.OfType<BoxCollider>())
                if (c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 &&
                    !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) &&
                    c.Cast(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = ray.GetPoint(d), distance = d, collider = c });
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader in this stub; Unity's Shader.Find returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new();
        public Shader shader { get; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public class ParticleSystem : Component
    {
        internal bool emitting = true, colliding = true, subEmitting = true;
        internal ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        internal float startSpeed = 1f;
        public bool isPlaying { get; private set; }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this }) p.isPlaying = true;
        }

        public EmissionModule emission => new() { s = this };
        public MainModule main => new() { s = this };
        public CollisionModule collision => new() { s = this };
        public SubEmittersModule subEmitters => new() { s = this };

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.emitting; set => s.emitting = value; }
        }

        public struct MainModule
        {
            internal ParticleSystem s;
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
            public float startSpeedMultiplier { get => s.startSpeed; set => s.startSpeed = value; }
        }

        public struct CollisionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.colliding; set => s.colliding = value; }
        }

        public struct SubEmittersModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.subEmitting; set => s.subEmitting = value; }
        }
    }

    public class Light : Behaviour { }

    public class Camera : Behaviour { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip lastClip { get; private set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true from the first Play on, whereas in Unity it turns false again when
        /// a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastClip = clip;
    }

    public class Animator : Behaviour
    {
        internal readonly HashSet<string> triggers = new();
        /// <summary>
        /// Triggers pile up and are never cleared in this stub; Unity resets a trigger once a
        /// transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(name);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// LoadScene raises sceneLoaded at once and keeps every object alive. Unity completes the load
    /// on a later frame and, in Single mode, destroys the old scene's objects.
    /// </summary>
    public static class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The scene's objects are built by the stand-in game; loading it raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}
