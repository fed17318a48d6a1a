// Stand-in for Unity.Entities.World: an entity store and its systems; the default world is made on first use with every auto-created SystemBase of the loaded assemblies, updates them each frame (Runtime.UpdateSystems) and is disposed when the runtime is cleared.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace Unity.Entities
{
    public class World : IDisposable
    {
        private static World s_Default;
        private static readonly Action s_UpdateDefault = () => s_Default?.Update();

        private readonly List<SystemBase> m_Systems = new List<SystemBase>();
        private readonly List<ComponentSystemGroup> m_RootGroups = new List<ComponentSystemGroup>();

        static World()
        {
            Runtime.Cleared += () => s_Default?.Dispose();
        }

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager(new EntityStore());
            IsCreated = true;
        }

        /// <summary>The world the game's scripts use; made (with its systems) on first access.</summary>
        public static World DefaultGameObjectInjectionWorld
        {
            get
            {
                // Unity's getter only returns the world set at startup, which can be null; here
                // the first read builds the world, its systems and its per-frame update hook.
                if (s_Default == null)
                {
                    s_Default = new World("Default World");
                    Runtime.UpdateSystems += s_UpdateDefault;
                    s_Default.CreateDefaultSystems();
                }
                return s_Default;
            }
        }

        public string Name { get; }

        public bool IsCreated { get; private set; }

        public EntityManager EntityManager { get; }

        public T GetExistingSystemManaged<T>() where T : SystemBase => (T)GetExisting(typeof(T));

        public T GetOrCreateSystemManaged<T>() where T : SystemBase => (T)GetOrCreate(typeof(T));

        /// <summary>Updates the simulation, then the presentation systems.</summary>
        internal void Update()
        {
            // Only the simulation and presentation groups run; Unity's default world also has an
            // InitializationSystemGroup, which this stub never creates.
            foreach (ComponentSystemGroup group in m_RootGroups)
            {
                group.Update();
            }
        }

        public void Dispose()
        {
            // Disposing a world twice just returns here; Unity throws ArgumentException for a
            // world already disposed.
            if (!IsCreated) return;
            if (s_Default == this)
            {
                Runtime.UpdateSystems -= s_UpdateDefault;
                s_Default = null;
            }
            for (int i = m_Systems.Count - 1; i >= 0; i--)
            {
                try
                {
                    m_Systems[i].Destroy();
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }
            m_Systems.Clear();
            m_RootGroups.Clear();
            IsCreated = false;
        }

        private SystemBase GetExisting(Type type) => m_Systems.FirstOrDefault(s => s.GetType() == type);

        private SystemBase GetOrCreate(Type type)
        {
            SystemBase system = GetExisting(type);
            if (system == null)
            {
                system = (SystemBase)Activator.CreateInstance(type, true);
                m_Systems.Add(system);
                try
                {
                    system.Create(this);
                }
                catch
                {
                    m_Systems.Remove(system);
                    throw;
                }
            }
            return system;
        }

        /// <summary>Creates every non-abstract SystemBase without [DisableAutoCreation] and puts each in its group (SimulationSystemGroup by default).</summary>
        private void CreateDefaultSystems()
        {
            List<Type> types = LoadedTypes()
                .Where(t => typeof(SystemBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters &&
                            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null &&
                            t.GetCustomAttribute<DisableAutoCreationAttribute>() == null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToList();
            foreach (Type type in types)
            {
                try
                {
                    GetOrCreate(type);
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }
            var groups = new HashSet<ComponentSystemGroup>();
            foreach (Type type in types)
            {
                SystemBase system = GetExisting(type);
                if (system == null || system is SimulationSystemGroup || system is PresentationSystemGroup)
                {
                    continue;
                }
                Type groupType = type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(SimulationSystemGroup);
                if (GetExisting(groupType) is ComponentSystemGroup group)
                {
                    group.AddSystemToUpdateList(system);
                    groups.Add(group);
                }
            }
            foreach (ComponentSystemGroup group in groups)
            {
                group.SortSystems();
            }
            m_RootGroups.Add(GetOrCreateSystemManaged<SimulationSystemGroup>());
            m_RootGroups.Add(GetOrCreateSystemManaged<PresentationSystemGroup>());
        }

        /// <summary>The types of the loaded assemblies that can use this stand-in (it and those referencing it).</summary>
        internal static IEnumerable<Type> LoadedTypes()
        {
            Assembly self = typeof(World).Assembly;
            string selfName = self.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                if (assembly != self && assembly.GetReferencedAssemblies().All(n => n.Name != selfName)) continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types;
                }
                foreach (Type type in types)
                {
                    if (type != null) yield return type;
                }
            }
        }
    }
}
