// Stand-in for the Unity engine: only the objects, components and messages the plug-in and the game
// stand-in use. Nothing is rendered or run per frame; messages are sent at once.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>Sends the object the OnDestroy message, as the engine does.</summary>
        public static void Destroy(Object obj) => SendMessage(obj, "OnDestroy");

        internal static void SendMessage(Object target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        /// <summary>Creates the component and sends it the Awake message, as the engine does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : MonoBehaviour => (T)components.Find(c => c is T);
    }
}
