using System;
using MelmeTro;

namespace MelmeTro.Support {
  ///<summary>Represents an item exposing the column values of a statement.</summary>
  public class QueryColumnItem:MIRORELBasicItem {

    private ExpressionFactory statement = null;
    private ItemList<ColumnSpec> parameters = null;
    #region Constructors

    ///<summary>Creates a new item over the columns of a statement and its parameter values.</summary>
    /**
     <param name="stmt">The statement whose columns are exposed.</param>
     <param name="values">The parameter values of the statement.</param>
    */
    public QueryColumnItem(ExpressionFactory stmt, ItemList<ColumnSpec> values) {
      statement = stmt;
      parameters = values;
      }

    #endregion

    #region Methods

    ///<summary>Returns the name of the source this item came from.</summary>
    /**
     <returns>The name of a DataSource that this item came from.</returns>
    */
    public string GetName() {
      return NameConstants.Columns;
      }

    ///<summary>Returns a list of all the attributes stored in this item.</summary>
    /**
     <returns>A string array containing a list of all the attributes that are stored in this item.</returns>
    */
    public string[] ListAttrs() {
      // With no column list the item has no attributes rather than failing.
      if (statement.AsUpdateStatement() == null) {
        return new String[0];
        } else {

        ItemList<String> attrs = new ItemList<String>();
        using (var it = statement.AsUpdateStatement().Columns.GetItemEnumerator()) {
          while (it.MoveNext()) {
            var column = it.Current;
            attrs.Add(column.name);

            // A column whose value is the null token is listed twice: by name and as "null:" plus
            // its name, e.g. "a" and "null:a".
            if (column.token == NameToken.NullToken) {
              attrs.Add("null:" + column.name);
              }
            }
          }
        return attrs.ToTypedArray(typeof(String));
        }
      }

    ///<summary>Sets an attribute on this item.</summary>
    public string SetAttr(string name, string val) {
      // Columns are read-only here; every set is refused with null.
      return null;
      }

    ///<summary>Retrieves the value of the attribute <b>name</b>.</summary>
    /**
     <param name="name"></param>
     <returns>The string value of a particular field.</returns>
    */
    public string GetAttr(string name) {
      // A missing column list, null name or empty name yields null.
      if (this.statement.AsUpdateStatement() == null || name == null || name.Length == 0) {
        return null;
        }
      using (var it = this.statement.AsUpdateStatement().Columns.GetItemEnumerator()) {
        while (it.MoveNext()) {
          QueryColumn column = it.Current;
          // Names match case-insensitively and the first matching column wins.
          if (column.name.ToLower().Equals(name.ToLower())) {
            // A placeholder value is looked up among the parameters by its text; if the parameter
            // or its value is missing, the search moves on to later columns.
            if (column.token.IsPlaceholder()) {
              var parameter = ParameterLookup.Find(this.parameters, column.token.Text);
              if (parameter != null && parameter.Value != null) {
                return parameter.Value.ToString();
                }
              } else return column.token.Text;
            }
          }
        }
      return null;
      }
    #endregion
    }
}
