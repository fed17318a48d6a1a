// Stand-in for Unity.Collections' allocator enums and NativeArray<T>: a view over a managed array (copies share the elements, as in Unity).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    /// <summary>Marks a job's container field as only read.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal int m_Length;

        /// <summary>
        /// The options and allocator are ignored: elements are zeroed even for UninitializedMemory,
        /// and Invalid or None are accepted, while Unity leaves uninitialized memory as it is and
        /// throws ArgumentException for those allocators.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Array = new T[length];
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            // A null array throws NullReferenceException here; Unity throws ArgumentNullException.
            m_Array = (T[])array.Clone();
            m_Offset = 0;
            m_Length = array.Length;
        }

        internal NativeArray(T[] array, int offset, int length)
        {
            m_Array = array;
            m_Offset = offset;
            m_Length = length;
        }

        public int Length => m_Length;

        public bool IsCreated => m_Array != null;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return m_Array[m_Offset + index];
            }
            set
            {
                CheckIndex(index);
                m_Array[m_Offset + index] = value;
            }
        }

        public T[] ToArray()
        {
            var result = new T[m_Length];
            Array.Copy(m_Array, m_Offset, result, 0, m_Length);
            return result;
        }

        public void Dispose()
        {
            if (m_Array == null) throw new ObjectDisposedException("The NativeArray is not created or was already disposed.");
            m_Array = null;
            m_Length = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++)
            {
                yield return m_Array[m_Offset + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            }
        }
    }
}
