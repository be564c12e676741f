// Stand-in for the Unity engine (UnityEngine and UnityEngine.Networking): the object life cycle
// (wake, clone, destroy), game objects and their components, the few math helpers that the plugin
// calls, and the server flag. There is no frame loop, scene, rendering or networking.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name;

        /// <summary>
        /// False when the object is null or destroyed, as the engine's objects test.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        /// <summary>
        /// A GameObject is cloned with a clone of each of its components, which then wake.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject gameObject)
            {
                GameObject copy = new GameObject(gameObject.name + "(Clone)");
                foreach (Component component in gameObject.components)
                {
                    Component clone = (Component)component.MemberwiseClone();
                    clone.gameObject = copy;
                    copy.components.Add(clone);
                }
                copy.components.ForEach(Call("Awake"));
                return copy as T;
            }
            T cloned = (T)original.MemberwiseClone();
            cloned.name = original.name + "(Clone)";
            return cloned;
        }

        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            Call("OnDestroy")(obj);
            obj.destroyed = true;
        }

        /// <summary>
        /// Calls the engine message of that name, private or public, where the object has one.
        /// </summary>
        internal static System.Action<Object> Call(string message)
        {
            return obj => obj.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(obj, null);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Call("Awake")(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(component => component is T && component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b)
        {
            return System.Math.Abs(a - b) < 1e-6f;
        }

        public static int Max(int a, int b)
        {
            return System.Math.Max(a, b);
        }

        public static float Max(float a, float b)
        {
            return System.Math.Max(a, b);
        }

        public static int RoundToInt(float f)
        {
            return (int)System.Math.Round(f);
        }
    }

}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// Set by the host when its server starts.
        /// </summary>
        public static bool active { get; set; }

        public static void Destroy(GameObject obj)
        {
            Object.Destroy(obj);
        }
    }
}
