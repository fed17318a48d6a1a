// Stand-in for the Unity player's engine core: the objects that exist, their lifecycle (Awake, OnEnable, Start, Update,
// LateUpdate, OnGUI, OnDisable, OnDestroy), Destroy at the end of the frame, scenes and their builders, and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Runtime
    {
        /// <summary>A frame is 1/60 s of unscaled time.</summary>
        public const float FrameSeconds = 1f / 60f;

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float time)> s_DestroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<string, Action> s_SceneBuilders = new Dictionary<string, Action>();
        private static readonly Dictionary<string, Object> s_Resources = new Dictionary<string, Object>();
        private static List<GameObject> s_Loading;
        private static string s_PendingScene;
        private static Scene s_ActiveScene;
        private static int s_NextSceneHandle = 1;
        private static bool s_BehavioursDirty;

        /// <summary>Scene that holds DontDestroyOnLoad objects.</summary>
        internal static readonly Scene DontDestroyScene = new Scene(-1, "DontDestroyOnLoad");

        /// <summary>Scene that holds prefabs: never unloaded, never woken, hidden from Find and from the screen.</summary>
        internal static readonly Scene AssetScene = new Scene(-2, "Assets");

        /// <summary>Where Debug.Log and the screen dump write.</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>Set by Application.Quit; the player loop ends.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs once a frame after Update and the coroutines (the ECS world's systems).</summary>
        public static event Action UpdateSystems;

        /// <summary>Runs once a frame around OnGUI (IMGUI's frame).</summary>
        public static event Action BeginGUI;
        public static event Action EndGUI;

        /// <summary>Runs at the start of each frame (the device stand-ins).</summary>
        public static event Action BeginFrame;

        /// <summary>Runs when Reset clears the world (each stand-in drops its static state).</summary>
        public static event Action Cleared;

        public static Scene ActiveScene => s_ActiveScene;

        public static void RegisterScene(string name, Action build) => s_SceneBuilders[name] = build;

        /// <summary>What Resources.Load returns for a path.</summary>
        public static void RegisterResource(string path, Object asset) => s_Resources[path] = asset;

        internal static Object LoadResource(string path) => path != null && s_Resources.TryGetValue(path, out Object asset) ? asset : null;

        internal static IEnumerable<Object> AllResources => s_Resources.Values;

        /// <summary>A GameObject that holds prefabs: inactive, kept across scenes, never found or shown.</summary>
        public static GameObject CreatePrefabHolder(string name)
        {
            var holder = new GameObject(name);
            holder.m_ActiveSelf = false;
            holder.m_Scene = AssetScene;
            return holder;
        }

        // ----- objects -----

        internal static void RegisterGameObject(GameObject go)
        {
            go.m_Scene = s_ActiveScene;
            s_GameObjects.Add(go);
            s_Loading?.Add(go);
        }

        internal static void RegisterScriptableObject(ScriptableObject so)
        {
            s_ScriptableObjects.Add(so);
            so.m_Awoken = true;
            Magic.Call(so, "Awake");
            Magic.Call(so, "OnEnable");
        }

        internal static Scene SceneOf(GameObject go) => go.transform.root.m_GameObject.m_Scene;

        internal static bool IsAsset(GameObject go) => SceneOf(go).handle == AssetScene.handle;

        internal static void MoveToScene(GameObject go, GameObject newParent) => go.m_Scene = newParent.m_Scene;

        /// <summary>Every GameObject of the loaded scenes (not prefabs), in creation order.</summary>
        internal static IEnumerable<GameObject> SceneGameObjects(bool includeInactive)
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || IsAsset(go)) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return go;
            }
        }

        /// <summary>The root objects of the loaded scenes in hierarchy order (the order the screen lists them).</summary>
        public static List<GameObject> RootGameObjects()
        {
            return s_GameObjects.Where(go => !go.m_Destroyed && go.transform.m_Parent == null && !IsAsset(go)).ToList();
        }

        internal static int RootSiblingIndex(GameObject go) => RootGameObjects().IndexOf(go);

        internal static void SetRootSiblingIndex(GameObject go, int index)
        {
            List<GameObject> roots = RootGameObjects();
            roots.Remove(go);
            index = Mathf.Clamp(index, 0, roots.Count);
            GameObject before = index < roots.Count ? roots[index] : null;
            s_GameObjects.Remove(go);
            s_GameObjects.Insert(before != null ? s_GameObjects.IndexOf(before) : s_GameObjects.Count, go);
        }

        internal static List<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object))
            {
                foreach (ScriptableObject so in s_ScriptableObjects)
                {
                    if (so is T t && !so.m_Destroyed) result.Add(t);
                }
            }
            foreach (GameObject go in SceneGameObjects(includeInactive))
            {
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed) result.Add(t);
                }
            }
            return result;
        }

        /// <summary>Resources.FindObjectsOfTypeAll: every live object of the type, prefabs and assets included.</summary>
        internal static List<T> FindAllObjects<T>() where T : Object
        {
            var result = new List<T>();
            foreach (ScriptableObject so in s_ScriptableObjects)
            {
                if (so is T t && !so.m_Destroyed) result.Add(t);
            }
            foreach (Object asset in s_Resources.Values)
            {
                if (asset is T t && !(asset is ScriptableObject) && !asset.m_Destroyed && !result.Contains(t)) result.Add(t);
            }
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed) result.Add(t);
                }
            }
            return result;
        }

        // ----- components and the lifecycle -----

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform))
            {
                if (go.transform is RectTransform existing) return existing;
                return ReplaceTransform(go);
            }
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError($"AddComponent asking for invalid type {type.Name}");
                return null;
            }
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && go.GetComponent(needed) == null && !needed.IsAbstract) AddComponent(go, needed);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = go;
            go.m_Components.Add(component);
            if (component is MonoBehaviour mb) AddBehaviour(mb);
            if (s_Loading == null && go.activeInHierarchy && !IsAsset(go)) Wake(component);
            return component;
        }

        private static RectTransform ReplaceTransform(GameObject go)
        {
            Transform old = go.transform;
            var rect = new RectTransform { m_GameObject = go };
            rect.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int index = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[index] = rect;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rect;
                rect.m_Children.Add(child);
            }
            rect.localPosition = old.localPosition;
            rect.localRotation = old.localRotation;
            rect.localScale = old.localScale;
            go.m_Components[go.m_Components.IndexOf(old)] = rect;
            go.m_Transform = rect;
            return rect;
        }

        internal static void AddBehaviour(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
            s_BehavioursDirty = true;
        }

        /// <summary>Awake (once) and OnEnable for one component on an active object.</summary>
        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour mb) || mb.m_Destroyed || !mb.gameObject.activeInHierarchy) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Magic.Call(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Magic.Call(mb, "OnEnable");
            }
        }

        /// <summary>An object became active in the hierarchy: wake every component below it that is now active.</summary>
        internal static void Activate(GameObject root)
        {
            if (s_Loading != null || IsAsset(root) || !root.activeInHierarchy) return;
            foreach (Component c in root.m_Components.ToArray()) Wake(c);
            foreach (Transform child in root.transform.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf) Activate(child.m_GameObject);
            }
        }

        /// <summary>An object became inactive: OnDisable for what was enabled, and its coroutines stop.</summary>
        internal static void Deactivate(GameObject root)
        {
            foreach (Component c in root.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Coroutines.StopAll(mb);
                    if (mb.m_OnEnableCalled)
                    {
                        mb.m_OnEnableCalled = false;
                        Magic.Call(mb, "OnDisable");
                    }
                }
            }
            foreach (Transform child in root.transform.m_Children.ToArray()) Deactivate(child.m_GameObject);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mb) || s_Loading != null) return;
            if (mb.m_Enabled) Wake(mb);
            else if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Magic.Call(mb, "OnDisable");
            }
        }

        // ----- destruction -----

        internal static void Destroy(Object obj, float delay)
        {
            if (Object.IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            s_DestroyQueue.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    Magic.Call(so, "OnDisable");
                    Magic.Call(so, "OnDestroy");
                    so.m_Destroyed = true;
                    s_ScriptableObjects.Remove(so);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy) Deactivate(go);
            DestroyHierarchy(go);
            Transform parent = go.transform.m_Parent;
            parent?.m_Children.Remove(go.transform);
        }

        private static void DestroyHierarchy(GameObject go)
        {
            foreach (Transform child in go.transform.m_Children.ToArray()) DestroyHierarchy(child.m_GameObject);
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Coroutines.StopAll(mb);
                    if (mb.m_Awoken) Magic.Call(mb, "OnDestroy");
                    s_BehavioursDirty = true;
                }
                c.m_Destroyed = true;
            }
            go.m_Destroyed = true;
            s_GameObjects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Magic.Call(mb, "OnDisable");
                }
                if (mb.m_Awoken) Magic.Call(mb, "OnDestroy");
                s_BehavioursDirty = true;
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }

        private static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0) return;
            float now = Time.time;
            var due = s_DestroyQueue.Where(d => d.time <= now).ToList();
            s_DestroyQueue.RemoveAll(d => d.time <= now);
            foreach ((Object target, float _) in due) DestroyNow(target);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.m_GameObject.m_Scene = DontDestroyScene;
        }

        // ----- scenes -----

        internal static void RequestScene(string name)
        {
            if (!s_SceneBuilders.ContainsKey(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            s_PendingScene = name;
        }

        internal static bool IsLoadPending => s_PendingScene != null;

        /// <summary>Loads a scene now: unloads the active scene's objects, runs the builder, then wakes what it made.</summary>
        public static void LoadSceneNow(string name)
        {
            s_PendingScene = null;
            Scene old = s_ActiveScene;
            if (old.IsValid())
            {
                foreach (GameObject go in s_GameObjects.ToArray())
                {
                    if (!go.m_Destroyed && go.transform.m_Parent == null && go.m_Scene.handle == old.handle) DestroyGameObject(go);
                }
            }
            s_DestroyQueue.RemoveAll(d => Object.IsNull(d.target));
            var scene = new Scene(s_NextSceneHandle++, name);
            s_ActiveScene = scene;
            Time.OnSceneLoaded();
            s_Loading = new List<GameObject>();
            try
            {
                s_SceneBuilders[name]();
            }
            finally
            {
                List<GameObject> created = s_Loading;
                s_Loading = null;
                foreach (GameObject go in created)
                {
                    if (!go.m_Destroyed && go.transform.m_Parent == null) Activate(go);
                }
            }
        }

        // ----- the player -----

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies for one load type.</summary>
        public static void RunInitializers(IEnumerable<Assembly> assemblies, params RuntimeInitializeLoadType[] loadTypes)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null || Array.IndexOf(loadTypes, attribute.loadType) < 0) continue;
                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        /// <summary>Starts the player: the initializers around the first scene's load.</summary>
        public static void Boot(string firstScene, params Assembly[] gameAssemblies)
        {
            // All four early load types run in a single pass, ordered by assembly, then type, then
            // method. So a BeforeSceneLoad method can run before a SubsystemRegistration method
            // declared further on, whereas Unity runs each load type as its own phase.
            RunInitializers(gameAssemblies, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadSceneNow(firstScene);
            RunInitializers(gameAssemblies, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame of the player loop.</summary>
        public static void Step()
        {
            Time.Advance();
            Device.OnBeginFrame();
            BeginFrame?.Invoke();
            RunStarts();
            // This loop calls no FixedUpdate and steps no physics, unlike Unity, which runs
            // FixedUpdate zero or more times each frame before Update.
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.m_Started && mb.isActiveAndEnabled) Magic.Call(mb, "Update");
            }
            Coroutines.Tick(false);
            UpdateSystems?.Invoke();
            RunStarts();
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.m_Started && mb.isActiveAndEnabled) Magic.Call(mb, "LateUpdate");
            }
            BeginGUI?.Invoke();
            foreach (MonoBehaviour mb in Ordered())
            {
                // OnGUI is called once per frame here, where Unity calls it at least twice a frame
                // (layout and repaint) and again for each input event.
                if (mb.isActiveAndEnabled) Magic.Call(mb, "OnGUI");
            }
            EndGUI?.Invoke();
            Coroutines.Tick(true);
            ProcessDestroyQueue();
            if (s_PendingScene != null) LoadSceneNow(s_PendingScene);
        }

        /// <summary>Frames for that long (1/60 s of unscaled time each).</summary>
        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
            for (int i = 0; i < frames && !QuitRequested; i++) Step();
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (mb.m_Started || !mb.m_Awoken || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                object result = Magic.Call(mb, "Start");
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
        }

        private static MonoBehaviour[] s_Ordered = new MonoBehaviour[0];

        private static MonoBehaviour[] Ordered()
        {
            if (s_BehavioursDirty)
            {
                s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
                // Only the DefaultExecutionOrder attribute sets the order here; Unity also applies
                // the project's Script Execution Order settings. Behaviours with equal order keep
                // the order in which they were added.
                s_Ordered = s_Behaviours.Select((mb, index) => (mb, index))
                    .OrderBy(p => Magic.ExecutionOrder(p.mb.GetType())).ThenBy(p => p.index)
                    .Select(p => p.mb).ToArray();
                s_BehavioursDirty = false;
            }
            return s_Ordered;
        }

        /// <summary>Application.Quit: OnApplicationQuit on the live behaviours, PlayerPrefs saved.</summary>
        internal static void Quit()
        {
            if (QuitRequested) return;
            // Setting the flag is all that stops play: Step still runs frames when called, and
            // only Wait checks it. No object is destroyed, so no OnDisable or OnDestroy follows,
            // unlike a Unity player, which shuts down.
            QuitRequested = true;
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!mb.m_Destroyed) Magic.Call(mb, "OnApplicationQuit");
            }
            PlayerPrefs.Save();
        }

        /// <summary>Destroys everything and forgets scenes, resources and time (each test starts from this).</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyGameObject(go);
            }
            foreach (ScriptableObject so in s_ScriptableObjects.ToArray()) DestroyNow(so);
            s_GameObjects.Clear();
            s_ScriptableObjects.Clear();
            s_Behaviours.Clear();
            s_Ordered = new MonoBehaviour[0];
            s_DestroyQueue.Clear();
            s_SceneBuilders.Clear();
            s_Resources.Clear();
            s_PendingScene = null;
            s_ActiveScene = default;
            s_Loading = null;
            QuitRequested = false;
            Coroutines.Clear();
            Time.Reset();
            PlayerPrefs.Unload();
            Device.Clear();
            Cleared?.Invoke();
        }
    }

    /// <summary>Unity's "magic" methods, found by name on a script's type and its bases, whatever their access.</summary>
    internal static class Magic
    {
        private static readonly Dictionary<(Type, string), Func<object, object>> s_Methods = new Dictionary<(Type, string), Func<object, object>>();
        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        internal static object Call(object target, string name)
        {
            Func<object, object> method = Find(target.GetType(), name);
            if (method == null) return null;
            try
            {
                return method(target);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        internal static bool Has(Type type, string name) => Find(type, name) != null;

        private static Func<object, object> Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out Func<object, object> cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Func<object, object> compiled = null;
            if (found != null)
            {
                ParameterExpression p = Expression.Parameter(typeof(object));
                Expression call = Expression.Call(Expression.Convert(p, found.DeclaringType), found);
                Expression body = found.ReturnType == typeof(void)
                    ? Expression.Block(call, Expression.Constant(null))
                    : Expression.Convert(call, typeof(object));
                compiled = Expression.Lambda<Func<object, object>>(body, p).Compile();
            }
            s_Methods[(type, name)] = compiled;
            return compiled;
        }

        internal static int ExecutionOrder(Type type)
        {
            if (s_Order.TryGetValue(type, out int order)) return order;
            var attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            order = attribute?.order ?? 0;
            s_Order[type] = order;
            return order;
        }
    }
}
