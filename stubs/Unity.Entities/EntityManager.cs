// Stand-in for Unity.Entities.EntityManager: creates, copies and destroys entities and reads and writes their components in its world's store.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public struct EntityManager
    {
        internal readonly EntityStore m_Store;

        internal EntityManager(EntityStore store)
        {
            m_Store = store;
        }

        public Entity CreateEntity(params ComponentType[] types) => m_Store.Create(m_Store.GetArchetype(types.Select(t => t.m_Type)));

        /// <summary>A copy of the entity with all its components (a prefab's copy loses the Prefab tag).</summary>
        public Entity Instantiate(Entity srcEntity) => m_Store.Instantiate(srcEntity);

        public void DestroyEntity(Entity entity) => m_Store.Destroy(entity);

        public void DestroyEntity(NativeArray<Entity> entities)
        {
            foreach (Entity entity in entities)
            {
                m_Store.Destroy(entity);
            }
        }

        public void DestroyEntity(EntityQuery query)
        {
            using (NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp))
            {
                DestroyEntity(entities);
            }
        }

        public bool Exists(Entity entity) => m_Store.Exists(entity);

        public bool HasComponent<T>(Entity entity) => m_Store.Has(entity, typeof(T));

        public bool AddComponent<T>(Entity entity) => m_Store.Add(entity, typeof(T));

        /// <summary>Adds the component if missing and sets its value.</summary>
        public bool AddComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            bool added = m_Store.Add(entity, typeof(T));
            SetComponentData(entity, componentData);
            return added;
        }

        public bool RemoveComponent<T>(Entity entity) => m_Store.Remove(entity, typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData
        {
            T[] column = m_Store.Column<T>(entity, typeof(T), out int row);
            return column[row];
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            T[] column = m_Store.Column<T>(entity, typeof(T), out int row);
            column[row] = componentData;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            m_Store.Add(entity, typeof(T));
            return GetBuffer<T>(entity);
        }

        /// <summary>
        /// isReadOnly is ignored in this stub, so the returned buffer can always be written. In
        /// Unity, writing to a buffer fetched as read-only throws while collection safety checks
        /// are on.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct, IBufferElementData
        {
            List<T>[] column = m_Store.Column<List<T>>(entity, typeof(T), out int row);
            return new DynamicBuffer<T>(column[row]);
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) => new EntityQuery(m_Store, requiredComponents);
    }
}
