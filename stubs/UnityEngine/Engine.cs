// Stand-in for the Unity engine: the object registry and the frame loop behind the game's scripts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own host API (not part of Unity): a host or a test boots the engine on a
    /// scene and steps it frame by frame.
    /// </summary>
    public static partial class EngineHost
    {
        static readonly HashSet<Assembly> initialized = new HashSet<Assembly>();

        /// <summary>Exceptions that scripts threw; the loop logs them and goes on, as Unity does.</summary>
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        /// <summary>Set once the game has called <see cref="Application.Quit"/>.</summary>
        public static bool QuitRequested { get; internal set; }

        public static string PersistentDataPath
        {
            get => Application.persistentDataPath;
            set => Application.persistentDataPath = value;
        }

        /// <summary>
        /// Ends whatever ran before and loads <paramref name="firstScene"/>. The game's start-up
        /// methods run once, at the first boot that finds their assembly loaded.
        /// </summary>
        public static void Boot(string firstScene)
        {
            Engine.DestroyAll();
            Engine.pendingScene = null;
            Time.Reset();
            ResetInput();
            UIElements.VisualElementScheduler.queue.Clear();
            QuitRequested = false;
            Exceptions.Clear();
            List<Assembly> fresh = GameAssemblies().Where(initialized.Add).ToList();
            RunInitializers(fresh, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(firstScene);
            RunInitializers(fresh, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame: Start, Update, LateUpdate, then the frame's destroys and a pending scene load.</summary>
        public static void Step(float unscaledSeconds)
        {
            // This frame sends no FixedUpdate, which Unity's player loop sends at a fixed rate
            // before Update.
            Time.Advance(unscaledSeconds);
            NextInputFrame();
            foreach (MonoBehaviour behaviour in Engine.Ordered())
                if (behaviour.live && !behaviour.started)
                {
                    behaviour.started = true;
                    Engine.Send(behaviour, "Start");
                }
            foreach (MonoBehaviour behaviour in Engine.Ordered())
                if (behaviour.live && behaviour.started)
                    Engine.Send(behaviour, "Update");
            UIElements.VisualElementScheduler.RunDue();
            foreach (MonoBehaviour behaviour in Engine.Ordered())
                if (behaviour.live && behaviour.started)
                    Engine.Send(behaviour, "LateUpdate");
            Engine.FlushDestroys();
            if (Engine.pendingScene != null)
            {
                string scene = Engine.pendingScene;
                Engine.pendingScene = null;
                SceneManager.Load(scene);
            }
        }

        /// <summary>The game's assemblies are the ones built against the engine.</summary>
        static IEnumerable<Assembly> GameAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(assembly =>
            assembly.GetReferencedAssemblies().Any(reference => reference.Name == typeof(EngineHost).Assembly.GetName().Name));

        static void RunInitializers(List<Assembly> assemblies, RuntimeInitializeLoadType loadType)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == loadType)
                            method.Invoke(null, null);
            }
        }
    }

    static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly HashSet<Object> dying = new HashSet<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int created;
        internal static string pendingScene;

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int OrderOf(MonoBehaviour behaviour)
        {
            Type type = behaviour.GetType();
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        /// <summary>
        /// Scripts with equal execution order run in creation order here, an order Unity does not
        /// promise.
        /// </summary>
        static List<MonoBehaviour> Sorted(IEnumerable<MonoBehaviour> list) =>
            list.OrderBy(OrderOf).ThenBy(b => b.creationIndex).ToList();

        internal static List<MonoBehaviour> Ordered() => Sorted(behaviours);

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            if (behaviour.destroyed)
                return;
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e)
            {
                EngineHost.Exceptions.Add(e.InnerException);
                Debug.LogError(e.InnerException);
            }
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviour.creationIndex = ++created;
            behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy)
                Wake(behaviour);
        }

        static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.gameObject.activeInHierarchy || behaviour.destroyed)
                return;
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.live && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.live = true;
                Send(behaviour, "OnEnable");
            }
        }

        static void Sleep(MonoBehaviour behaviour)
        {
            if (!behaviour.live)
                return;
            behaviour.live = false;
            Send(behaviour, "OnDisable");
        }

        static List<MonoBehaviour> BehavioursUnder(GameObject root)
        {
            var found = new List<MonoBehaviour>();
            void Walk(Transform node)
            {
                foreach (Component component in node.gameObject.components)
                    if (component is MonoBehaviour behaviour)
                        found.Add(behaviour);
                for (int i = 0; i < node.childCount; i++)
                    Walk(node.GetChild(i));
            }
            Walk(root.transform);
            return found;
        }

        /// <summary>Awake and OnEnable, or OnDisable, for the scripts whose object changed state.</summary>
        internal static void ActivityChanged(GameObject root, bool nowActive)
        {
            foreach (MonoBehaviour behaviour in Sorted(BehavioursUnder(root)))
                if (nowActive)
                    Wake(behaviour);
                else
                    Sleep(behaviour);
        }

        internal static void EnabledChanged(MonoBehaviour behaviour)
        {
            if (behaviour.enabled)
                Wake(behaviour);
            else
                Sleep(behaviour);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!doomed.Contains(obj))
                doomed.Add(obj);
        }

        internal static void FlushDestroys()
        {
            while (doomed.Count > 0)
            {
                Object obj = doomed[0];
                doomed.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed || !dying.Add(obj))
                return;
            try
            {
                switch (obj)
                {
                    case GameObject gameObject:
                        List<MonoBehaviour> scripts = BehavioursUnder(gameObject);
                        foreach (MonoBehaviour behaviour in scripts)
                            Sleep(behaviour);
                        foreach (MonoBehaviour behaviour in scripts)
                            if (behaviour.awoken)
                                Send(behaviour, "OnDestroy");
                        gameObject.transform.Detach();
                        MarkDestroyed(gameObject.transform);
                        break;
                    // Destroying a Transform on its own silently does nothing here, while Unity
                    // refuses it with a logged error.
                    case Transform:
                        return;
                    case Component component:
                        if (component is MonoBehaviour script)
                        {
                            Sleep(script);
                            if (script.awoken)
                                Send(script, "OnDestroy");
                            behaviours.Remove(script);
                        }
                        component.gameObject.components.Remove(component);
                        component.destroyed = true;
                        break;
                    default:
                        obj.destroyed = true;
                        break;
                }
            }
            finally
            {
                dying.Remove(obj);
            }
        }

        static void MarkDestroyed(Transform node)
        {
            for (int i = 0; i < node.childCount; i++)
                MarkDestroyed(node.GetChild(i));
            foreach (Component component in node.gameObject.components)
            {
                component.destroyed = true;
                if (component is MonoBehaviour behaviour)
                    behaviours.Remove(behaviour);
            }
            node.gameObject.destroyed = true;
            Objects.Remove(node.gameObject);
        }

        /// <summary>Every object of the scene goes, at once.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject gameObject in Objects.ToArray())
                if (gameObject && gameObject.transform.parent == null)
                    DestroyNow(gameObject);
            doomed.Clear();
        }
    }
}
