/*
 * Keeps a command's parameters in a list, in insertion order. Lookups by name go through IndexOf,
 * which compares names ordinally ignoring case. The name-based getters, setters and RemoveAt use
 * Find, so an unknown name throws, while IndexOf and Contains only report -1 or false. The
 * object-taking members cast to ExcelParameter, so any other parameter type fails with
 * InvalidCastException.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  ///  The parameters of an ExcelCommand; names are matched ignoring case.
  /// </summary>
  public class ExcelParameterCollection : DbParameterCollection
  {
    private List<ExcelParameter> items = new List<ExcelParameter>();

    public ExcelParameter AddWithValue(string parameterName, object value)
    {
      ExcelParameter parameter = new ExcelParameter { ParameterName = parameterName, Value = value };
      items.Add(parameter);
      return parameter;
    }

    private int Find(string parameterName)
    {
      int index = IndexOf(parameterName);
      if (index < 0)
        throw new IndexOutOfRangeException("No parameter named " + parameterName + ".");
      return index;
    }

    /// <summary>
    /// The new parameter is appended, so its index is the last one: Count - 1 after the Add.
    /// </summary>
    public override int Add(object value) { items.Add((ExcelParameter)value); return items.Count - 1; }

    public override void AddRange(Array values) { foreach (object value in values) Add(value); }

    public override void Clear() { items.Clear(); }

    public override bool Contains(object value) { return items.Contains(value as ExcelParameter); }

    public override bool Contains(string value) { return IndexOf(value) >= 0; }

    public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }

    public override int Count { get { return items.Count; } }

    public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }

    protected override DbParameter GetParameter(int index) { return items[index]; }

    protected override DbParameter GetParameter(string parameterName) { return items[Find(parameterName)]; }

    public override int IndexOf(object value) { return items.IndexOf(value as ExcelParameter); }

    public override int IndexOf(string parameterName)
    {
      // AddWithValue and Add never check for a name already present, so with two "@x" entries
      // every name lookup finds the first one. Only case is ignored: "@x" and "x" do not match
      // here.
      return items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
    }

    public override void Insert(int index, object value) { items.Insert(index, (ExcelParameter)value); }

    public override void Remove(object value) { items.Remove(value as ExcelParameter); }

    public override void RemoveAt(int index) { items.RemoveAt(index); }

    public override void RemoveAt(string parameterName) { items.RemoveAt(Find(parameterName)); }

    protected override void SetParameter(int index, DbParameter value) { items[index] = (ExcelParameter)value; }

    protected override void SetParameter(string parameterName, DbParameter value) { items[Find(parameterName)] = (ExcelParameter)value; }

    public override object SyncRoot { get { return ((ICollection)items).SyncRoot; } }
  }
}
