// Stand-in for the Unity engine (UnityEngine.CoreModule): objects, components, coroutines and scene
// loading, enough for the plugin's code to run. PlayerLoop.Frame is the host's frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    /// <summary>
    /// In this stub, DontDestroyOnLoad on a component does nothing. Unity would keep that
    /// component's GameObject, provided it is a root object.
    /// </summary>
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object x, Object y) =>
            IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static void Destroy(Object obj)
        {
            // This stub destroys the object at once, so it compares equal to null and its
            // OnDestroy has run before Destroy returns. Unity delays the actual destruction until
            // after the current Update loop.
            if (obj != null)
                obj.Kill();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go)
                go.ownScene = SceneManager.KeptScene;
        }

        internal virtual void Kill() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        internal Scene ownScene = SceneManager.GetActiveScene();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        public GameObject parent { get; set; }

        public Scene scene => parent is null ? ownScene : parent.scene;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal override void Kill()
        {
            foreach (GameObject child in All.Where(o => ReferenceEquals(o.parent, this)).ToArray())
                child.Kill();
            foreach (Component component in components)
                component.Kill();
            All.Remove(this);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name => gameObject.name;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (GameObject go = gameObject; !(go is null); go = go.parent)
            {
                T found = go.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        /// <summary>Calls a Unity message such as Awake or OnDestroy, public or private, if the class has it.</summary>
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);

        internal override void Kill()
        {
            Call("OnDestroy");
            base.Kill();
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
    }

    /// <summary>Stand-in for Unity's player loop: the host's part calls Frame once per frame.</summary>
    public static class PlayerLoop
    {
        private static List<(MonoBehaviour owner, IEnumerator routine)> routines =
            new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>Runs the first step at once; the rest run one a frame while the owner lives.</summary>
        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
                routines.Add((owner, routine));
        }

        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                var running = routines;
                routines = new List<(MonoBehaviour, IEnumerator)>();
                foreach (var (owner, routine) in running)
                {
                    if ((owner is null || owner != null) && routine.MoveNext())
                        routines.Add((owner, routine));
                }
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public class AssetBundle : Object
    {
        private readonly string[] scenePaths;

        internal AssetBundle(string[] scenePaths)
        {
            this.scenePaths = scenePaths;
        }

        public string[] GetAllScenePaths() => scenePaths;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        public int handle { get; }

        public static bool operator ==(Scene x, Scene y) => x.handle == y.handle;
        public static bool operator !=(Scene x, Scene y) => x.handle != y.handle;
        public override bool Equals(object other) => other is Scene scene && handle == scene.handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly Scene KeptScene = new Scene("DontDestroyOnLoad", -1);
        private static int lastHandle = 1;
        private static Scene active = new Scene("Start", lastHandle);

        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => active;

        /// <summary>Replaces the active scene: the old one's objects are destroyed, all but those kept across loads.</summary>
        public static void LoadScene(string sceneName)
        {
            // This stub swaps the active scene and destroys the old scene's objects within the
            // call. Unity's LoadScene finishes the load on the next frame.
            Scene old = active;
            active = new Scene(sceneName, ++lastHandle);
            foreach (GameObject go in GameObject.All.Where(o => o.scene == old).ToArray())
                Object.Destroy(go);
            sceneUnloaded?.Invoke(old);
        }
    }
}
