using System;
using System.ComponentModel;
using System.Data.Common;
using System.Collections.Generic;

namespace System.Data.MelmeTro.Excel {
    /// <summary>
    /// A designer helper for the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder object.
    /// </summary>
    [DefaultProperty("Location")]
    public class ExcelConnectionStringBuilder : DbConnectionStringBuilder {
          private bool allowFormula;
          private bool autoCache;
          private bool autoDiscoverColumnType;
          private string cacheLocation;
          private string emptyTextMode;
          private string excelFile;
          private bool header;
          private bool ignoreCalcError;
          private string location;
          private string logfile;
          private bool offline;
          private string orientation;
          private string other;
          private string pseudoColumns;
          private bool recalculate;
          private string rtk;
          private string tables;
          private string verbosity;
          private string version;

        #region ctor
        
        /// <summary>
        /// Initializes a new instance of the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder class.
        /// </summary>
        /// <remarks>
        /// You can use the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder object to create connection strings for use with
        /// the System.Data.RSSBus.Excel.ExcelConnection object.
        /// </remarks>
        public ExcelConnectionStringBuilder() : this("") {
        }

        /// <summary>
        /// Initializes a new instance of the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder class.
        /// </summary>
        /// <remarks>
        /// You can use the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder object to create connection strings for use with
        /// the System.Data.RSSBus.Excel.ExcelConnection object.
        /// </remarks>
        public ExcelConnectionStringBuilder(string connString) {
          // Clear must run before the connection string is assigned, because it resets every field
          // to its default. GetDefaultConnectionString reads Offline from those fields when
          // connString is empty.
          Clear();
          // An empty or null connString goes through the ConnectionString setter below and becomes
          // the default string, so a new builder is never left with an empty connection string.
          ConnectionString = connString;
        }
        #endregion ctor

        #region Properties
        /// <summary>
        /// Gets and sets the value of the ConnectionString property.
        /// </summary>
        /// <value>The object you want to get/set the ConnectionString property from/to.</value>
        /// <remarks>
        /// An empty value is replaced by <see cref="GetDefaultConnectionString"/>.
        /// </remarks>
        public new string ConnectionString {
            get {
                return base.ConnectionString;
            }
            set {
                // Null and empty are treated the same here. Either one replaces the whole
                // connection string with the default rather than leaving it blank.
                var connect = !String.IsNullOrEmpty(value);
                if (!connect) {
                    // This only writes the base string. The typed fields keep whatever values they
                    // already had, so Offline must be correct before this runs.
                    base.ConnectionString = GetDefaultConnectionString();
                }
                else {
                    base.ConnectionString = value;
                }
            }
        }

        /// <summary>
        /// Gets the default connection string.
        /// </summary>
        /// <returns>The default connection string.</returns>
        public string GetDefaultConnectionString() {
            // With Offline at its default of false, this yields "Offline=False". The bool is
            // formatted by String.Format, so the case matches what SetValue stores.
            return String.Format("Offline={0}", Offline);
        }

        /// <summary>
        /// Determines whether or not to treat values starting with an equals (=) as formulas during inserts and updates.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(true)]
        [DisplayName(@"Allow Formula")]
        [Description(@"Whether or not to treat values starting with an equals (=) as formulas during inserts and updates.")]
        [Category("Data")]
        public bool AllowFormula {
            // The getter reads the cached field, not the base dictionary. After a direct
            // ConnectionString assignment, the field can differ from the text in the string.
            get {
              return this.allowFormula;
            }
            set {
              // The field is written before SetValue, so a read made from inside SetValue already
              // sees the new value.
              this.allowFormula = value;
              // The key must be the spaced form. Remove matches only the spaced form, and the
              // connection string shows this exact text.
              SetValue("Allow Formula", value);
            }
        }

        /// <summary>
        /// Controls automatic caching of data returned by the provider.
        /// </summary>
        [DisplayName(@"Auto Cache")]
        [RefreshProperties(RefreshProperties.All)]
        [Description(@"Controls automatic caching of data returned by the provider.")]
        [DefaultValue(false)]
        [Category("Caching")]
        public bool AutoCache {
            get {
              return this.autoCache;
            }
            set {
              this.autoCache = value;
              SetValue("Auto Cache", value);
            }
        }

        /// <summary>
        /// Indicates whether to auto discover the column data types.
        /// </summary>
        [DefaultValue(false)]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Data")]
        [DisplayName(@"Auto Discover Column Type")]
        [Description(@"Indicates whether to auto discover the column data types.")]
        public bool AutoDiscoverColumnType {
            get {
              return this.autoDiscoverColumnType;
            }
            set {
              this.autoDiscoverColumnType = value;
              SetValue("Auto Discover Column Type", value);
            }
        }

        /// <summary>
        /// Specifies the path and file name of the cache database.
        /// </summary>
        [Description(@"Specifies the path and file name of the cache database.")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Caching")]
        [DisplayName(@"Cache Location")]
        [DefaultValue("")]
        public string CacheLocation {
            get {
              return this.cacheLocation;
            }
            set {
              // The value is stored as text in the connection string. A null value is written as
              // an empty string, but the field keeps the null.
              this.cacheLocation = value;
              SetValue("Cache Location", value);
            }
        }

        /// <summary>
        /// Indicates how to output the empty cells. The possible values are: EmptyAsNull, NullAsEmpty, AsIs.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue("AsIs")]
        [Category("Data")]
        [DisplayName(@"Empty Text Mode")]
        [Description(@"Indicates how to output the empty cells. The possible values are: EmptyAsNull, NullAsEmpty, AsIs.")]
        public string EmptyTextMode {
            get {
              return this.emptyTextMode;
            }
            set {
              // The setter accepts any text. The listed values EmptyTextMode, NullAsEmpty and AsIs
              // are not checked here.
              this.emptyTextMode = value;
              SetValue("Empty Text Mode", value);
            }
        }

        /// <summary>
        /// The location of an Excel file.
        /// </summary>
        [DisplayName(@"Excel File")]
        [RefreshProperties(RefreshProperties.All)]
        [MyBrowsable]
        [Description(@"The location of an Excel file.")]
        [DefaultValue("")]
        [Category("Data")]
        public string ExcelFile {
            get {
              return this.excelFile;
            }
            set {
              // Stored under the key "Excel File". The joined form "ExcelFile" also reads and
              // writes this property through the indexer.
              this.excelFile = value;
              SetValue("Excel File", value);
            }
        }

        /// <summary>
        /// Indicates whether the first row should be used as column headers.
        /// </summary>
        [Category("Data")]
        [DisplayName(@"Header")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(true)]
        [Description(@"Indicates whether the first row should be used as column headers.")]
        public bool Header {
            get {
              return this.header;
            }
            set {
              this.header = value;
              SetValue("Header", value);
            }
        }

        /// <summary>
        /// Indicates whether to ignore errors that occurred during the calculation.
        /// </summary>
        [DisplayName(@"Ignore Calc Error")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Data")]
        [DefaultValue(false)]
        [Description(@"Indicates whether to ignore errors that occurred during the calculation.")]
        public bool IgnoreCalcError {
            get {
              return this.ignoreCalcError;
            }
            set {
              this.ignoreCalcError = value;
              SetValue("Ignore Calc Error", value);
            }
        }

        /// <summary>
        /// A path to the directory that contains the schema files defining tables, views, and stored procedures for the RSSBus ADO.NET Provider for Excel.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue("")]
        [DisplayName(@"Location")]
        [Category("Schema")]
        [Description(@"A path to the directory that contains the schema files defining tables, views, and stored procedures for the RSSBus ADO.NET Provider for Excel.")]
        public string Location {
            get {
              return this.location;
            }
            set {
              this.location = value;
              SetValue("Location", value);
            }
        }

        /// <summary>
        /// A path to the log file.
        /// </summary>
        [DisplayName(@"Logfile")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue("")]
        [Category("Logging")]
        [Description(@"A path to the log file.")]
        public string Logfile {
            get {
              return this.logfile;
            }
            set {
              this.logfile = value;
              SetValue("Logfile", value);
            }
        }

        /// <summary>
        /// Forces the RSSBus ADO.NET Provider for Excel to work in offline mode.
        /// </summary>
        [DisplayName(@"Offline")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Caching")]
        [Description(@"Forces the RSSBus ADO.NET Provider for Excel to work in offline mode.")]
        [DefaultValue(false)]
        public bool Offline {
            get {
              return this.offline;
            }
            set {
              this.offline = value;
              // Writing this only updates the entry. GetDefaultConnectionString reads the field
              // later, when an empty connection string is assigned.
              SetValue("Offline", value);
            }
        }

        /// <summary>
        /// Indicates whether the data in Excel is laid out horizontally or vertically.
        /// </summary>
        [DefaultValue("Vertical")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName(@"Orientation")]
        [Category("Data")]
        [Description(@"Indicates whether the data in Excel is laid out horizontally or vertically.")]
        public string Orientation {
            get {
              return this.orientation;
            }
            set {
              // The setter accepts any text. Clear and Remove restore "Vertical".
              this.orientation = value;
              SetValue("Orientation", value);
            }
        }

        /// <summary>
        /// The other parameters necessary to connect to a data source, e.g. username and password when applicable.
        /// </summary>
        [DisplayName(@"Other")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("")]
        [Description(@"The other parameters necessary to connect to a data source, e.g. username and password when applicable.")]
        [DefaultValue("")]
        public string Other {
            get {
              return this.other;
            }
            set {
              this.other = value;
              SetValue("Other", value);
            }
        }

        /// <summary>
        /// Indicates whether or not to include pseudo-columns as columns to the table.
        /// </summary>
        [DefaultValue("")]
        [DisplayName(@"Pseudo Columns")]
        [Description(@"Indicates whether or not to include pseudo-columns as columns to the table.")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("")]
        public string PseudoColumns {
            get {
              return this.pseudoColumns;
            }
            set {
              this.pseudoColumns = value;
              SetValue("Pseudo Columns", value);
            }
        }

        /// <summary>
        /// Indicates whether to recalculate all formulas when data is read.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Category("Data")]
        [Description(@"Indicates whether to recalculate all formulas when data is read.")]
        [DefaultValue(true)]
        [DisplayName(@"Recalculate")]
        public bool Recalculate {
            get {
              return this.recalculate;
            }
            set {
              this.recalculate = value;
              SetValue("Recalculate", value);
            }
        }

        /// <summary>
        /// The runtime key for the RSSBus ADO.NET Provider for Excel.
        /// </summary>
        [DisplayName(@"RTK")]
        [DefaultValue("")]
        [RefreshProperties(RefreshProperties.All)]
        [Description(@"The runtime key for the RSSBus ADO.NET Provider for Excel.")]
        [Category("")]
        public string RTK {
            get {
              return this.rtk;
            }
            set {
              // The value is written into the connection string as plain text, like every other
              // setting.
              this.rtk = value;
              SetValue("RTK", value);
            }
        }

        /// <summary>
        /// Comma separated list of tables to be listed by the RSSBus ADO.NET Provider for Excel. E.g., Tables=TableA,TableB,TableC;.
        /// </summary>
        [Description(@"Comma separated list of tables to be listed by the RSSBus ADO.NET Provider for Excel. E.g., Tables=TableA,TableB,TableC;.")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Schema")]
        [DisplayName(@"Tables")]
        [DefaultValue("")]
        public string Tables {
            get {
              return this.tables;
            }
            set {
              // The value is kept as one comma-separated string, for example "TableA,TableB". It
              // is not split here.
              this.tables = value;
              SetValue("Tables", value);
            }
        }

        /// <summary>
        /// The verbosity level for the logging.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName(@"Verbosity")]
        [DefaultValue("1")]
        [Category("Logging")]
        [Description(@"The verbosity level for the logging.")]
        public string Verbosity {
            get {
              return this.verbosity;
            }
            set {
              // Verbosity is kept as text, and its default is the string "1", not a number.
              this.verbosity = value;
              SetValue("Verbosity", value);
            }
        }

        /// <summary>
        /// The version of the Excel file being used. This value may be AUTO, 95, 97-2003, 2007.
        /// </summary>
        [DefaultValue("AUTO")]
        [DisplayName(@"Version")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Misc")]
        [Description(@"The version of the Excel file being used. This value may be AUTO, 95, 97-2003, 2007.")]
        public string Version {
            get {
              return this.version;
            }
            set {
              // The setter accepts any text. Clear and Remove restore "AUTO".
              this.version = value;
              SetValue("Version", value);
            }
        }
        #endregion Properties

        /// <summary>
        /// Gets and sets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key of the items you want to read or write.</param>
        /// <value>The value of the item for a given key.</value>
        public override object this[string key] {
          get {
            object value = null;
            // The value comes from TryGetValue, which reads the typed fields. A known key always
            // succeeds here, even when it does not appear in the connection string, and the
            // default is returned in that case.
            if (TryGetValue(key, out value))
              return value;
            // An unknown key throws ArgumentException instead of returning null. Callers that only
            // want to probe a key should use TryGetValue.
            throw ExcelException(key);
          }
          set {
            // Keys are matched with or without spaces and in any case. The value is converted to
            // the property's type, so a text value that Convert.ToBoolean cannot parse throws
            // FormatException instead of returning false.
            if (!SetProperty(key, value)) {
              // Reached only when no setting matches the key. Nothing has been written at this
              // point, so the builder is left unchanged.
              throw ExcelException(key);
            }
          }
        }

        /// <summary>
        /// Clears the contents of the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder instance.
        /// </summary>
        /// <see cref="System.Data.Common.DbConnectionStringBuilder.Clear" />
        public override void Clear() {
            // The base entries are removed first and then each field is reset. These values must
            // stay equal to the DefaultValue attributes and to the values restored in Remove, or
            // the designer and the indexer will report different defaults.
            base.Clear();
            allowFormula = true;
            autoCache = false;
            autoDiscoverColumnType = false;
            cacheLocation = "";
            emptyTextMode = "AsIs";
            excelFile = "";
            header = true;
            ignoreCalcError = false;
            location = "";
            logfile = "";
            offline = false;
            orientation = "Vertical";
            other = "";
            pseudoColumns = "";
            recalculate = true;
            rtk = "";
            tables = "";
            verbosity = "1";
            version = "AUTO";
        }

        /// <summary>
        /// Removes the entry with the specified key from the System.Data.RSSBus.Excel.ExcelConnectionStringBuilder instance.
        /// </summary>
        /// <param name="key">The key of the key/value pair to be removed from the connection string in this System.Data.RSSBus.Excel.ExcelConnectionStringBuilder instance.</param>
        /// <returns>true if the key existed within the connection string and was removed; false if the key did not exist.</returns>
        /// <see cref="System.Data.Common.DbConnectionStringBuilder.Remove" />
        public override bool Remove(string key) {
            // Only the spaced key form is matched here, for example "Allow Formula" and not
            // "allowformula". The field is reset only when the base dictionary actually held the
            // key. If it did not, the field keeps its current value and the method moves on.
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Allow Formula") == 0 && base.Remove(key)) {
              allowFormula = true;
              // Each branch ends at the first match, so a key is removed at most once per call.
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Auto Cache") == 0 && base.Remove(key)) {
              autoCache = false;
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Auto Discover Column Type") == 0 && base.Remove(key)) {
              autoDiscoverColumnType = false;
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Cache Location") == 0 && base.Remove(key)) {
              cacheLocation = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Empty Text Mode") == 0 && base.Remove(key)) {
              emptyTextMode = "AsIs";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Excel File") == 0 && base.Remove(key)) {
              excelFile = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Header") == 0 && base.Remove(key)) {
              header = true;
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Ignore Calc Error") == 0 && base.Remove(key)) {
              ignoreCalcError = false;
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Location") == 0 && base.Remove(key)) {
              location = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Logfile") == 0 && base.Remove(key)) {
              logfile = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Offline") == 0 && base.Remove(key)) {
              offline = false;
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Orientation") == 0 && base.Remove(key)) {
              orientation = "Vertical";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Other") == 0 && base.Remove(key)) {
              other = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Pseudo Columns") == 0 && base.Remove(key)) {
              pseudoColumns = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Recalculate") == 0 && base.Remove(key)) {
              recalculate = true;
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "RTK") == 0 && base.Remove(key)) {
              rtk = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Tables") == 0 && base.Remove(key)) {
              tables = "";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Verbosity") == 0 && base.Remove(key)) {
              verbosity = "1";
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Version") == 0 && base.Remove(key)) {
              version = "AUTO";
              return true;
            }
          // Returned for unknown keys and for known keys that were not present in the connection
          // string.
          return false;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so each caller writes "throw
        /// ExcelException(key)" and the compiler sees that the path ends there. The message quotes
        /// the key exactly as the caller passed it.
        /// </summary>
        private Exception ExcelException(string key) {
            return new ArgumentException(string.Format("Keyword not supported '{0}'", key));
        }

        // Set a property, but do not perform validation.
        private void SetValue(string keyword, Object value) {
            // Every setting is stored in the base dictionary as text under its spaced key, such as
            // "Auto Cache". Convert.ToString turns a bool into "True" or "False", so setting
            // AutoCache to true gives "Auto Cache=True" in the connection string. A null string is
            // stored as an empty string.
            base[keyword] = Convert.ToString(value);
        }

        /// <summary>
        /// Retrieves a value corresponding to the supplied key from this instance.
        /// </summary>
        /// <param name="key">The key of the item to retrieve.</param>
        /// <param name="value">The value of the item corresponding to the supplied key.</param>
        /// <returns>true if key was found within the connection string, false otherwise.</returns>
        public override bool TryGetValue(string key, out object value) {
          // Any known key returns true with the current field value, whether or not the key was
          // ever set. That value is a default after Clear or Remove. Only an unknown key returns
          // false, and value is then null.
          value = null;
          // Both the spaced name and the joined name are accepted, and both compare with
          // OrdinalIgnoreCase, so "ALLOW FORMULA" and "AllowFormula" match this branch too.
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Allow Formula") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "allowformula") == 0) {
            value = AllowFormula;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Auto Cache") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "autocache") == 0) {
            value = AutoCache;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Auto Discover Column Type") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "autodiscovercolumntype") == 0) {
            value = AutoDiscoverColumnType;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Cache Location") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "cachelocation") == 0) {
            value = CacheLocation;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Empty Text Mode") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "emptytextmode") == 0) {
            value = EmptyTextMode;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Excel File") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "excelfile") == 0) {
            value = ExcelFile;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Header") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "header") == 0) {
            value = Header;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Ignore Calc Error") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "ignorecalcerror") == 0) {
            value = IgnoreCalcError;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Location") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "location") == 0) {
            value = Location;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Logfile") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "logfile") == 0) {
            value = Logfile;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Offline") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "offline") == 0) {
            value = Offline;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Orientation") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "orientation") == 0) {
            value = Orientation;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Other") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "other") == 0) {
            value = Other;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Pseudo Columns") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "pseudocolumns") == 0) {
            value = PseudoColumns;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Recalculate") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "recalculate") == 0) {
            value = Recalculate;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "RTK") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "rtk") == 0) {
            value = RTK;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Tables") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "tables") == 0) {
            value = Tables;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Verbosity") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "verbosity") == 0) {
            value = Verbosity;
            return true;
          }
          if (StringComparer.OrdinalIgnoreCase.Compare(key, "Version") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "version") == 0) {
            value = Version;
            return true;
          }
          // Unknown keys give false here rather than an exception. This is what lets the indexer
          // getter tell a known key from an unknown one.
          return false;
        }

        // Sets the typed property matching the key; false if the key is unknown.
        private bool SetProperty(string key, object value) {
            // Values go through the public setters, so the field and the base string entry are
            // updated together. A null value becomes false for bool settings and an empty string
            // for text settings.
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Allow Formula") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "allowformula") == 0) {
              // Convert.ToBoolean accepts a bool or the text "True" or "False" in any case. Other
              // text throws FormatException.
              AllowFormula = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Auto Cache") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "autocache") == 0) {
              AutoCache = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Auto Discover Column Type") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "autodiscovercolumntype") == 0) {
              AutoDiscoverColumnType = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Cache Location") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "cachelocation") == 0) {
              CacheLocation = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Empty Text Mode") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "emptytextmode") == 0) {
              EmptyTextMode = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Excel File") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "excelfile") == 0) {
              ExcelFile = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Header") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "header") == 0) {
              Header = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Ignore Calc Error") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "ignorecalcerror") == 0) {
              IgnoreCalcError = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Location") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "location") == 0) {
              Location = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Logfile") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "logfile") == 0) {
              Logfile = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Offline") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "offline") == 0) {
              Offline = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Orientation") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "orientation") == 0) {
              Orientation = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Other") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "other") == 0) {
              Other = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Pseudo Columns") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "pseudocolumns") == 0) {
              PseudoColumns = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Recalculate") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "recalculate") == 0) {
              Recalculate = Convert.ToBoolean(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "RTK") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "rtk") == 0) {
              RTK = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Tables") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "tables") == 0) {
              Tables = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Verbosity") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "verbosity") == 0) {
              Verbosity = Convert.ToString(value);
              return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Compare(key, "Version") == 0 || StringComparer.OrdinalIgnoreCase.Compare(key, "version") == 0) {
              Version = Convert.ToString(value);
              return true;
            }
            // False makes the indexer setter throw ArgumentException for the key.
            return false;
        }
    }

    /// <summary>
    /// Attribute to specify whether to show the property
    /// in the designer property list or not
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class MyBrowsableAttribute : Attribute {
      /// <summary>
      /// Holds the value of the NamedInt property. It starts at zero when the attribute is used
      /// without naming it, as on ExcelFile.
      /// </summary>
      private int m_NamedInt;

      /// <summary>
      /// Attribute constructor 
      /// </summary>
      public MyBrowsableAttribute() {
        }

      /// <summary>
      /// Named int property for the attribute
      /// </summary>
      public int NamedInt {
        get {
          return m_NamedInt;
        }
        set {
          m_NamedInt = value;
        }
      }
    }
} // System.Data.RSSBus.Excel
