using System;
using System.Collections.Generic;

namespace MelmeTro.Support
{
    /// <summary>
    /// The attribute store of an item or a channel: named values in the order they were first set.
    /// A name may hold several values: "name#n" is value n (1-based), and setting "name#" appends.
    /// </summary>
    public class FeedResponse
    {
        private ItemList<string> names = new ItemList<string>();
        private Dictionary<string, ObjectList> values = new Dictionary<string, ObjectList>();

        /// <summary>
        /// Splits "name#n" into name and n; n is 0 for a plain name and -1 for "name#".
        /// </summary>
        private static string Split(string name, out int n)
        {
            n = 0;
            int hash = name.LastIndexOf('#');
            if (hash < 0)
                return name;
            if (hash == name.Length - 1)
            {
                n = -1;
                return name.Substring(0, hash);
            }
            if (!int.TryParse(name.Substring(hash + 1), out n) || n < 1)
            {
                n = 0;
                return name;
            }
            return name.Substring(0, hash);
        }

        private static bool Matches(string name, string mask)
        {
            if (mask.IndexOf('*') < 0 && mask.IndexOf(':') < 0)
                mask += ":*";
            return WildcardMatcher.MatchesPattern(name, mask);
        }

        private ObjectList Find(string name, bool ignoreCase)
        {
            ObjectList list;
            if (values.TryGetValue(name, out list) || !ignoreCase)
                return list;
            foreach (string key in names)
                if (StringUtil.EqualsIgnoreCase(key, name))
                    return values[key];
            return null;
        }

        /// <summary>
        /// Value n of "name#n", else the first value; null when absent.
        /// </summary>
        public string Get(string name, bool ignoreCase)
        {
            int n;
            ObjectList list = Find(Split(name, out n), ignoreCase);
            int index = n > 0 ? n - 1 : 0;
            return list == null || index >= list.Count ? null : (string)list[index];
        }

        public string Get(string name) { return Get(name, false); }

        /// <summary>
        /// "name#" appends, "name#n" sets value n, a plain name sets the first value.
        /// </summary>
        public void Set(string name, string value)
        {
            int n;
            name = Split(name, out n);
            ObjectList list = Find(name, false);
            if (list == null)
            {
                list = new ObjectList();
                values[name] = list;
                names.Add(name);
            }
            int index = n < 0 ? list.Count : n > 0 ? n - 1 : 0;
            while (list.Count <= index)
                list.Add(null);
            list[index] = value;
        }

        public int Count(string name)
        {
            int n;
            ObjectList list = Find(Split(name, out n), false);
            return list == null ? 0 : list.Count;
        }

        /// <summary>
        /// Every value of name, or null when it has none and create is false.
        /// </summary>
        public ObjectList GetValues(string name, bool create)
        {
            ObjectList list = Find(name, false);
            return list == null && create ? new ObjectList() : list;
        }

        /// <summary>
        /// The names that match mask ("*", "prefix:*"; a bare prefix means "prefix:*").
        /// </summary>
        public StringList GetAttrNames(string mask)
        {
            StringList result = new StringList();
            foreach (string name in names)
                if (Matches(name, mask))
                    result.Add(name);
            return result;
        }

        public void RemoveAll(string mask)
        {
            foreach (string name in GetAttrNames(mask))
            {
                names.Remove(name);
                values.Remove(name);
            }
        }

        /// <summary>
        /// Copies every attribute of source; clear first empties this store, otherwise the values of
        /// a name in source replace the ones here.
        /// </summary>
        public void CopyFrom(FeedResponse source, bool clear)
        {
            if (source == this)
                return;
            if (clear)
                RemoveAll("*");
            foreach (string name in source.names)
            {
                if (!values.ContainsKey(name))
                    names.Add(name);
                values[name] = new ObjectList();
                values[name].AddRange(source.values[name]);
            }
        }

        /// <summary>
        /// A copy of source.
        /// </summary>
        public static FeedResponse CreateCopy(FeedResponse source, bool clear)
        {
            FeedResponse copy = new FeedResponse();
            copy.CopyFrom(source, clear);
            return copy;
        }
    }

    /// <summary>
    /// The engine's item: an MIRORELItem over a FeedResponse.
    /// </summary>
    public class IItemAttributes : MIRORELItem
    {
        private FeedResponse data;
        private bool persistent;

        public IItemAttributes(FeedResponse data)
        {
            this.data = data;
        }

        public FeedResponse Unwrap() { return data; }

        /// <summary>
        /// Marks an item that outlives the call that made it (collected rows, column items).
        /// </summary>
        public void SetPersistent(bool value) { persistent = value; }

        public string GetAttr(string name) { return data.Get(name); }

        public string GetAttr(string name, int index) { return data.Get(name + "#" + (index + 1)); }

        public string SetAttr(string name, string value)
        {
            data.Set(name, value);
            return value;
        }

        public void SetAttr(string name, string value, int index) { data.Set(name + "#" + (index + 1), value); }

        public int GetAttrCount(string name) { return data.Count(name); }

        public void CopyFrom(MIRORELItem source)
        {
            IItemAttributes item = source as IItemAttributes;
            if (item != null)
            {
                data.CopyFrom(item.data, false);
                return;
            }
            foreach (string name in source.ListAttrs())
                for (int i = 0; i < source.GetAttrCount(name); i++)
                    SetAttr(name, source.GetAttr(name, i), i);
        }

        public string[] ListAttrs() { return ListAttrs("*"); }

        public string[] ListAttrs(string mask) { return (string[])data.GetAttrNames(mask).ToArray(typeof(string)); }

        public void ClearAttrs(string mask) { data.RemoveAll(mask); }
    }
}
