// Stand-in for Unity.Collections.NativeArray: a view onto a managed array; nothing to allocate or dispose.
using System;

namespace Unity.Collections {
    public struct NativeArray<T> where T : struct {
        readonly T[] _items;

        internal NativeArray(T[] items) {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] {
            get => _items[index];
            set => _items[index] = value;
        }

        /// <summary>The lengths must match, as in Unity.</summary>
        public void CopyTo(T[] array) {
            if (array.Length != Length) {
                throw new ArgumentException($"source and destination length must be the same ({Length} vs {array.Length})");
            }
            Array.Copy(_items, array, Length);
        }
    }
}
