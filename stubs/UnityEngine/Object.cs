// Stand-in for the Unity engine, which is not rebuilt here: objects, game objects, components and
// behaviours, with Unity's activation messages and Unity's null for destroyed objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (!a || !b)
            {
                return !a && !b;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && !this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroys at once, children and components included, whereas Unity defers destruction to
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.Destroy();
            }
            else if (obj is Component component)
            {
                component.Destroy();
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Component component in Player.components)
            {
                if (component is T found && component.gameObject.activeInHierarchy)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                Player.Activate(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            active = value;
            if (wasActive != activeInHierarchy)
            {
                Player.SetActiveInHierarchy(this, !wasActive);
            }
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Player.components.Add(component);
        }

        internal void Destroy()
        {
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.Destroy();
            }
            foreach (Component component in components.ToList())
            {
                component.Destroy();
            }
            transform.SetParent(null);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform transform, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !transform.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(transform.gameObject.components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                Collect(child, includeInactive, found);
            }
        }

        internal void Destroy()
        {
            if (this is MonoBehaviour behaviour)
            {
                Player.Destroy(behaviour);
            }
            gameObject.components.Remove(this);
            Player.components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        /// <summary>
        /// Reparenting sends no activation messages here, even when the moved object's
        /// activeInHierarchy changes. Unity enables or disables its behaviours in that case.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (gameObject.activeInHierarchy && this is MonoBehaviour behaviour)
                {
                    if (value)
                    {
                        Player.Enable(behaviour);
                    }
                    else
                    {
                        Player.Send(behaviour, "OnDisable");
                    }
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Player.StartCoroutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            return StartCoroutine((IEnumerator)Player.Method(GetType(), methodName).Invoke(this, new[] { value }));
        }

        public void StopAllCoroutines()
        {
            Player.StopCoroutines(this);
        }
    }
}
