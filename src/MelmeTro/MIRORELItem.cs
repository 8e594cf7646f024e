namespace MelmeTro
{
    /// <summary>
    /// An item: named, multi-valued string attributes ("ns:name", "name@attr"; "name#n" is the n-th
    /// value, 1-based, and setting "name#" appends a value).
    /// </summary>
    public interface MIRORELItem
    {
        string GetAttr(string name);

        /// <summary>index is 0-based</summary>
        string GetAttr(string name, int index);

        string SetAttr(string name, string value);

        void SetAttr(string name, string value, int index);

        int GetAttrCount(string name);

        void CopyFrom(MIRORELItem source);

        string[] ListAttrs();

        /// <summary>mask is "*" or "prefix:*"</summary>
        string[] ListAttrs(string mask);

        void ClearAttrs(string mask);
    }

    /// <summary>
    /// A scope item handed to scripts: connection options, the clause of the current query.
    /// </summary>
    public interface MIRORELBasicItem
    {
        string GetAttr(string name);

        string SetAttr(string name, string value);

        string[] ListAttrs();

        string GetName();
    }
}
