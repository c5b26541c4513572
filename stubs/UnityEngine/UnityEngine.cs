// Stand-in for the Unity engine's UnityEngine assembly: a plain object model with only the members
// that the plug-in and the example host call. It renders, loads and simulates nothing.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>Adds a component and sends it Awake at once, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            Send(c, "Awake");
            return c;
        }

        /// <summary>The first component whose type has this name, or null.</summary>
        public Component GetComponent(string type)
        {
            return components.Find(c => c.GetType().Name == type);
        }

        /// <summary>Calls the parameterless method of this name on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray()) Send(c, methodName);
        }

        static void Send(Component c, string methodName)
        {
            MethodInfo m = c.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(string type)
        {
            return gameObject.GetComponent(type);
        }
    }

    public class Transform : Component { }

    public class MonoBehaviour : Component { }
}
