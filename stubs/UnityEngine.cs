// Stand-in for the Unity engine: only what the plugin and its host call. A GameObject holds
// components; adding one runs its Awake, destroying one runs its OnDestroy, and SendMessage runs
// a message such as Update on each component, as the engine does once a frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject.components.Remove(component))
            {
                component.Run("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            component.Run("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                component.Run(methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        // The engine finds a message by name, private or not, on the component's own type or a base.
        internal void Run(string methodName)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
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

    public static class Time
    {
        // Set by the host before it runs a frame.
        public static float unscaledDeltaTime { get; set; }
    }
}
