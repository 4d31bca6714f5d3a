// Stand-in for the few engine members that the plugin and the game stand-ins use: objects with
// names, GameObjects holding components, Awake and OnDestroy run as the engine runs them, the
// list of live objects, and random numbers. The engine itself is not on these machines.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();

        public virtual string name { get; set; }

        public Object()
        {
            s_live.Add(this);
        }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.m_components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                if (component.m_awake)
                {
                    component.SendMessage("OnDestroy");
                }
                component.gameObject.m_components.Remove(component);
            }
            s_live.Remove(obj);
        }

        internal static T[] FindAll<T>() => s_live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Adds the component; on an active GameObject its Awake runs at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            if (activeSelf)
            {
                component.Wake();
            }
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>Activating runs Awake on the components that were added while inactive.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                foreach (Component component in m_components.ToArray())
                {
                    component.Wake();
                }
            }
        }
    }

    public class Component : Object
    {
        internal bool m_awake;

        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject?.name;
            set => gameObject.name = value;
        }

        internal void Wake()
        {
            if (!m_awake)
            {
                m_awake = true;
                SendMessage("Awake");
            }
        }

        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, whether or not it is placed in a scene.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        /// <summary>A number from 0 to 1.</summary>
        public static float value => (float)s_random.NextDouble();

        public static void InitState(int seed)
        {
            s_random = new System.Random(seed);
        }
    }
}
