// Stand-in for Unity.Entities.EntityQuery and chunk iteration: a query matches the archetypes that have all its components (prefabs skipped unless asked for); each archetype is one chunk.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public struct EntityQuery : IDisposable
    {
        private readonly EntityStore m_Store;
        private readonly Type[] m_All;
        private readonly bool m_IncludePrefab;

        internal EntityQuery(EntityStore store, ComponentType[] types)
        {
            m_Store = store;
            m_All = types.Select(t => t.m_Type).ToArray();
            m_IncludePrefab = m_All.Contains(typeof(Prefab));
        }

        /// <summary>The matching archetypes that hold entities, in creation order: the query's chunks.</summary>
        internal List<Archetype> Chunks()
        {
            var chunks = new List<Archetype>();
            foreach (Archetype archetype in m_Store.archetypes)
            {
                if (archetype.count == 0 || (!m_IncludePrefab && archetype.typeSet.Contains(typeof(Prefab)))) continue;
                if (m_All.All(archetype.typeSet.Contains)) chunks.Add(archetype);
            }
            return chunks;
        }

        public int CalculateEntityCount() => Chunks().Sum(chunk => chunk.count);

        public bool IsEmpty => CalculateEntityCount() == 0;

        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            var entities = new List<Entity>();
            foreach (Archetype chunk in Chunks())
            {
                entities.AddRange(chunk.entities.Take(chunk.count));
            }
            return new NativeArray<Entity>(entities.ToArray(), allocator);
        }

        /// <summary>For each chunk, the index its first entity has in ToEntityArray.</summary>
        public NativeArray<int> CalculateBaseEntityIndexArray(Allocator allocator)
        {
            List<Archetype> chunks = Chunks();
            var indices = new int[chunks.Count];
            for (int i = 1; i < chunks.Count; i++)
            {
                indices[i] = indices[i - 1] + chunks[i - 1].count;
            }
            return new NativeArray<int>(indices, allocator);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Names a component type for chunk reads (GetNativeArray).</summary>
    public struct ComponentTypeHandle<T> where T : struct
    {
    }

    public struct EntityTypeHandle
    {
    }

    /// <summary>A block of entities of one archetype; its arrays view the stored components, so writes stick.</summary>
    public struct ArchetypeChunk
    {
        private readonly Archetype m_Archetype;

        internal ArchetypeChunk(Archetype archetype)
        {
            m_Archetype = archetype;
        }

        public int Count => m_Archetype.count;

        public NativeArray<T> GetNativeArray<T>(ref ComponentTypeHandle<T> typeHandle) where T : struct, IComponentData =>
            m_Archetype.columns.TryGetValue(typeof(T), out Array column) ? new NativeArray<T>((T[])column, 0, m_Archetype.count) : default;

        public NativeArray<Entity> GetNativeArray(EntityTypeHandle typeHandle) => new NativeArray<Entity>(m_Archetype.entities, 0, m_Archetype.count);
    }

    public interface IJobChunk
    {
        void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask);
    }

    /// <summary>Chunk jobs run inline over the query's chunks when scheduled.</summary>
    public static class JobChunkExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk
        {
            Run(jobData, query);
            return default;
        }

        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobChunk
        {
            List<Archetype> chunks = query.Chunks();
            v128 mask = default;
            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = new ArchetypeChunk(chunks[i]);
                jobData.Execute(in chunk, i, false, in mask);
            }
        }
    }
}
