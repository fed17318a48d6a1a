// Stand-in for Unity.Entities.DynamicBuffer<T>: a live view of an entity's buffer component.
using System.Collections;
using System.Collections.Generic;

namespace Unity.Entities
{
    public struct DynamicBuffer<T> : IEnumerable<T> where T : struct
    {
        private readonly List<T> m_Items;

        internal DynamicBuffer(List<T> items)
        {
            m_Items = items;
        }

        public int Length => m_Items.Count;

        public bool IsEmpty => m_Items.Count == 0;

        /// <summary>
        /// An index outside the buffer throws ArgumentOutOfRangeException from List here; Unity
        /// throws IndexOutOfRangeException.
        /// </summary>
        public T this[int index]
        {
            get => m_Items[index];
            set => m_Items[index] = value;
        }

        public int Add(T elem)
        {
            m_Items.Add(elem);
            return m_Items.Count - 1;
        }

        public void RemoveAt(int index) => m_Items.RemoveAt(index);

        public void Clear() => m_Items.Clear();

        public IEnumerator<T> GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
