// Stand-in for the Unity engine (UnityEngine): a plain GameObject that holds components, the
// engine's messages (Awake, FixedUpdate, Update, OnDestroy) sent by name, a clock the host sets,
// and the Mathf helpers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Detaches the component; the engine then calls its OnDestroy.
        public static void Destroy(Component component)
        {
            if (component.gameObject.components.Remove(component))
            {
                GameObject.Send(component, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // As in the engine, a new component's Awake runs at once.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Calls the named method, public or private, on each component that has one.
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                Send(component, methodName);
            }
        }

        internal static void Send(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(
                methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            foreach (Component component in gameObject.components)
            {
                if (component is T found)
                {
                    return found;
                }
            }

            return default;
        }

        // The objects here have no children, so only the object's own components are searched.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Time
    {
        // The host sets it at the start of each frame.
        public static float unscaledTime { get; set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }
    }
}
