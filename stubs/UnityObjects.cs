// Stand-in for Unity's objects, components and engine pieces, plus Loop: the one call that
// advances time by a fixed step as Unity's player loop would. Only what is called; no rendering
// and no physics solver (joints keep their fields, forces are summed for the host to read).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }
        /// <summary>
        /// Unity overloads == so that a destroyed object compares equal to null; this stub has no
        /// such operator, so a destroyed object stays non-null and only this flag shows it.
        /// </summary>
        public bool destroyed { get; private set; }

        /// <summary>
        /// Takes effect at once here and sends no OnDestroy; Unity delays destruction until after
        /// the current Update loop and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var t in new List<Transform>(go.transform.children)) Destroy(t.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                Loop.Remove(c);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            transform = t;
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the object's behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>Adds the component and calls its Awake, public or private, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Loop.Add(c);
            // Only Awake is sent; Unity also sends OnEnable and, before the first Update, Start,
            // which this stub never calls.
            Loop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject.components) if (c is T x) found.Add(x);
            foreach (var child in t.children) Collect(child, found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Scale is ignored here and in SetParent, unlike Unity, whose TransformPoint applies the
        /// lossy scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        /// <summary>Forces added since the step began, and their torque about the body's origin, for the host to read.</summary>
        public Vector3 force, torque;

        /// <summary>
        /// Always the transform's position here; Unity derives it from the body's centre of mass,
        /// which need not lie at its origin.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void AddForceAtPosition(Vector3 f, Vector3 pos)
        {
            force += f;
            torque += Vector3.Cross(pos - worldCenterOfMass, f);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));

        public static void Reset() => ignored.Clear();
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }

    /// <summary>Fields only; currentForce is what the physics would report, and the host sets it.</summary>
    public class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody;
        public bool autoConfigureConnectedAnchor = true;
        public Vector3 anchor, connectedAnchor;
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public JointProjectionMode projectionMode;
        public float projectionDistance, projectionAngle;
        public float breakForce = Mathf.Infinity, breakTorque = Mathf.Infinity;
        public bool enableCollision;
        public Vector3 currentForce;
    }

    public enum WrapMode { Default, Once, Loop, ClampForever }

    public class AnimationState
    {
        public string name;
        public float length = 1f;
        public float time;
        public float speed = 1f;
        public float weight = 1f;
        public bool enabled;
        public WrapMode wrapMode;

        public float normalizedTime { get { return time / length; } set { time = value * length; } }
    }

    /// <summary>Clips by name with a length; a playing state's time advances with the loop and holds at its ends.</summary>
    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        public AnimationState this[string clip] => states.TryGetValue(clip, out var s) ? s : null;

        public void AddClip(string clip, float length) => states[clip] = new AnimationState { name = clip, length = length };

        public bool Play(string clip)
        {
            var s = this[clip];
            if (s == null) return false;
            s.enabled = true;
            return true;
        }

        /// <summary>
        /// Does nothing here; Unity's Sample applies the animation's current state to the object.
        /// </summary>
        public void Sample() { }

        internal void Advance(float dt)
        {
            // Time is clamped to the clip whatever its wrapMode, whereas Unity wraps a Loop clip
            // back to its start.
            foreach (var s in states.Values)
                if (s.enabled) s.time = Mathf.Clamp(s.time + s.speed * dt, 0f, s.length);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public bool useWorldSpace;
        public float startWidth, endWidth;
        public Color startColor, endColor;

        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, value); }
        }

        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with that name; Unity returns null when no such shader
        /// exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Color color;

        public Material(Shader shader) { name = shader.name; }
    }

    public static class Time
    {
        /// <summary>
        /// A writable field here, set by Loop.Step to the fixed step; in Unity it is a read-only
        /// property.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float unscaledTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    /// <summary>
    /// The host's loop: each Step is one fixed step. Every live, active, enabled MonoBehaviour
    /// gets FixedUpdate, unpacked rigidbodies move by their velocity, playing animations advance,
    /// then every behaviour gets Update.
    /// </summary>
    public static class Loop
    {
        static readonly List<Component> live = new List<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Add(Component c) => live.Add(c);
        internal static void Remove(Component c) => live.Remove(c);

        public static void Reset() => live.Clear();

        public static void Step()
        {
            float dt = TimeWarp.fixedDeltaTime;
            Time.deltaTime = dt;
            var now = live.ToArray();
            foreach (var c in now) if (c is Rigidbody rb) rb.force = rb.torque = Vector3.zero;
            foreach (var c in now) if (Running(c)) Call(c, "FixedUpdate");
            foreach (var c in now)
            {
                if (c.destroyed || !c.gameObject.activeInHierarchy) continue;
                if (c is Rigidbody rb)
                {
                    Vessel v = rb.GetComponent<Part>()?.vessel;
                    if (v == null || !v.packed) rb.transform.position += rb.velocity * dt;
                }
                else if (c is Animation a && a.enabled) a.Advance(dt);
            }
            foreach (var c in now) if (Running(c)) Call(c, "Update");
            Time.unscaledTime += dt;
        }

        static bool Running(Component c) =>
            c is MonoBehaviour m && !m.destroyed && m.enabled && m.gameObject.activeInHierarchy;

        /// <summary>Calls a message method by name, public or private, declared on the type or a base.</summary>
        internal static void Call(Component c, string method)
        {
            // looked up once for each type, as the loop asks every step
            if (!messages.TryGetValue((c.GetType(), method), out MethodInfo mi))
            {
                for (Type t = c.GetType(); mi == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(c.GetType(), method)] = mi;
            }
            mi?.Invoke(c, null);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
