using System;
using System.Collections;
using System.Collections.Generic;
using SqlQueryBuilder;

namespace MelmeTro.Support
{
    /// <summary>
    /// A list of objects (the parser's ValueList, an ArrayList).
    /// </summary>
    public class ObjectList : ValueList
    {
    }

    /// <summary>
    /// Walks a snapshot of a map's keys (the parser's ListEnumerator).
    /// </summary>
    public class KeyEnumerator : ListEnumerator
    {
        internal KeyEnumerator(ICollection keys) : base(new ArrayList(keys))
        {
        }

        public bool HasMoreElements() { return HasMore(); }

        public object NextElement() { return Next(); }
    }

    /// <summary>
    /// A map of named objects (the parser's KeyedTable, a Hashtable).
    /// </summary>
    public class AttributeMap : KeyedTable
    {
        public object Get(object key) { return this[key]; }

        public new KeyEnumerator Keys() { return new KeyEnumerator(base.Keys); }
    }

    /// <summary>
    /// A typed map (the parser's TypedTable, a Hashtable): a missing key gives default(V).
    /// </summary>
    public class CellKindMap<K, V> : TypedTable<K, V>
    {
        public V Get(K key)
        {
            object value = this[key];
            return value == null ? default(V) : (V)value;
        }

        public new KeyEnumerator Keys() { return new KeyEnumerator(base.Keys); }
    }

    /// <summary>
    /// The same map; callers hand a LookupMap on where a CellKindMap is declared.
    /// </summary>
    public class LookupMap<K, V> : CellKindMap<K, V>
    {
    }

    /// <summary>
    /// A typed map whose keys can be walked with foreach.
    /// </summary>
    public class MyHashtable<K, V> : TypedTable<K, V>
    {
        public V Get(K key)
        {
            object value = this[key];
            return value == null ? default(V) : (V)value;
        }

        public int Size() { return Count; }

        public new ICollection Keys() { return base.Keys; }
    }

    /// <summary>
    /// An enumerator over an ItemList.
    /// </summary>
    public sealed class ItemEnumerator<T> : IEnumerator<T>
    {
        private List<T>.Enumerator inner;

        internal ItemEnumerator(List<T> list) { inner = list.GetEnumerator(); }

        public T Current { get { return inner.Current; } }

        object IEnumerator.Current { get { return Current; } }

        public bool MoveNext() { return inner.MoveNext(); }

        public void Reset() { throw new NotSupportedException(); }

        public void Dispose() { inner.Dispose(); }
    }

    internal static class ItemEnumeratorExtensions
    {
        /// <summary>
        /// Current under the accessor name that the sheet files call.
        /// </summary>
        public static T get_Current<T>(this ItemEnumerator<T> enumerator) { return enumerator.Current; }
    }
}

namespace SqlQueryBuilder
{
    public partial class ValueList
    {
        public ValueList(int capacity) : base(capacity)
        {
        }

        public object ElementAt(int index) { return Get(index); }
    }

    public partial class TextBuffer
    {
        public string GetText() { return ToText(); }
    }
}
