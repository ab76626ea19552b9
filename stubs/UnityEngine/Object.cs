// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform), not the engine itself: plain objects with the lifecycle
// the engine gives them, so the plug-in can run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        // Live GameObjects and Components, in creation order; FindObjectsOfType and the frame
        // loop read it.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.KeptOnLoad = true;
        }

        /// <summary>
        /// This destroys at once, children first, with OnDestroy run right away, whereas Unity
        /// delays destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in go.Components.ToArray()) Remove(component);
                go.transform.SetParent(null, true);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
            }
            Remove(obj);
        }

        private static void Remove(Object obj)
        {
            obj.Destroyed = true;
            Live.Remove(obj);
            if (obj is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(type.IsInstanceOfType).ToArray();
        }

        // A destroyed object compares equal to null, as in the engine.
        private static bool IsNull(Object obj) => (object)obj == null || obj.Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x) || IsNull(y)) return IsNull(x) && IsNull(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // As in the engine, a MonoBehaviour's Awake runs as soon as it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name };
            component.gameObject = this;
            Components.Add(component);
            // Only Awake runs when a component is added. Unity also calls OnEnable at that point
            // and Start before the first Update, and this stub never calls either.
            Live.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        /// <summary>
        /// includeInactive is ignored, as nothing in this stub can be inactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(Components.OfType<T>());
            foreach (Transform child in transform.Children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component found = t.gameObject.Components.FirstOrDefault(type.IsInstanceOfType);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // The engine calls its messages (Awake, Update, LateUpdate, OnDestroy) by name, private
        // ones too, on the nearest type that declares them.
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                  | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _local;

        public Transform parent { get; private set; }

        /// <summary>
        /// The world position is the sum of local offsets up the parent chain; unlike in Unity, the
        /// parents' rotation and scale play no part.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? _local : parent.position + _local;
            set => _local = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
    }
}
