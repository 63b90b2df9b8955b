// Stand-in for Unity.Collections' NativeList<T> and NativeReference<T> (engine not available here).
using System;

namespace Unity.Collections
{
    // Copies share one box, so a job that runs on a copy writes into the caller's list.
    public struct NativeList<T> : IDisposable where T : struct
    {
        private sealed class Box
        {
            public T[] Buffer;
            public int Length;
        }

        private Box m_Box;

        public NativeList(Allocator allocator) : this(1, allocator) { }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Box = new Box { Buffer = NativeArray<T>.Allocate(Math.Max(1, initialCapacity)), Length = 0 };
        }

        public bool IsCreated => m_Box != null;

        private Box Check()
        {
            if (m_Box == null) throw new ObjectDisposedException("The NativeList has been deallocated or was never created.");
            return m_Box;
        }

        public int Length
        {
            get => Check().Length;
            set => Resize(value, NativeArrayOptions.ClearMemory);
        }

        public int Capacity => Check().Buffer.Length;

        public T this[int index]
        {
            get
            {
                var box = Check();
                if ((uint)index >= (uint)box.Length) throw new IndexOutOfRangeException();
                return box.Buffer[index];
            }
            set
            {
                var box = Check();
                if ((uint)index >= (uint)box.Length) throw new IndexOutOfRangeException();
                box.Buffer[index] = value;
            }
        }

        public void Resize(int length, NativeArrayOptions options)
        {
            var box = Check();
            if (length > box.Buffer.Length)
            {
                var grown = NativeArray<T>.Allocate(Math.Max(length, box.Buffer.Length * 2));
                Array.Copy(box.Buffer, grown, box.Length);
                box.Buffer = grown;
            }
            else if (length < box.Length && options == NativeArrayOptions.ClearMemory)
            {
                Array.Clear(box.Buffer, length, box.Length - length);
            }
            box.Length = length;
        }

        public void Add(T value)
        {
            var box = Check();
            Resize(box.Length + 1, NativeArrayOptions.UninitializedMemory);
            box.Buffer[box.Length - 1] = value;
        }

        public void Clear()
        {
            Check().Length = 0;
        }

        /// <summary>
        /// The view wraps the current buffer; after a later Add or Resize grows the list, the view
        /// keeps the old buffer and misses new writes, whereas Unity's safety checks make such a
        /// view throw after the list is resized.
        /// </summary>
        public NativeArray<T> AsArray()
        {
            var box = Check();
            return new NativeArray<T>(box.Buffer, box.Length);
        }

        public T[] ToArray()
        {
            var box = Check();
            var result = new T[box.Length];
            Array.Copy(box.Buffer, result, box.Length);
            return result;
        }

        /// <summary>
        /// Only this copy loses the box; other copies still share it and keep working, unlike
        /// Unity, where disposing the list invalidates every copy.
        /// </summary>
        public void Dispose()
        {
            Check();
            m_Box = null;
        }
    }

    // Copies share one box, so state written by a job copy is seen by every other copy.
    public struct NativeReference<T> : IDisposable, IEquatable<NativeReference<T>> where T : struct
    {
        private sealed class Box
        {
            public T Value;
            public bool Disposed;
        }

        private Box m_Box;

        public NativeReference(Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Box = new Box();
        }

        public NativeReference(T value, Allocator allocator)
        {
            m_Box = new Box { Value = value };
        }

        public bool IsCreated => m_Box != null && !m_Box.Disposed;

        private Box Check()
        {
            if (m_Box == null || m_Box.Disposed) throw new ObjectDisposedException("The NativeReference has been deallocated or was never created.");
            return m_Box;
        }

        public T Value
        {
            get => Check().Value;
            set => Check().Value = value;
        }

        public void Dispose()
        {
            Check().Disposed = true;
            m_Box = null;
        }

        public bool Equals(NativeReference<T> other) => ReferenceEquals(m_Box, other.m_Box);

        public override bool Equals(object obj) => obj is NativeReference<T> other && Equals(other);

        public override int GetHashCode() => m_Box == null ? 0 : m_Box.GetHashCode();
    }
}
