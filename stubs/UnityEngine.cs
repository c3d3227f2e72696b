// Stand-in for the Unity engine (UnityEngine), not the engine itself: objects, components, a
// transform hierarchy without rotation, Vector3, Mathf, Time, and Engine, which is the engine's
// own frame loop for the host to drive. Objects under an inactive parent, such as the game's
// prefabs, are left out of FindObjectsByType, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int _lastId;
        private int _id;

        public string name { get; set; }

        public int GetInstanceID() => _id != 0 ? _id : _id = ++_lastId;

        internal void NewId() => _id = 0;

        /// <summary>Components on active objects, in the order the objects were made.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>A copy of the object with its children and components, named "X(Clone)".</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = original.Copy(null);
            copy.name = original.name + "(Clone)";
            copy.Wake();
            return copy;
        }

        /// <summary>Destroys at once (Unity waits for the end of the frame); OnDestroy runs on awake scripts.</summary>
        public static void Destroy(GameObject obj)
        {
            foreach (var script in obj.GetComponentsInChildren<MonoBehaviour>(true).Where(s => s.awake))
                Engine.Send(script, "OnDestroy");
            foreach (var t in obj.GetComponentsInChildren<Transform>(true)) GameObject.All.Remove(t.gameObject);
            obj.transform.parent = null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating runs Awake on the scripts that have not had it yet.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            Wake();
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<T> GetComponents<T>() => _components.OfType<T>();

        /// <summary>This object's components first, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            (includeInactive || activeInHierarchy ? _components.OfType<T>() : Enumerable.Empty<T>())
            .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (var c in _components.Where(c => !(c is Transform))) copy.Attach(c.Clone());
            foreach (var child in transform.children.ToList()) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal void Wake()
        {
            foreach (var script in GetComponentsInChildren<MonoBehaviour>(false).Where(s => !s.awake))
            {
                script.awake = true;
                Engine.Send(script, "Awake");
            }
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        internal Component Clone()
        {
            // MemberwiseClone makes a shallow copy, so a list or other reference field of the
            // clone is the same object as the original's. Unity's Instantiate gives the copy its
            // own serialized lists.
            var copy = (Component)MemberwiseClone();
            copy.NewId();
            copy.awake = false;
            return copy;
        }
    }

    public class MonoBehaviour : Component { }

    /// <summary>Position and scale only; setting the parent keeps the local values.</summary>
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + Vector3.Scale(localScale, point);
            return parent == null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var d = (parent == null ? point : parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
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

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    }

    /// <summary>
    /// In this stub unscaledDeltaTime can be set, so that Engine.Frame can write it. In Unity it is
    /// read-only.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds since the last frame; Engine.Frame sets it.</summary>
        public static float unscaledDeltaTime { get; set; }
    }

    /// <summary>Not Unity's API: the engine's frame loop and message calls, which the host drives.</summary>
    public static class Engine
    {
        /// <summary>One frame: Update on every script of an active object.</summary>
        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            foreach (var script in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (GameObject.All.Contains(script.gameObject)) Send(script, "Update");
        }

        /// <summary>
        /// This stub only ever sends Awake, Update and OnDestroy, by reflection and with no
        /// arguments. Unity also sends messages such as Start, OnEnable and OnDisable, which never
        /// run here.
        /// </summary>
        internal static void Send(MonoBehaviour script, string message) =>
            script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(script, null);
    }
}
