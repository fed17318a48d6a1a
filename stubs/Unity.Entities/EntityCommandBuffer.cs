// Stand-in for Unity.Entities.EntityCommandBuffer: records entity changes and applies them in order on Playback; entities it creates are placeholders until then.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    public struct EntityCommandBuffer : IDisposable
    {
        private sealed class Data
        {
            public readonly List<Action<Player>> commands = new List<Action<Player>>();
            public int created;
            public bool disposed;
        }

        /// <summary>One playback: the manager and the real entities behind the placeholders.</summary>
        private sealed class Player
        {
            public EntityManager manager;
            public readonly Dictionary<int, Entity> created = new Dictionary<int, Entity>();

            public Entity Resolve(Entity entity) => entity.Index < 0 ? created[entity.Index] : entity;
        }

        private Data m_Data;

        public EntityCommandBuffer(Allocator label)
        {
            m_Data = new Data();
        }

        public Entity CreateEntity()
        {
            Entity placeholder = NextPlaceholder();
            Record(p => p.created[placeholder.Index] = p.manager.CreateEntity());
            return placeholder;
        }

        public Entity Instantiate(Entity e)
        {
            Entity placeholder = NextPlaceholder();
            Record(p => p.created[placeholder.Index] = p.manager.Instantiate(p.Resolve(e)));
            return placeholder;
        }

        public void AddComponent<T>(Entity e, T component) where T : struct, IComponentData =>
            Record(p => p.manager.AddComponentData(p.Resolve(e), component));

        public void RemoveComponent<T>(Entity e) where T : struct => Record(p => p.manager.RemoveComponent<T>(p.Resolve(e)));

        /// <summary>Applies the recorded commands to the manager's world, in the order they were recorded.</summary>
        public void Playback(EntityManager mgr)
        {
            var player = new Player { manager = mgr };
            foreach (Action<Player> command in Live().commands.ToArray())
            {
                command(player);
            }
        }

        public void Dispose()
        {
            if (m_Data != null) m_Data.disposed = true;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter(this);

        private Data Live() => m_Data != null && !m_Data.disposed ? m_Data : throw new ObjectDisposedException("The EntityCommandBuffer was disposed.");

        private void Record(Action<Player> command) => Live().commands.Add(command);

        private Entity NextPlaceholder() => new Entity { Index = -(++Live().created), Version = -1 };

        /// <summary>Records into the same buffer from a job; the sort key is kept only for the signature (jobs run in order here).</summary>
        public struct ParallelWriter
        {
            private EntityCommandBuffer m_Buffer;

            internal ParallelWriter(EntityCommandBuffer buffer)
            {
                m_Buffer = buffer;
            }

            public void RemoveComponent<T>(int sortKey, Entity e) where T : struct => m_Buffer.RemoveComponent<T>(e);
        }
    }
}
