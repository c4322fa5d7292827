// Stand-in for the Unity engine (UnityEngine), which can't run here. It is not the engine: it holds a
// plain scene of live objects with only the members that the mod calls. Nothing is drawn or simulated;
// lights, renderers and materials keep what is set on them, and the host (example/) moves time on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name;
        public virtual string name { get => _name; set => _name = value; }

        // Immediate, where the engine waits for the end of the frame.
        public static void Destroy(Object obj) { if (!(obj is null)) obj.DestroyNow(); }
        internal virtual void DestroyNow() => destroyed = true;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.live)
            {
                if (go is T self) found.Add(self);
                found.AddRange(go.GetComponents<T>());
            }
            return found.ToArray();
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public enum PrimitiveType { Quad }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        /// <summary>
        /// Matches the whole name against every live object; the engine's GameObject.Find reads a
        /// name that contains '/' as a path through the hierarchy, and it finds only active
        /// objects.
        /// </summary>
        public static GameObject Find(string name) => live.FirstOrDefault(go => go.name == name);

        /// <summary>
        /// Adds only a Renderer and a Collider; the engine's primitive also gets a MeshFilter
        /// holding the shape's mesh.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            GetComponents<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Remove(Component c) => components.Remove(c);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            base.DestroyNow();
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null);
            foreach (var c in components) c.destroyed = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.Remove(this);
        }
    }

    // Positions add up along the parents; a parent's rotation and scale are not applied to its children.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Vector3 forward => rotation.forward;
        public Transform root => parent == null ? this : parent.root;

        // Keeps the world position, as the engine's SetParent does by default.
        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            position = world;
        }

        /// <summary>
        /// Looks only at direct children, by whole name; the engine's Transform.Find also accepts a
        /// '/' path to deeper children.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(t => t.name == childName);
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Component
    {
        public LightType type;
        public Color color;
        public float intensity;
        public float range;
        public LightShadows shadows;
    }

    public class Renderer : Component
    {
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public int sortingOrder;
    }

    public class Shader : Object
    {
        // The engine's built-in shaders that the mod asks for, with their properties; the Universal
        // Render Pipeline's are not among them.
        private static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
            ["Mobile/Particles/Additive"] = new[] { "_MainTex" },
        };
        internal string[] properties;

        public static Shader Find(string name) =>
            builtIn.TryGetValue(name, out var properties) ? new Shader { name = name, properties = properties } : null;
    }

    public class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, object> values;
        public Color color;
        public int renderQueue;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            color = source.color;
            renderQueue = source.renderQueue;
        }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public class Collider : Component { }

    public enum ForceMode { Impulse }

    // Every body has a mass of 1, so an impulse adds itself to the velocity.
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public static class Physics
    {
        // Colliders are points at their object's position.
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public static class Time
    {
        // Set by the host (example/) for each frame it runs.
        public static float deltaTime { get; set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();
        public static float value => (float)generator.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (v.magnitude > 1f);
                return v;
            }
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        internal float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    // A rotation kept as the direction it turns the z axis to: all that Transform.forward needs.
    public struct Quaternion
    {
        internal Vector3 forward;
        internal static readonly Quaternion identity = new Quaternion { forward = new Vector3(0f, 0f, 1f) };

        /// <summary>
        /// upwards is ignored here, where the engine uses it to set the roll about forward.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) =>
            forward.magnitude > 1e-5f ? new Quaternion { forward = forward.normalized } : identity;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
