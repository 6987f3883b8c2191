// Stand-in for the Unity engine: objects, components, messages, coroutines and one frame of the
// player loop, as far as the mod and the game's stand-ins use them. Not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> pendingDestroy = new();
        internal bool destroyed;
        public string name;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) => pendingDestroy.Add(obj);

        /// <summary>There is one scene and it is never unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
            all.Add(this);
        }

        /// <summary>
        /// Only the flag changes; Unity would also send OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                // Sent even when the GameObject is inactive; Unity waits until it is active in the
                // hierarchy before calling Awake and OnEnable.
                behaviour.Send("Awake");
                behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() => transform.children.SelectMany(c => c.gameObject.Tree()).Prepend(this);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>A direct child by name.</summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Calls a message such as Awake by name, as Unity does; an exception is logged.</summary>
        internal object Send(string message)
        {
            try
            {
                return GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException);
                return null;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine up to its first yield now, then a step each frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("Coroutine couldn't be started because the routine is null");
                return;
            }
            var coroutine = (this, new Stack<IEnumerator>(new[] { routine }));
            if (PlayerLoop.Resume(coroutine.Item2)) PlayerLoop.coroutines.Add(coroutine);
        }
    }

    /// <summary>The engine's player loop, one frame a call to Step.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> coroutines = new();

        public static void Step()
        {
            var behaviours = GameObject.all.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started).ToList())
            {
                behaviour.started = true;
                if (behaviour.Send("Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (var behaviour in behaviours) behaviour.Send("Update");
            foreach (var coroutine in coroutines.ToList())
            {
                // Only a destroyed owner ends its coroutines here; Unity also stops them when the
                // owner's GameObject is deactivated.
                if (!coroutine.owner || !Resume(coroutine.stack)) coroutines.Remove(coroutine);
            }
            // Only GameObjects are handled: a Component passed to Destroy stays in place, whereas
            // Unity removes it at the end of the frame.
            foreach (var obj in Object.pendingDestroy.OfType<GameObject>().SelectMany(o => o.Tree()).ToList())
            {
                obj.transform.SetParent(null);
                obj.destroyed = true;
                obj.components.ForEach(c => c.destroyed = true);
                GameObject.all.Remove(obj);
            }
            Object.pendingDestroy.Clear();
        }

        /// <summary>
        /// Steps a coroutine to its next yield. A yielded IEnumerator runs to its end first. False
        /// once it has ended, or thrown, which is logged.
        /// </summary>
        internal static bool Resume(Stack<IEnumerator> stack)
        {
            try
            {
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext()) stack.Pop();
                    else if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
                    else return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
            return false;
        }
    }

    /// <summary>Unity's console, printed to standard output.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine($"[Warning] {message}");
        public static void LogError(object message) => Console.WriteLine($"[Error] {message}");
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }
}
