// Stand-in for the storage behind Unity.Entities' EntityManager: entities grouped by archetype (their set of component types), one column array per component.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>The entities that have exactly one set of component types; a column per type (buffers are List&lt;T&gt;). Also the one chunk of that archetype.</summary>
    internal sealed class Archetype
    {
        internal readonly Type[] types;
        internal readonly HashSet<Type> typeSet;
        internal readonly Dictionary<Type, Array> columns = new Dictionary<Type, Array>();
        internal Entity[] entities = new Entity[16];
        internal int count;

        internal Archetype(Type[] types)
        {
            this.types = types;
            typeSet = new HashSet<Type>(types);
            foreach (Type type in types)
            {
                columns[type] = Array.CreateInstance(StorageType(type), entities.Length);
            }
        }

        internal static bool IsBuffer(Type type) => typeof(IBufferElementData).IsAssignableFrom(type);

        private static Type StorageType(Type type) => IsBuffer(type) ? typeof(List<>).MakeGenericType(type) : type;

        internal int AddRow(Entity entity)
        {
            if (count == entities.Length)
            {
                // In this stub an archetype is a single chunk, so its entity and component arrays
                // keep doubling (16, 32, 64, …) with no limit. Unity instead caps each chunk at a
                // fixed capacity and gives the archetype more chunks.
                Array.Resize(ref entities, count * 2);
                foreach (Type type in types)
                {
                    Array grown = Array.CreateInstance(StorageType(type), entities.Length);
                    Array.Copy(columns[type], grown, count);
                    columns[type] = grown;
                }
            }
            entities[count] = entity;
            foreach (Type type in types)
            {
                if (IsBuffer(type)) columns[type].SetValue(Activator.CreateInstance(StorageType(type)), count);
            }
            return count++;
        }

        /// <summary>Removes a row by moving the last one into it; returns the entity that moved (or Null).</summary>
        internal Entity RemoveRow(int row)
        {
            int last = --count;
            foreach (Array column in columns.Values)
            {
                if (row != last) Array.Copy(column, last, column, row, 1);
                Array.Clear(column, last, 1);
            }
            entities[row] = entities[last];
            entities[last] = default;
            return row != last ? entities[row] : Entity.Null;
        }
    }

    internal sealed class EntityStore
    {
        private struct Slot
        {
            public int version;
            public Archetype archetype;
            public int row;
        }

        private Slot[] m_Slots = new Slot[64];
        private int m_SlotCount;
        private readonly Stack<int> m_Free = new Stack<int>();
        private readonly Dictionary<string, Archetype> m_ByKey = new Dictionary<string, Archetype>();

        /// <summary>Every archetype in creation order (the order queries return chunks).</summary>
        internal readonly List<Archetype> archetypes = new List<Archetype>();

        /// <summary>GameObjects already baked into this world, by their entity.</summary>
        internal readonly Dictionary<GameObject, Entity> baked = new Dictionary<GameObject, Entity>();

        internal Archetype GetArchetype(IEnumerable<Type> types)
        {
            Type[] sorted = types.Distinct().OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray();
            string key = string.Join(";", sorted.Select(t => t.AssemblyQualifiedName));
            if (!m_ByKey.TryGetValue(key, out Archetype archetype))
            {
                archetype = new Archetype(sorted);
                m_ByKey.Add(key, archetype);
                archetypes.Add(archetype);
            }
            return archetype;
        }

        internal bool Exists(Entity entity) =>
            entity.Index >= 0 && entity.Index < m_SlotCount &&
            m_Slots[entity.Index].archetype != null && m_Slots[entity.Index].version == entity.Version;

        internal Entity Create(Archetype archetype)
        {
            int index;
            if (m_Free.Count > 0)
            {
                index = m_Free.Pop();
            }
            else
            {
                if (m_SlotCount == m_Slots.Length) Array.Resize(ref m_Slots, m_SlotCount * 2);
                index = m_SlotCount++;
                m_Slots[index].version = 1;
            }
            var entity = new Entity { Index = index, Version = m_Slots[index].version };
            m_Slots[index].archetype = archetype;
            m_Slots[index].row = archetype.AddRow(entity);
            return entity;
        }

        /// <summary>A new entity with a copy of every component (buffers copied too) except the Prefab tag.</summary>
        internal Entity Instantiate(Entity source)
        {
            Slot slot = Check(source);
            Archetype archetype = GetArchetype(slot.archetype.types.Where(t => t != typeof(Prefab)));
            // This stub copies only the source entity. Unity's Instantiate also makes new copies
            // of every entity listed in the source's LinkedEntityGroup buffer.
            Entity entity = Create(archetype);
            int row = m_Slots[entity.Index].row;
            foreach (Type type in archetype.types)
            {
                Array from = slot.archetype.columns[type];
                Array to = archetype.columns[type];
                if (Archetype.IsBuffer(type))
                {
                    to.SetValue(Activator.CreateInstance(to.GetType().GetElementType(), from.GetValue(slot.row)), row);
                }
                else
                {
                    Array.Copy(from, slot.row, to, row, 1);
                }
            }
            return entity;
        }

        internal void Destroy(Entity entity)
        {
            if (!Exists(entity)) return;
            ref Slot slot = ref m_Slots[entity.Index];
            Entity moved = slot.archetype.RemoveRow(slot.row);
            if (moved != Entity.Null) m_Slots[moved.Index].row = slot.row;
            slot.archetype = null;
            slot.version++;
            m_Free.Push(entity.Index);
        }

        internal bool Has(Entity entity, Type type) => Exists(entity) && m_Slots[entity.Index].archetype.typeSet.Contains(type);

        internal bool Add(Entity entity, Type type)
        {
            Slot slot = Check(entity);
            if (slot.archetype.typeSet.Contains(type)) return false;
            Move(entity, GetArchetype(slot.archetype.types.Append(type)));
            return true;
        }

        internal bool Remove(Entity entity, Type type)
        {
            Slot slot = Check(entity);
            if (!slot.archetype.typeSet.Contains(type)) return false;
            Move(entity, GetArchetype(slot.archetype.types.Where(t => t != type)));
            return true;
        }

        /// <summary>The column that holds the entity's component of that type, and the entity's row in it.</summary>
        internal TStorage[] Column<TStorage>(Entity entity, Type type, out int row)
        {
            Slot slot = Check(entity);
            if (!slot.archetype.columns.TryGetValue(type, out Array column))
            {
                throw new ArgumentException($"A component with type:{type.Name} has not been added to the entity.");
            }
            row = slot.row;
            return (TStorage[])column;
        }

        private void Move(Entity entity, Archetype to)
        {
            ref Slot slot = ref m_Slots[entity.Index];
            Archetype from = slot.archetype;
            int row = to.AddRow(entity);
            foreach (Type type in to.types)
            {
                if (from.columns.TryGetValue(type, out Array column)) Array.Copy(column, slot.row, to.columns[type], row, 1);
            }
            Entity moved = from.RemoveRow(slot.row);
            if (moved != Entity.Null) m_Slots[moved.Index].row = slot.row;
            slot.archetype = to;
            slot.row = row;
        }

        private Slot Check(Entity entity)
        {
            if (!Exists(entity)) throw new ArgumentException($"The entity {entity} does not exist.");
            return m_Slots[entity.Index];
        }
    }
}
