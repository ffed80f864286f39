// Stand-in for the Unity engine's core types: plain objects, components and math, only the members
// the mod calls. The example host and the tests drive the frame clock and the object list.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : false;

        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only this object and its own components are copied, each as a shallow member copy,
            // and the rotation is ignored. Unity copies the whole child hierarchy and applies the
            // rotation.
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                copy.Attach(c.CloneFor(copy));
            }
            // The copy is always active, even when the original is inactive, and Awake runs at
            // once on each behaviour. Unity keeps the original's active state and runs no Awake on
            // an inactive copy.
            foreach (Component c in copy.Components.ToList()) (c as MonoBehaviour)?.RunAwake();
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        public static void Destroy(Object o)
        {
            // Destruction happens at once, where Unity waits until the end of the frame. Child
            // objects are left in place, where Unity destroys them with their parent.
            if (o is GameObject go)
            {
                foreach (Component c in go.Components.ToList()) Destroy(c);
                GameObject.All.Remove(go);
            }
            else if (o is Component c && !c.Destroyed)
            {
                (c as MonoBehaviour)?.RunOnDestroy();
                c.gameObject.Components.Remove(c);
            }
            if (!ReferenceEquals(o, null)) o.Destroyed = true;
        }

        /// <summary>
        /// The sort mode is ignored, and inactive objects and prefabs are included, where Unity by
        /// default finds only active objects in loaded scenes.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Resources.FindObjectsOfTypeAll<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();

        internal Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Awake, Start, Update and OnDestroy are found by name, as the engine does.</summary>
    public class MonoBehaviour : Behaviour
    {
        private bool _started;
        private List<System.Collections.IEnumerator> _routines = new List<System.Collections.IEnumerator>();

        /// <summary>Steps the routine once now and once a frame after, until it ends.</summary>
        public void StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Whatever the routine yields is ignored, so it always moves on once a frame, where
            // Unity honours yields such as WaitForSeconds.
            if (routine.MoveNext()) _routines.Add(routine);
        }

        private void Call(string method)
        {
            GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
        }

        /// <summary>A clone starts fresh: no Start run yet and no routines of the original's.</summary>
        internal void RunAwake()
        {
            _started = false;
            _routines = new List<System.Collections.IEnumerator>();
            Call("Awake");
        }
        internal void RunOnDestroy() => Call("OnDestroy");

        /// <summary>One engine frame for this behaviour: Start the first time, then Update.</summary>
        internal void RunFrame()
        {
            if (!isActiveAndEnabled) return;
            if (!_started) { _started = true; Call("Start"); }
            Call("Update");
            foreach (System.Collections.IEnumerator r in _routines.ToList())
            {
                if (!r.MoveNext()) _routines.Remove(r);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        /// <summary>Stand-in: set by the host for prefabs, which belong to no scene.</summary>
        public bool IsAsset { get; set; }
        public Scene scene => new Scene(!IsAsset);
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes and no OnEnable or OnDisable is called, where Unity calls them.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (activeInHierarchy) (c as MonoBehaviour)?.RunAwake();
            return c;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            // Inactive children are included, where Unity by default leaves them out.
            List<T> found = new List<T>(Components.OfType<T>());
            foreach (GameObject child in All.Where(g => g.transform.parent == transform))
            {
                found.AddRange(child.GetComponentsInChildren<T>());
            }
            return found.ToArray();
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
        public Quaternion rotation { get; set; }
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p) => parent = p;
    }

    public struct Scene
    {
        private readonly bool _valid;
        public Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToList())
            {
                if (go is T g) found.Add(g);
                found.AddRange(go.Components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    /// <summary>The frame clock; the host advances it and runs each behaviour once a frame.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }

        /// <summary>Advances the clocks by <paramref name="dt"/> and updates every live behaviour.</summary>
        public static void Frame(float dt)
        {
            // There is no time scale, so the scaled and unscaled clocks move together, where Unity
            // scales time and deltaTime by Time.timeScale.
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (b != null) b.RunFrame();
            }
            AudioListener.Advance(dt);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
    }
}
