/*
 * Stand-in for the Unity engine: objects, the GameObject/Component/Transform hierarchy, the
 * MonoBehaviour life cycle with coroutines, scenes, time, random numbers and JsonUtility. Only what
 * the plug-in and the start call. Application.RunFrame, found only here, runs one frame.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Emulates the engine on plain .NET: every GameObject joins a global list, and MonoBehaviours
    /// join a live list that RunFrame walks, calling Start once and then Update on active, enabled
    /// ones before stepping coroutines held as stacks of nested enumerators. Destroyed objects
    /// compare equal to null, and scenes are integer handles whose root objects UnloadScene
    /// destroys.
    /// </summary>
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int ids;
        private readonly int id = ++ids;
        internal bool destroyed;
        public string name { get; set; } = "";

        public int GetInstanceID() => id;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// Destruction is immediate here, children and components first, with OnDestroy on each
        /// behaviour; Unity defers Destroy to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject game)
            {
                foreach (Transform child in game.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in game.components.ToArray()) Destroy(component);
                game.transform.SetParent(null);
                GameObject.all.Remove(game);
                game.destroyed = true;
            }
            else if (obj is Component component && !component.destroyed)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
                if (component is MonoBehaviour behaviour)
                {
                    MonoBehaviour.live.Remove(behaviour);
                    behaviour.Call("OnDestroy");
                }
            }
        }

        /// <summary>Copies the object, its components and its children, and places it last under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new(original.name) { activeSelf = original.activeSelf, scene = parent.gameObject.scene };
            foreach (Component component in original.components)
                copy.Attach(component.Copy());
            foreach (Transform child in original.transform.children)
                Instantiate(child.gameObject, copy.transform);
            copy.transform.SetParent(parent);
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.all.Where(game => game.activeInHierarchy).SelectMany(game => game.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = [];
        internal readonly List<Component> components = [];
        public Transform transform { get; }
        public Scene scene { get; internal set; } = SceneManager.active;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            all.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true)!;
            Attach(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
        }

        public T? GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeSelf) return [];
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        internal Component Copy()
        {
            Component copy = (Component)MemberwiseClone();
            (copy as MonoBehaviour)?.Reset();
            return copy;
        }

        public T? GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = [];
        public Transform? parent { get; private set; }
        public Vector3 position { get; set; }

        public void SetParent(Transform? value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class MeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = [];
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> routines = [];
        private bool started;

        internal void Reset() => started = false;

        /// <summary>Calls the nearest Awake, Start, Update or OnDestroy of the class or its bases, as Unity does.</summary>
        internal void Call(string method)
        {
            for (Type? type = GetType(); type != null; type = type.BaseType)
                if (type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes) is { } found)
                {
                    found.Invoke(this, null);
                    return;
                }
        }

        public void StartCoroutine(IEnumerator routine)
        {
            Stack<IEnumerator> stack = new([routine]);
            if (Step(stack)) routines.Add((this, stack));
        }

        /// <summary>Runs the coroutine to its next yield; a yielded IEnumerator runs nested at once. False when it ended.</summary>
        private static bool Step(Stack<IEnumerator> stack)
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
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return false;
        }

        private static bool Waiting(IEnumerator top) =>
            top.Current is WaitForSecondsRealtime wait && Time.realtimeSinceStartupAsDouble < wait.until;

        /// <summary>One frame: Start then Update on each active behaviour, then each coroutine whose wait is over. Returns the coroutines still running.</summary>
        internal static int Frame()
        {
            var waiting = routines.ToArray();
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (behaviour.destroyed || !behaviour.isActiveAndEnabled) continue;
                try
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.Call("Start");
                    }
                    behaviour.Call("Update");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            foreach (var routine in waiting)
                if (routine.owner.destroyed || (!Waiting(routine.stack.Peek()) && !Step(routine.stack)))
                    routines.Remove(routine);
            return routines.Count;
        }
    }

    public sealed class WaitForFixedUpdate;

    public sealed class WaitForSecondsRealtime(float time)
    {
        internal readonly double until = Time.realtimeSinceStartupAsDouble + time;
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        private static readonly System.Random source = new();
        /// <summary>
        /// Ranges from 0 up to but not including 1 here; Unity's Random.value can also return 1.
        /// </summary>
        public static float value => (float)source.NextDouble();
        public static int Range(int min, int max) => source.Next(min, max);
    }

    public static class Physics
    {
        public static void SyncTransforms() { }
    }

    public static class Application
    {
        public static string temporaryCachePath { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "game-cache", Environment.ProcessId.ToString())).FullName;

        /// <summary>Found only in this stand-in: runs one frame and returns how many coroutines are still running.</summary>
        public static int RunFrame() => MonoBehaviour.Frame();
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new() { IncludeFields = true };

        /// <summary>
        /// System.Text.Json also writes public properties, which Unity's JsonUtility ignores.
        /// </summary>
        public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), options);

        public static T? FromJson<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException(e.Message, e);
            }
        }
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly record struct Scene(int handle)
    {
        public bool isLoaded => SceneManager.loaded.Contains(handle);
    }

    /// <summary>LoadScene makes a new scene that later GameObjects are created in; UnloadScene destroys its objects.</summary>
    public static class SceneManager
    {
        internal static readonly HashSet<int> loaded = [1];
        internal static Scene active = new(1);
        private static int count = 1;

        /// <summary>
        /// Makes the scene active at once and keeps the others loaded; Unity's LoadScene returns
        /// nothing, loads on the next frame and by default closes the open scenes.
        /// </summary>
        public static Scene LoadScene(string name)
        {
            active = new Scene(++count);
            loaded.Add(active.handle);
            return active;
        }

        public static void UnloadScene(Scene scene)
        {
            foreach (GameObject game in GameObject.all.Where(game => game.scene == scene && game.transform.parent == null).ToArray())
                Object.Destroy(game);
            loaded.Remove(scene.handle);
            if (active == scene) active = new(1);
        }
    }
}
