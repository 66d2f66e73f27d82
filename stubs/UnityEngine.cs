// Stand-in for the Unity engine: the few engine types the plugin and the game stand-in use, and the
// engine's part of calling Awake, Update and OnDestroy on behaviours by reflection, as Unity does.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys the object at once, children first; Unity's Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            for (int i = obj.transform.childCount - 1; i >= 0; i--)
            {
                Destroy(obj.transform.GetChild(i).gameObject);
            }
            foreach (var component in obj.Components)
            {
                Engine.SendMessage(component, "OnDestroy");
                component._destroyed = true;
            }
            obj.transform.SetParent(null);
            obj._destroyed = true;
            GameObject.Live.Remove(obj);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Insert(System.Math.Min(index, parent._children.Count), this);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public string name { get; set; }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            // Awake runs here even on an inactive object; Unity delays Awake until the object
            // first becomes active.
            Engine.SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in Components)
            {
                if (component is T found) return found;
            }
            return default;
        }

        // As in Unity, only active objects are searched, this one first, then its children depth first.
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
            {
                found = transform.GetChild(i).gameObject.GetComponentInChildren<T>();
            }
            return found;
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    // The engine's player loop, which the host program drives.
    public static class Engine
    {
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            // Behaviours never get Start here; Unity calls it once, before a behaviour's first
            // Update.
            foreach (var obj in GameObject.Live.ToArray())
            {
                if (obj != null && obj.activeInHierarchy)
                {
                    foreach (var component in obj.Components.ToArray())
                    {
                        SendMessage(component, "Update");
                    }
                }
            }
        }

        internal static void SendMessage(Component component, string message)
        {
            if (component is MonoBehaviour)
            {
                component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
        }
    }
}
