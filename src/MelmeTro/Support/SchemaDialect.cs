using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace MelmeTro.Support {

    /// <summary>
    /// Dialect which learns the column type names and the identifier quote
    /// from the schema information of the connection it opens.
    /// </summary>
    internal sealed class SchemaDialect : SqlDialect {
        private string dateTimeTypeName;
        private string decimalTypeName;
        private string intTypeName;
        private string floatTypeName;
        private string bigIntTypeName;
        private string stringTypeName;
        private string tinyIntTypeName;
        private string quoteSymbol;
        private string timeTypeName;
        private string provider = "";
        /// <summary>
        /// Definitions are loaded once, on the first connection this dialect opens, and reused for
        /// later connections.
        /// </summary>
        private Boolean definitionsLoaded = false;
        private ItemList<String> types = null;
        public SchemaDialect(String provider) {
            this.provider = provider;
        }

        public override String ProviderName() {
            return this.provider;
        }

        /**
         * Returns the timestamp definition for the datatype
         * @return string for "TIMESTAMP"
         */
        public override String DateTimeType() {
            
            return dateTimeTypeName;
        }

        /**
         * Returns the string (string) definition of the SQL Column Definition for REAL
         * type fields in a database
         * @return string REAL
    	 */
        public override String FloatType() {
            
            return floatTypeName;
        }

        /**
         * Returns the string definition for decimal types from the database
         * 
         * @return string for the "DECIMAL" type
         */
        public override String DecimalType() {
            
            return decimalTypeName;

        }

        /**
         * Returns the string (string) definition of the SQL Column Definition for LONG
         * type fields in a database
         * @return string LONG
         */
        public override String BigIntType() {

            return bigIntTypeName;
        }

        public override String IntType() {
            return intTypeName;
        }

        public override String TinyIntType() {
            return tinyIntTypeName;
        }

        /**
         * Returns the description for a timespan type from the database.
         * @return string for "TIME"
         */
        public override String TimeType() {
            
            return timeTypeName;
        }

        public override String GetStringType(int size) {
            // The size is appended in parentheses, e.g. varchar with size 2000 gives
            // "varchar(2000)".
            return stringTypeName + "(" + size + ")";
        }
        
        private String GetQuoteSymbol(DbConnection cnn) {
            String result = "\"";
            DataTable info = cnn.GetSchema("DataSourceInformation");
            // The pattern matches the text of a quoted identifier, so the quote is the character
            // it cannot match whole. Double quote is the result when the provider reports no
            // pattern or the pattern matches all three characters checked.
            if (info.Rows.Count > 0) {
                object pattern = info.Rows[0]["QuotedIdentifierPattern"];
                if (pattern != DBNull.Value) {
                    Regex regex = new Regex("^(?:" + pattern.ToString() + ")$");
                    if (!regex.IsMatch("[")) {
                        // Returns "[]" so QuoteIdentifier, which tests for "[", picks bracket
                        // quoting.
                        result = "[]";
                    }
                    else if (!regex.IsMatch("`")) {
                        result = "`";
                    }
                    else if (!regex.IsMatch("\"")) {
                        result = "\"";
                    }
                }

            }
            return result;
        }
        private void LoadDefinitions(DbConnection cnn) {
            // nvarchar is preferred over varchar; with neither reported by the provider, the
            // connection cannot be used by this dialect and loading throws.
            if (this.HasType(cnn, "nvarchar")) {
                stringTypeName = "nvarchar";
            }
            else if (this.HasType(cnn, "varchar")) {
                stringTypeName = "varchar";
            }
            else {
                throw new Exception("No suitable text column type can be loaded with driver: " + this.provider);
            }

            if (this.HasType (cnn, "tinyint")) {
                tinyIntTypeName = "tinyint";
            } else if (this.HasType (cnn, "smallint")) {
                tinyIntTypeName = "smallint";
            } else {
                // Falls back through tinyint and smallint to int for byte and bool columns.
                tinyIntTypeName = "int";
            }
            if (this.HasType(cnn, "int")) {
                intTypeName = "int";
            } else {
                intTypeName = "integer";
            }

            // bigint, decimal and time are used without checking that the provider reports them.
            bigIntTypeName = "bigint";
            decimalTypeName = "decimal";
            timeTypeName = "time";
            if (this.HasType(cnn, "float")) {
                floatTypeName = "float";
            } else {
                floatTypeName = "double";
            }

            if (this.HasType(cnn, "datetime")) {
                dateTimeTypeName = "datetime";
            } else {
                dateTimeTypeName = "timestamp";
            }

            quoteSymbol = this.GetQuoteSymbol(cnn);
        }

        private bool HasType(DbConnection cnn, string type) {
            // The type list is read from the schema once and cached for every later lookup.
            if (types == null) {
                types = this.LoadTypeNames(cnn);
            }

            type = type.ToLower();
            using (ItemEnumerator<String> it = types.GetItemEnumerator()) {
                while (it.MoveNext()) {
                    if (StringUtil.EqualsIgnoreCase(it.Current, type))
                        return true;
                }
            }
            return false;
        }
        private ItemList<String> LoadTypeNames(DbConnection cnn) {
            ItemList<String> names = new ItemList<String> ();
            // If the provider cannot return the DataTypes schema the list stays empty, so every
            // HasType is false and LoadDefinitions throws for the text type.
            try {
                // get the datatypes from the database if we possibly can.
                // failing this, the list stays empty.
                DataTable schemaValueTable = cnn.GetSchema ("DataTypes");
                foreach (DataRow row in schemaValueTable.Rows) {
                    String name = row ["TypeName"].ToString ();
                    names.Add (name.ToLower());
                }
            } catch (Exception) {
            }
            return names;
        }

        public override DbConnection CreateConnection(String connectionString) {
            DbConnection connection = base.CreateConnection(connectionString);
            
            // The connection is opened here because schema queries need an open connection;
            // DbSession.Open checks the state before opening again.
            connection.Open();

            if (!definitionsLoaded) {
                this.LoadDefinitions(connection);
                definitionsLoaded = true;
            }

            return connection;
        }

        public override String IdentifierQuote() {
            return quoteSymbol;
        }
    }



}
