// Stand-in for Unity.Collections: NativeArray, NativeSlice, NativeList, Allocator and the job-safety attributes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class WriteOnlyAttribute : Attribute { }

    // Element memory is a byte buffer shared by copies and slices, so SliceConvert reinterprets it as Unity does.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal byte[] buffer;
        public NativeArray(int length, Allocator allocator) { buffer = new byte[length * Unsafe.SizeOf<T>()]; }
        public int Length => buffer == null ? 0 : buffer.Length / Unsafe.SizeOf<T>();
        public bool IsCreated => buffer != null;
        public T this[int index]
        {
            get => MemoryMarshal.Cast<byte, T>(buffer.AsSpan())[index];
            set => MemoryMarshal.Cast<byte, T>(buffer.AsSpan())[index] = value;
        }
        /// <summary>
        /// Only this copy drops its buffer, so other copies and slices still read and write the
        /// memory; in Unity, Dispose frees the memory for every copy, and the safety checks then
        /// throw on them.
        /// </summary>
        public void Dispose() { buffer = null; }
    }

    public struct NativeSlice<T> where T : struct
    {
        internal byte[] buffer;
        internal int offset, length;
        public NativeSlice(NativeArray<T> array) { buffer = array.buffer; offset = 0; length = array.Length; }
        public int Length => length;
        Span<T> Items => MemoryMarshal.Cast<byte, T>(buffer.AsSpan(offset, length * Unsafe.SizeOf<T>()));
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public NativeSlice<U> SliceConvert<U>() where U : struct
        {
            int bytes = length * Unsafe.SizeOf<T>();
            if (bytes % Unsafe.SizeOf<U>() != 0) throw new InvalidOperationException("Slice size is not a multiple of the new element size.");
            return new NativeSlice<U> { buffer = buffer, offset = offset, length = bytes / Unsafe.SizeOf<U>() };
        }
    }

    public struct NativeList<T> : IDisposable where T : struct
    {
        List<T> items;
        public NativeList(Allocator allocator) { items = new List<T>(); }
        public bool IsCreated => items != null;
        public int Length => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(in T value) => items.Add(value);
        public void Dispose() { items = null; }
    }
}
