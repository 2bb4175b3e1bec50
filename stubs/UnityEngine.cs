// Stand-in for the game engine (UnityEngine) and its text component (TMPro): a plain object model
// of GameObjects, components and transforms. AddComponent sends Awake and Destroy sends OnDestroy,
// the way the engine sends those messages. Written from what src/ calls; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Copies a component onto a new GameObject under <paramref name="parent"/>.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var component = original as Component
                ?? throw new NotSupportedException("Only components can be instantiated.");
            var gameObject = new GameObject(component.gameObject?.name);
            gameObject.transform.SetParent(parent);
            var copy = (Component)component.MemberwiseClone();
            gameObject.Attach(copy);
            return (T)(Object)copy;
        }

        /// <summary>
        /// Destroys at once: a component gets OnDestroy; a GameObject destroys its children and
        /// components and leaves its parent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                var transform = gameObject.transform;
                while (transform.childCount > 0)
                {
                    Destroy(transform.GetChild(transform.childCount - 1).gameObject);
                }
                transform.SetParent(null);
                foreach (var component in gameObject.Components.ToList())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject != null)
            {
                component.gameObject.Components.Remove(component);
                component.SendMessage("OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Calls the named message method, public or private, when the component has one.
        /// </summary>
        internal void SendMessage(string methodName)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private bool _activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        internal List<Component> Components { get; } = new();

        public Transform transform { get; }

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    /// <summary>
    /// A GameObject's place in the hierarchy: its parent and its ordered children.
    /// </summary>
    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new();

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
            var siblings = parent._children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
