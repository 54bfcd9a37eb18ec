// Stand-in for the Input System's ReadOnlyArray<T> so the plug-in runs outside the game.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count
        {
            get { return array == null ? 0 : array.Length; }
        }

        public TValue this[int index]
        {
            // A bad index throws IndexOutOfRangeException (NullReferenceException when null) here,
            // not the Input System's ArgumentOutOfRangeException.
            get { return array[index]; }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
