// Stand-in for Unity.Collections.LowLevel.Unsafe's NativeArrayUnsafeUtility and UnsafeUtility (engine not available here).
using System;
using System.Runtime.CompilerServices;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        // The buffers of reference-free element types are allocated pinned, so the address is stable.
        public static void* GetUnsafeBufferPointerWithoutChecks<T>(NativeArray<T> nativeArray) where T : struct
        {
            if (nativeArray.m_Buffer == null || nativeArray.m_Buffer.Length == 0) return null;
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException("Only arrays of unmanaged elements have a buffer pointer.");
            return System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeArray.m_Buffer[0]);
        }
    }

    public static unsafe class UnsafeUtility
    {
        public static void MemCpy(void* destination, void* source, long size)
        {
            if (size <= 0) return;
            Buffer.MemoryCopy(source, destination, size, size);
        }

        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }
}
