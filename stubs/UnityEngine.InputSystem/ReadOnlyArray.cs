// Stand-in for UnityEngine.InputSystem.Utilities.ReadOnlyArray: a read-only view of an array (an action's bindings, a device's controls).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_Array;

        internal ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
        }

        public int Count => m_Array.Length;

        public TValue this[int index] => m_Array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)m_Array).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
