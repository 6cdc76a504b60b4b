// Stand-in for the Unity engine, which can't be had here: objects, game objects and components, with
// only the members that the plug-in, the game's stand-in and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave = 61 }

    public class Object
    {
        // Every object that isn't destroyed; kept across scenes where DontDestroyOnLoad marked it.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed, kept;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        // Unity's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go) foreach (Component c in go.components.ToArray()) Destroy(c);
            if (obj is Component component) component.gameObject.components.Remove(component);
        }

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? target).kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        // Like Unity, a new component's Awake runs before AddComponent returns.
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Component.Call(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        // Calls a message method such as Awake or Update, declared on the type or a base, if it has one.
        internal static void Call(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(component, null); return; }
            }
        }
    }

    public class MonoBehaviour : Component { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static event Action sceneLoaded;

        // A new scene: every game object not kept across scenes goes, then sceneLoaded is raised.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray()) if (!go.kept) Object.Destroy(go);
            sceneLoaded?.Invoke();
        }
    }
}
