// Stand-in for Unity.Collections' NativeArray<T> (engine not available here): a view over a shared managed buffer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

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

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeallocateOnJobCompletionAttribute : Attribute { }

    // Copies share the buffer, as in Unity; the buffer is pinned when it holds no references,
    // so its address stays valid for the unsafe helpers.
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Buffer;
        internal int m_Length;

        internal static T[] Allocate(int length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                return GC.AllocateArray<T>(length, pinned: true);
            return new T[length];
        }

        internal NativeArray(T[] buffer, int length)
        {
            m_Buffer = buffer;
            m_Length = length;
        }

        /// <summary>
        /// The allocator and options are ignored: the managed buffer always starts zeroed, even for
        /// UninitializedMemory, and no allocator is checked or tracked, whereas Unity rejects an
        /// invalid allocator and leaves uninitialized memory unset.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Buffer = Allocate(length);
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = Allocate(array.Length);
            m_Length = array.Length;
            Array.Copy(array, m_Buffer, array.Length);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            array.Check();
            m_Buffer = Allocate(array.m_Length);
            m_Length = array.m_Length;
            Array.Copy(array.m_Buffer, m_Buffer, array.m_Length);
        }

        public bool IsCreated => m_Buffer != null;

        public int Length => m_Length;

        internal void Check()
        {
            if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated or was never created.");
        }

        public T this[int index]
        {
            get
            {
                Check();
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return m_Buffer[index];
            }
            set
            {
                Check();
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                m_Buffer[index] = value;
            }
        }

        /// <summary>
        /// Only this copy drops the buffer; other copies keep it and stay readable and writable,
        /// unlike Unity, whose safety checks make every copy throw once the array is disposed.
        /// </summary>
        public void Dispose()
        {
            Check();
            m_Buffer = null;
            m_Length = 0;
        }

        public T[] ToArray()
        {
            Check();
            var result = new T[m_Length];
            Array.Copy(m_Buffer, result, m_Length);
            return result;
        }

        public void CopyFrom(T[] array)
        {
            Check();
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(array, m_Buffer, m_Length);
        }

        public void CopyFrom(NativeArray<T> array)
        {
            CopyFrom(array.ToArray());
        }

        public void CopyTo(T[] array)
        {
            Check();
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(m_Buffer, array, m_Length);
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst)
        {
            dst.CopyFrom(src);
        }

        public IEnumerator<T> GetEnumerator()
        {
            Check();
            for (int i = 0; i < m_Length; i++) yield return m_Buffer[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer) && m_Length == other.m_Length;

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => m_Buffer == null ? 0 : RuntimeHelpers.GetHashCode(m_Buffer) ^ m_Length;

        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);

        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}
