/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, TMPro): a plain host
 * that lets the plug-in's code run outside Unity. Objects, components, messages (Awake, Update,
 * OnDestroy), coroutines, frames and game time behave as Unity runs them; there is no rendering.
 * Unity has no call to advance frames, so a host drives time through HostLoop.Run alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;
        internal bool dontDestroyOnLoad;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        static bool IsNull(Object o) => o is null || o.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // As in Unity, what a frame destroys is gone at the end of that frame.
            if (Engine.inFrame)
            {
                Engine.pendingDestroy.Add(obj);
                return;
            }
            // Outside a frame run by HostLoop.Run the object goes at once here, whereas Unity
            // always waits until the end of the current frame before destroying it.
            if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                Engine.Kill(c);
                return;
            }
            var go = obj as GameObject ?? ((Component)obj).gameObject;
            foreach (var component in go.components.ToArray())
                Engine.Kill(component);
            go.destroyed = true;
            Engine.objects.Remove(go);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.dontDestroyOnLoad = true;
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID gives no sorting here as it does in Unity;
        /// results follow the order in which objects were created and components added.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.objects.Where(go => go.activeSelf).SelectMany(go => go.components.OfType<T>()).ToArray();

        /// <summary>
        /// Copies a GameObject as Unity does: each component is made anew, so lists and other
        /// plain data start from the type's own defaults, and its values, strings and references to
        /// assets are copied. The copy is active, so its components wake.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.SetActive(false);
            foreach (var component in source.components)
            {
                var added = copy.AddComponent(component.GetType());
                for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (field.FieldType.IsValueType || value is string || (value is Object && value is not Component))
                            field.SetValue(added, value);
                    }
                }
            }
            copy.SetActive(true);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
        }

        public bool activeSelf => _active && !destroyed;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // Each activation sends Awake again to every component here, while Unity sends Awake
            // once in a component's life; OnEnable is never sent.
            if (value)
                foreach (var component in components.ToArray())
                    Engine.Wake(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is sent here; unlike Unity, Start and OnEnable never run.
            if (_active) Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        // This stand-in has no hierarchy of transforms, so an object's children are itself.
        public T GetComponentInChildren<T>(bool includeInactive) => includeInactive || activeSelf ? GetComponent<T>() : default;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject is null ? base.name : gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield at once, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            // On an inactive GameObject, Unity refuses the coroutine and logs an error; here the
            // first Step sees the inactive owner and simply marks it done.
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity leaves a new ScriptableObject's name empty; this stub names it after its type.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    // Unity waits real time here; in this stand-in game time and real time are one clock.
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int resumeFrame;
        internal double resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready => !done && Time.frameCount >= resumeFrame && Time.now >= resumeTime - 1e-6;

        /// <summary>
        /// Resumes the innermost routine; a yielded IEnumerator runs as a nested routine to its end
        /// before the outer one goes on.
        /// </summary>
        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                if (owner == null || !owner.gameObject.activeSelf)
                {
                    done = true;
                    return;
                }
                var routine = stack.Peek();
                if (!routine.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                switch (routine.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        resumeTime = Time.now + wait.seconds;
                        break;
                    case WaitForSecondsRealtime wait:
                        resumeTime = Time.now + wait.seconds;
                        break;
                    // Yielding a Coroutine falls here and waits one frame, whereas Unity waits for
                    // that coroutine to finish.
                    default:
                        resumeTime = Time.now;
                        break;
                }
                resumeFrame = Time.frameCount + 1;
                return;
            }
            done = true;
        }
    }

    /// <summary>The one call through which a host lets frames and game time pass.</summary>
    public static class HostLoop
    {
        public const float FrameTime = 0.02f;

        /// <summary>Runs frames of FrameTime until the given game time has passed.</summary>
        public static void Run(float seconds)
        {
            for (int frames = Math.Max(1, Mathf.RoundToInt(seconds / FrameTime)); frames > 0; frames--)
            {
                Time.frameCount++;
                Time.now += FrameTime;
                Engine.inFrame = true;
                foreach (var component in Engine.objects.Where(go => go.activeSelf).SelectMany(go => go.components).ToArray())
                {
                    if (component is Behaviour behaviour && behaviour.isActiveAndEnabled)
                        Engine.Send(component, "Update");
                }
                foreach (var coroutine in Engine.coroutines.ToArray())
                {
                    if (coroutine.Ready) coroutine.Step();
                }
                Engine.coroutines.RemoveAll(c => c.done);
                Engine.inFrame = false;
                Engine.pendingDestroy.ForEach(Object.Destroy);
                Engine.pendingDestroy.Clear();
            }
        }
    }

    static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static bool inFrame;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Wake(Component component) => Send(component, "Awake");

        internal static void Kill(Component component)
        {
            Send(component, "OnDestroy");
            component.destroyed = true;
        }

        /// <summary>Calls a message method as Unity does: the most derived one, of any access.</summary>
        internal static void Send(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = component.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public static class Time
    {
        internal static double now;
        public static int frameCount { get; internal set; }
        public static float time => (float)now;
    }

    public static class Random
    {
        static System.Random generator = new System.Random();

        /// <summary>
        /// Seeds feed System.Random, so a seed gives other values here than it gives in Unity.
        /// </summary>
        public static void InitState(int seed) => generator = new System.Random(seed);

        /// <summary>0 to 1, both ends included.</summary>
        public static float value => generator.Next(0, (1 << 24) + 1) / (float)(1 << 24);

        /// <summary>The maximum is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Abs(float f) => Math.Abs(f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        /// <summary>
        /// Only records the value; no state machine runs, so nothing follows from it.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "GameScene" };

        public static Scene GetActiveScene() => active;

        /// <summary>Destroys every object not kept by DontDestroyOnLoad and makes the scene active.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity loads the scene on the next frame and builds its objects; here the old objects
            // go now and the new scene has none.
            foreach (var go in Engine.objects.Where(o => !o.dontDestroyOnLoad).ToArray())
                Object.Destroy(go);
            active = new Scene { name = sceneName };
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
