using System;
using System.Collections.Generic;

namespace MelmeTro.Support
{
    /// <summary>
    /// A typed list with the accessors the callers use under both of their names.
    /// </summary>
    public class ItemList<T> : List<T>
    {
        public int Size() { return Count; }

        public T Get(int index) { return this[index]; }

        public Array ToArray(Type type)
        {
            Array array = Array.CreateInstance(type, Count);
            ((System.Collections.ICollection)this).CopyTo(array, 0);
            return array;
        }

        public T[] ToTypedArray(Type type) { return (T[])ToArray(type); }

        public ItemEnumerator<T> GetItemEnumerator() { return new ItemEnumerator<T>(this); }
    }
}
