// Plain stand-in for the game engine: only what the project calls, behaving as the engine does for these calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Destroy here takes effect at once, so the object tests false immediately, whereas Unity
    /// delays destruction until after the current Update loop; it also destroys the whole owning
    /// GameObject even when given a component, while Unity removes only that component.
    /// </summary>
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;

        public static bool operator !=(Object a, Object b) => !(a == b);

        internal GameObject Owner => this as GameObject ?? ((Component)this).gameObject;

        public static void Destroy(Object o)
        {
            var go = o?.Owner;
            if (!go)
                return;
            go.destroyed = true;
            go.components.ForEach(c => c.destroyed = true);
            GameObject.all.Remove(go);
        }

        public static void DontDestroyOnLoad(Object o) => o.Owner.kept = true;

        // The clone is active: its components are made anew from the original's and wake up.
        public static T Instantiate<T>(T original) where T : Object
        {
            var clone = new GameObject(original.Owner.name);
            original.Owner.components.ToList().ForEach(c => clone.AddComponent(c.GetType()));
            return (original is GameObject ? clone : (Object)clone.GetComponent(original.GetType())) as T;
        }

        public static T Instantiate<T>(T original, Vector2 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original);
            clone.Owner.transform.position = position;
            return clone;
        }

        public static T FindObjectOfType<T>() where T : class => GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        public readonly Transform transform = new Transform();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            all.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (activeSelf)
                Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// Awake runs again on every reactivation here, while Unity calls it only once per
        /// component; coroutines also keep running on an inactive object, which Unity stops.
        /// </summary>
        public void SetActive(bool active)
        {
            bool wake = active && !activeSelf;
            activeSelf = active;
            if (wake)
                components.ToList().ForEach(c => Engine.Call(c, "Awake"));
        }
    }

    public class Transform
    {
        public Vector2 position;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Collider2D : Behaviour
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            var co = new Engine.Coroutine { owner = this };
            co.stack.Push(routine);
            Engine.coroutines.Add(co);
            Engine.Step(co);
        }

        public void StopAllCoroutines() => Engine.coroutines.ForEach(c => c.stopped |= c.owner == this);
    }

    // The host's side: boot, frames, reset.
    public static class Engine
    {
        internal class Coroutine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public bool stopped;
            public int frame = -1;
        }

        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<Action> nextFrame = new List<Action>();
        private static int frame;

        public static void Start(Assembly assembly)
        {
            foreach (var m in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                    m.Invoke(null, null);
        }

        internal static void Call(object target, string method)
        {
            try
            {
                target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// Only Update is invoked by name here; Unity would also call Start before a behaviour's
        /// first Update, and this stub never calls Start.
        /// </summary>
        public static void RunFrame()
        {
            frame++;
            var due = nextFrame;
            nextFrame = new List<Action>();
            due.ForEach(a => a());
            foreach (var b in GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
                if (b && b.enabled)
                    Call(b, "Update");
            coroutines.ToList().ForEach(Step);
        }

        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                RunFrame();
                System.Threading.Thread.Sleep(15);
            }
            return true;
        }

        public static void Reset()
        {
            GameObject.all.ToList().ForEach(Object.Destroy);
            coroutines.Clear();
            nextFrame.Clear();
            SceneManager.activeSceneChanged = null;
        }

        // Runs a coroutine until it yields for a frame: a nested IEnumerator runs to its end first.
        internal static void Step(Coroutine co)
        {
            if (co.frame == frame)
                return;
            co.frame = frame;
            while (!co.stopped && co.owner && co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        co.stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!(top.Current is IEnumerator nested))
                    return;
                co.stack.Push(nested);
            }
            coroutines.Remove(co);
        }
    }

    public class WaitForEndOfFrame
    {
    }

    public class WaitUntil : IEnumerator
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;

        public object Current => null;

        public bool MoveNext() => !predicate();

        public void Reset()
        {
        }
    }

    public struct Vector2
    {
        public float x, y;
        public static readonly Vector2 zero = new Vector2(0, 0);

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public static readonly Color clear = new Color(0, 0, 0, 0);
        public static readonly Color black = new Color(0, 0, 0);

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Application
    {
        public static int targetFrameRate;
        public static string persistentDataPath = ".";
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);

        public static void LogException(Exception exception, Object context = null) => Console.WriteLine("Exception: " + exception);
    }

    public static class Time
    {
        private static readonly Stopwatch watch = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)watch.Elapsed.TotalSeconds;
    }

    public static class Resources
    {
        public static void UnloadUnusedAssets() => GC.Collect();
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSplashScreen
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The scene switches synchronously here, destroying objects and raising activeSceneChanged
        /// before returning, whereas Unity loads the new scene on the next frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            GameObject.all.Where(g => !g.kept).ToList().ForEach(Object.Destroy);
            Scene old = active;
            active = new Scene { name = name };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public class AsyncOperation<T>
    {
        public T Result;
        public bool done, cancelled;
    }

    public struct AsyncOperationHandle<T> : IEnumerator
    {
        internal AsyncOperation<T> operation;

        public T Result => operation.Result;

        public object Current => null;

        public bool IsValid() => operation != null;

        public bool MoveNext() => !operation.done;

        public void Reset()
        {
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public class AssetReference
    {
        private readonly GameObject prefab;

        public AssetReference(GameObject prefab) => this.prefab = prefab;

        // Completes on the next frame with a clone of the prefab.
        public AsyncOperationHandle<GameObject> InstantiateAsync()
        {
            var op = new AsyncOperation<GameObject>();
            Engine.nextFrame.Add(() =>
            {
                if (!op.cancelled)
                    op.Result = Object.Instantiate(prefab);
                op.done = !op.cancelled;
            });
            return new AsyncOperationHandle<GameObject> { operation = op };
        }
    }

    public static class Addressables
    {
        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.operation.cancelled = true;
    }
}
