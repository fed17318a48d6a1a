// Stand-in for Unity.Entities' managed systems: SystemBase (created once in a world, updated by its group each frame when its queries allow), SystemState and the ordering attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType)
        {
            GroupType = groupType;
        }

        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType)
        {
            SystemType = systemType;
        }

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public UpdateAfterAttribute(Type systemType)
        {
            SystemType = systemType;
        }

        public Type SystemType { get; }
    }

    /// <summary>The system runs only while one of its GetEntityQuery queries matches an entity.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class RequireMatchingQueriesForUpdateAttribute : Attribute
    {
    }

    /// <summary>The default world does not create the system.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class DisableAutoCreationAttribute : Attribute
    {
    }

    public abstract class SystemBase
    {
        private readonly List<EntityQuery> m_Queries = new List<EntityQuery>();
        private readonly List<EntityQuery> m_Required = new List<EntityQuery>();
        private SystemState m_State;

        public World World { get; private set; }

        public EntityManager EntityManager => World.EntityManager;

        public bool Enabled { get; set; } = true;

        /// <summary>The system's job dependency; jobs run inline here, so it is always complete.</summary>
        protected internal JobHandle Dependency { get; set; }

        public ref SystemState CheckedStateRef => ref m_State;

        internal void Create(World world)
        {
            World = world;
            m_State = new SystemState(this);
            OnCreate();
        }

        internal void Destroy() => OnDestroy();

        protected virtual void OnCreate()
        {
        }

        protected abstract void OnUpdate();

        protected virtual void OnDestroy()
        {
        }

        /// <summary>Runs OnUpdate if the system is enabled, its RequireForUpdate queries all match and (with [RequireMatchingQueriesForUpdate]) one of its queries does.</summary>
        public void Update()
        {
            if (!Enabled || m_Required.Any(q => q.IsEmpty)) return;
            if (m_Queries.Count > 0 && m_Queries.All(q => q.IsEmpty) &&
                GetType().GetCustomAttribute<RequireMatchingQueriesForUpdateAttribute>() != null) return;
            OnUpdate();
        }

        protected internal EntityQuery GetEntityQuery(params ComponentType[] componentTypes)
        {
            EntityQuery query = EntityManager.CreateEntityQuery(componentTypes);
            m_Queries.Add(query);
            return query;
        }

        public void RequireForUpdate(EntityQuery query) => m_Required.Add(query);

        public void RequireForUpdate<T>() => m_Required.Add(EntityManager.CreateEntityQuery(typeof(T)));

        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) where T : struct, IComponentData => default;

        public EntityTypeHandle GetEntityTypeHandle() => default;
    }

    /// <summary>A system's state as the unmanaged API sees it.</summary>
    public struct SystemState
    {
        private readonly SystemBase m_System;

        internal SystemState(SystemBase system)
        {
            m_System = system;
        }

        public EntityManager EntityManager => m_System.EntityManager;

        public JobHandle Dependency
        {
            get => m_System.Dependency;
            set => m_System.Dependency = value;
        }
    }

    /// <summary>A system that updates its member systems in order: OrderFirst ones, then the rest sorted by UpdateBefore/UpdateAfter, then OrderLast ones.</summary>
    public abstract class ComponentSystemGroup : SystemBase
    {
        private readonly List<SystemBase> m_Systems = new List<SystemBase>();

        internal void AddSystemToUpdateList(SystemBase system) => m_Systems.Add(system);

        internal void SortSystems()
        {
            var members = m_Systems.OrderBy(s => s.GetType().FullName, StringComparer.Ordinal).ToList();
            m_Systems.Clear();
            m_Systems.AddRange(Sort(members.Where(s => Placement(s)?.OrderFirst == true).ToList()));
            m_Systems.AddRange(Sort(members.Where(s => Placement(s)?.OrderFirst != true && Placement(s)?.OrderLast != true).ToList()));
            m_Systems.AddRange(Sort(members.Where(s => Placement(s)?.OrderFirst != true && Placement(s)?.OrderLast == true).ToList()));
        }

        protected override void OnUpdate()
        {
            foreach (SystemBase system in m_Systems.ToArray())
            {
                try
                {
                    system.Update();
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }
        }

        private static UpdateInGroupAttribute Placement(SystemBase system) => system.GetType().GetCustomAttribute<UpdateInGroupAttribute>();

        /// <summary>Orders the systems so each runs after those it must follow, keeping the given order otherwise.</summary>
        private static List<SystemBase> Sort(List<SystemBase> systems)
        {
            var after = systems.ToDictionary(s => s, s => new HashSet<SystemBase>());
            foreach (SystemBase system in systems)
            {
                Type type = system.GetType();
                foreach (UpdateBeforeAttribute before in type.GetCustomAttributes<UpdateBeforeAttribute>())
                {
                    foreach (SystemBase other in systems.Where(o => o.GetType() == before.SystemType)) after[other].Add(system);
                }
                foreach (UpdateAfterAttribute later in type.GetCustomAttributes<UpdateAfterAttribute>())
                {
                    foreach (SystemBase other in systems.Where(o => o.GetType() == later.SystemType)) after[system].Add(other);
                }
            }
            var sorted = new List<SystemBase>();
            var pending = new List<SystemBase>(systems);
            while (pending.Count > 0)
            {
                SystemBase next = pending.FirstOrDefault(s => after[s].All(sorted.Contains)) ?? pending[0];
                sorted.Add(next);
                pending.Remove(next);
            }
            return sorted;
        }
    }

    public class SimulationSystemGroup : ComponentSystemGroup
    {
    }

    public class PresentationSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>Hands out command buffers and plays them back, in creation order, when it updates.</summary>
    public abstract class EntityCommandBufferSystem : SystemBase
    {
        private readonly List<EntityCommandBuffer> m_Pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            m_Pending.Add(buffer);
            return buffer;
        }

        public void AddJobHandleForProducer(JobHandle producerJob)
        {
        }

        protected override void OnUpdate()
        {
            EntityCommandBuffer[] buffers = m_Pending.ToArray();
            m_Pending.Clear();
            Exception first = null;
            foreach (EntityCommandBuffer buffer in buffers)
            {
                try
                {
                    buffer.Playback(EntityManager);
                }
                catch (Exception exception)
                {
                    first ??= exception;
                }
                buffer.Dispose();
            }
            if (first != null) throw first;
        }

        protected override void OnDestroy()
        {
            foreach (EntityCommandBuffer buffer in m_Pending)
            {
                buffer.Dispose();
            }
            m_Pending.Clear();
        }
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class BeginSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }
}
