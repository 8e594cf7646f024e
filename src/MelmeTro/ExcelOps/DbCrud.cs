/*
 * Builds and runs SQL text over an ADO.NET connection: creating a table whose columns are all
 * typed MEMO, inserting a row with or without explicit column names, and updating columns
 * addressed by position. The constructor opens the connection when it is closed and creates one
 * command, which every method reuses. Each statement attaches its parameters, sets the text in
 * _Execute, runs it, then clears the parameters. ExistingColCount also drives that command, so it
 * must finish before the next statement's parameters are built; InsertWithoutHeaders ensures this
 * by calling it as an argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using MelmeTro.Support;

namespace MelmeTro.ExcelOps
{
    public class DbCrud
    {
        /// <summary>
        /// Read only in CreateMapCols, to get the value of each map input.
        /// </summary>
        MIRORELContext m_context = null;
        string[] _colNames;
        /// <summary>
        /// Expected to hold names that begin with "map:"; CreateMapCols drops those first four
        /// characters to get the target column name, and reads the input's value as a source column
        /// name.
        /// </summary>
        string[] _mapNames;
        /// <summary>
        /// Prefixed to every parameter name and used on its own as the value placeholder in the
        /// statement text.
        /// </summary>
        string _paramToken;
        /// <summary>
        /// Compared only in CreateMapCols, where the value "APPEND" keeps unmapped source columns.
        /// </summary>
        string _action;

        IDbCommand _cmd = null;

        public DbCrud(MIRORELContext ctx, System.Data.IDbConnection connection, string[] colNames, string[] mapNames, string paramToken, string action)
        {
            m_context = ctx;
            _colNames = colNames;
            _mapNames = mapNames;
            _paramToken = paramToken;
            _action = action;

            // DbCrud opens the connection here but never closes it.
            if (connection.State == ConnectionState.Closed)
                connection.Open();

            _cmd = connection.CreateCommand();
        }

        /// <summary>
        /// Longer values are cut to MAX_COL_LENGTH - 10 characters plus " ... ". With 250, a
        /// 300-character value becomes 240 characters plus the five-character marker, 245 in all.
        /// </summary>
        public int MAX_COL_LENGTH = 250;

        //Construct a hashtable of column names in the specified table and mapped column names.
        IDictionary<string, string> CreateMapCols()
        {
            // Maps each target column name to the source column it takes data from. Example:
            // colNames Title and Link, with input map:Heading set to "title", give Heading→Title;
            // under APPEND, Link→Link is added as well.
            IDictionary<string, string> mapcols = new Dictionary<string, string>();

            if (this._colNames != null)
            {
                for (int i = 0; i < _colNames.Length; i++)
                {
                    bool is_used = false;
                    for (int j = 0; j < _mapNames.Length; j++)
                    {
                        // The match ignores case because both sides are lowered before comparing.
                        if (_colNames[i].ToLower() == m_context.GetInput(_mapNames[j]).ToLower())
                        {
                            is_used = true;
                            string column_name = _mapNames[j].Substring("map:".Length);
                            string column_value = _colNames[i];
                            mapcols.Add(column_name, column_value);
                        }

                    }

                    // A source column is kept under its own name when no mappings exist, or when
                    // it matched no mapping and the action is APPEND; otherwise it is dropped.
                    // Dictionary.Add throws if a target name occurs twice.
                    if (_mapNames.Length == 0 || (!is_used && this._action == "APPEND"))
                        mapcols.Add(_colNames[i], _colNames[i]);

                }

            }

            return mapcols;

        }

        //Create table for the database
        public void Create(string tableName)
        {
            string cmdText = "CREATE TABLE {0} ({1})";

            // The created table's columns are the mapping's target names, so map:* inputs rename
            // the columns.
            string createColNames = CreateTableColsforOldDatabase();

            cmdText = string.Format(cmdText, QuoteIdentifier(tableName), createColNames);

            _Execute(cmdText);
        }
        /// <summary>
        /// Column names and parameters both come from the item's attributes, in the same order, so
        /// the nth placeholder binds to the nth header.
        /// </summary>
        public void InsertWithHeaders(string tableName, MIRORELItem item)
        {
            string cmdText = "INSERT INTO {0} ({1}) VALUES ({2})";

            string insertColNames, insertValues;
            CreateInsertColsWithHeaders(out insertColNames, out insertValues, item);

            cmdText = string.Format(cmdText, QuoteIdentifier(tableName), insertColNames, insertValues);

            _Execute(cmdText);

        }

        public void InsertWithoutHeaders(string tableName, MIRORELItem item)
        {
            string cmdText = "INSERT INTO {0} VALUES ({1})";
            string insertValues;
            // This call runs first and uses _cmd for a SELECT; the parameters for the INSERT are
            // added afterwards.
            CreateInsertColsWithoutHeaders(out insertValues, item, ExistingColCount(tableName));
            cmdText = string.Format(cmdText, QuoteIdentifier(tableName), insertValues);
            _Execute(cmdText);
        }

        public void UpdateWithoutHeaders(string tableName, MIRORELItem item)
        {
            string cmdText = "UPDATE {0} SET {1}";
            string updateValues;
            CreateUpdateColsWithoutHeaders(out updateValues, item);
            cmdText = string.Format(cmdText, QuoteIdentifier(tableName), updateValues);
            _Execute(cmdText);
        }

        /// <summary>
        /// Wraps the name in square brackets and doubles any closing bracket, so "a]b" becomes
        /// "[a]]b]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private void _Execute(string cmdText)
        {

            _cmd.CommandText = cmdText;
            _cmd.ExecuteNonQuery();
            // Clearing the parameters keeps them from being attached to the next statement that
            // runs on the shared command.
            _cmd.Parameters.Clear();
        }

        private int ExistingColCount(string tableName)
        {

            // Only the result's field count is read, so the number of rows does not matter. The
            // reader is disposed before the command is reused.
            _cmd.CommandText = String.Format("SELECT * from {0}", QuoteIdentifier(tableName));
            IDataReader reader = _cmd.ExecuteReader();
            try
            {
                return reader.FieldCount;
            }
            finally {
                if (reader != null) {
                    reader.Dispose();
                }
            }

        }
        /// <summary>
        /// The value decides its own type, tried in order: int, then double, then DateTime, then
        /// plain string. For example, "42" becomes int 42, "4.5" becomes double 4.5, and "abc"
        /// stays a string. DbType is set to Object in every non-empty case.
        /// </summary>
        private void CreateSqlParameter(string parameterName, string value)
        {

            IDbDataParameter param = _cmd.CreateParameter();
            param.ParameterName = _paramToken + parameterName;
            int int32value;
            double doublevalue;
            DateTime dtvalue;
            if (!String.IsNullOrEmpty(value))
            {
                if (int.TryParse(value, out int32value))
                {

                    param.Value = int32value;
                    param.DbType = DbType.Object;
                }
                else if (double.TryParse(value, out doublevalue))
                {

                    param.Value = doublevalue;
                    param.DbType = DbType.Object;
                }
                else if (DateTime.TryParse(value, out dtvalue))
                {

                    param.Value = dtvalue;
                    param.DbType = DbType.Object;
                }
                else
                {

                    param.Value = value;
                    param.DbType = DbType.Object;
                }
            }
            else
            {
                // A null or empty value is sent as DBNull, and DbType is left at the parameter's
                // default.
                param.Value = System.DBNull.Value;
            }

            _cmd.Parameters.Add(param);

        }

        string CreateTableColsforOldDatabase()
        {
            StringBuilder sb = new StringBuilder();

            IDictionary<string, string> mapCols = CreateMapCols();
            int count = 0;
            foreach (KeyValuePair<string, string> kvp in mapCols)
            {

                sb.Append(OperationHelper.QuoteName(kvp.Key));
                sb.Append(" MEMO");
                // The separator goes between entries and not after the last one, so two columns
                // yield "x MEMO , y MEMO" with each name as QuoteName returns it.
                if (count < mapCols.Count - 1)
                    sb.Append(" , ");
                count++;
            }

            return sb.ToString();
        }

        void CreateInsertColsWithHeaders(out string colNames, out string values, MIRORELItem item)
        {

            colNames = "";
            values = "";

            foreach (string header in item.ListAttrs())
            {

                if (colNames.Length > 0)
                {
                    colNames = colNames + ",";
                    values = values + ",";
                }
                // Header names are bracket-quoted here with QuoteIdentifier, whereas
                // CreateTableColsforOldDatabase uses OperationHelper.QuoteName.
                colNames = colNames + QuoteIdentifier(header);
                values = values + _paramToken;
                IDbDataParameter param = _cmd.CreateParameter();
                // Parameters are named value1, value2, … from the command's current parameter
                // count. The statement text holds only the bare token for each value.
                param.ParameterName = _paramToken + "value" + (_cmd.Parameters.Count + 1);
                // A missing attribute is sent as an empty string rather than DBNull.
                param.Value = (object)item.GetAttr(header) ?? "";
                _cmd.Parameters.Add(param);
            }
        }

        /// <summary>
        /// dstColCount is the table's existing column count, so the VALUES list can fill every
        /// column even when the item has fewer values.
        /// </summary>
        void CreateInsertColsWithoutHeaders(out string values, MIRORELItem item, int dstColCount)
        {
            StringBuilder sb = new StringBuilder();

            int srcColCount = item.GetAttrCount("value");

            // The loop runs for the larger of the two counts. With 2 item values and 4 table
            // columns, value3 and value4 get "" and therefore become DBNull in CreateSqlParameter.
            for (int i = 0; i < srcColCount || i < dstColCount; i++)
            {
                if (i != 0)
                {
                    sb.Append(",");
                }
                string paramName = "value" + (i + 1);
                sb.Append(_paramToken);
                string paramValue = (i < srcColCount) ? item.GetAttr("value", i) : "";
                if (paramValue.Length > MAX_COL_LENGTH)
                {
                    paramValue = paramValue.Substring(0, MAX_COL_LENGTH - 10) + " ... ";
                }
                CreateSqlParameter(paramName, paramValue);

            }

            values = sb.ToString();
        }

        /// <summary>
        /// Builds the SET list for UpdateWithoutHeaders, one assignment for each value the item
        /// holds.
        /// </summary>
        void CreateUpdateColsWithoutHeaders(out string colNames, MIRORELItem item)
        {
            StringBuilder sb = new StringBuilder();

            int srcColCount = item.GetAttrCount("value");
            for (int i = 0; i < srcColCount; i++)
            {
                if (i != 0)
                    sb.Append(",");

                string paramName = "value" + (i + 1);
                // Columns are addressed by position as F1, F2, …. Two values give
                // "F1=<token>,F2=<token>", with parameters value1 and value2 added in that order.
                sb.Append("F" + (i + 1) + "=" + _paramToken);
                string paramValue = item.GetAttr("value", i);
                if (paramValue.Length > MAX_COL_LENGTH)
                {
                    paramValue = paramValue.Substring(0, MAX_COL_LENGTH - 10) + " ... ";
                }
                CreateSqlParameter(paramName, paramValue);
            }

            colNames = sb.ToString();
        }
    }
}
