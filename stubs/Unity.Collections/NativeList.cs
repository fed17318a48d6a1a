// Stand-in for Unity.Collections.NativeList<T>: a growable list whose copies share one store (as Unity's do).
using System;

namespace Unity.Collections
{
    public struct NativeList<T> : IDisposable where T : struct
    {
        private sealed class Data
        {
            public T[] items;
            public int length;
        }

        private Data m_Data;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Data = new Data { items = new T[Math.Max(1, initialCapacity)] };
        }

        public bool IsCreated => m_Data != null;

        public int Length => m_Data.length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return m_Data.items[index];
            }
            set
            {
                CheckIndex(index);
                m_Data.items[index] = value;
            }
        }

        public void Clear()
        {
            // The used elements are zeroed here; Unity's Clear only sets the length to zero and
            // leaves the memory as it is.
            Array.Clear(m_Data.items, 0, m_Data.length);
            m_Data.length = 0;
        }

        /// <summary>Sets the length; new elements are left as they are (cleared here).</summary>
        public void ResizeUninitialized(int length)
        {
            Reserve(length);
            if (length < m_Data.length) Array.Clear(m_Data.items, length, m_Data.length - length);
            m_Data.length = length;
        }

        public void Dispose()
        {
            if (m_Data == null) throw new ObjectDisposedException("The NativeList is not created or was already disposed.");
            m_Data = null;
        }

        private void Reserve(int capacity)
        {
            if (capacity <= m_Data.items.Length) return;
            Array.Resize(ref m_Data.items, Math.Max(capacity, m_Data.items.Length * 2));
        }

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Data.length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{m_Data.length}' Length.");
            }
        }
    }
}
