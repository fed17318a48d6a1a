// Stand-in for Unity.Collections.NativeParallelMultiHashMap: a key to many values map whose copies share one store; the values of a key come back newest first.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey key;
        internal int next;
    }

    public struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        private sealed class Data
        {
            public readonly Dictionary<TKey, List<TValue>> buckets = new Dictionary<TKey, List<TValue>>();
        }

        private Data m_Data;

        /// <summary>
        /// The capacity and allocator are ignored here, and the store is managed memory. The real
        /// map allocates native memory from that allocator, and that memory must be disposed.
        /// </summary>
        public NativeParallelMultiHashMap(int capacity, Allocator allocator)
        {
            m_Data = new Data();
        }

        public bool IsCreated => m_Data != null;

        public void Add(TKey key, TValue item)
        {
            if (!m_Data.buckets.TryGetValue(key, out List<TValue> values))
            {
                values = new List<TValue>(4);
                m_Data.buckets.Add(key, values);
            }
            values.Add(item);
        }

        /// <summary>Removes each occurrence of the value under the key.</summary>
        public void Remove(TKey key, TValue value)
        {
            if (!m_Data.buckets.TryGetValue(key, out List<TValue> values)) return;
            values.RemoveAll(v => EqualityComparer<TValue>.Default.Equals(v, value));
            if (values.Count == 0) m_Data.buckets.Remove(key);
        }

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { key = key };
            if (!m_Data.buckets.TryGetValue(key, out List<TValue> values))
            {
                item = default;
                it.next = -1;
                return false;
            }
            it.next = values.Count - 1;
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (it.next < 0 || !m_Data.buckets.TryGetValue(it.key, out List<TValue> values) || it.next >= values.Count)
            {
                item = default;
                it.next = -1;
                return false;
            }
            item = values[it.next--];
            return true;
        }

        public void Clear()
        {
            m_Data.buckets.Clear();
        }

        public void Dispose()
        {
            if (m_Data == null) throw new ObjectDisposedException("The NativeParallelMultiHashMap is not created or was already disposed.");
            m_Data = null;
        }
    }
}
