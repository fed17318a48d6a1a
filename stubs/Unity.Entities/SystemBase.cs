// Stand-in for Unity.Entities' managed systems: SystemBase (created once in a world, updated by its group each frame when its queries allow), the system groups and the attributes that place them.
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
        public bool OrderLast { get; set; }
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

        public World World { get; private set; }

        public EntityManager EntityManager => World.EntityManager;

        /// <summary>The system's job dependency; jobs run inline here, so it is always complete.</summary>
        protected internal JobHandle Dependency { get; set; }

        internal void Create(World world)
        {
            World = world;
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

        /// <summary>Runs OnUpdate unless the system has [RequireMatchingQueriesForUpdate] and none of its queries matches.</summary>
        public void Update()
        {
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

        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) where T : struct, IComponentData => default;

        public EntityTypeHandle GetEntityTypeHandle() => default;
    }

    /// <summary>A system that updates its member systems in order of their type names, OrderLast ones last.</summary>
    public abstract class ComponentSystemGroup : SystemBase
    {
        private readonly List<SystemBase> m_Systems = new List<SystemBase>();

        internal void AddSystemToUpdateList(SystemBase system) => m_Systems.Add(system);

        internal void SortSystems()
        {
            var members = m_Systems.OrderBy(s => s.GetType().FullName, StringComparer.Ordinal).ToList();
            m_Systems.Clear();
            m_Systems.AddRange(members.Where(s => Placement(s)?.OrderLast != true));
            m_Systems.AddRange(members.Where(s => Placement(s)?.OrderLast == true));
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

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }
}
