using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Security;
using System.Security.Permissions;
using System.Transactions;
using MelmeTro.Support;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  /// The license provider attribute is what LicenseManager.Validate reads in the constructor to
  /// find ExcelConnectionLicenseProvider for this type.
  /// </summary>
  [LicenseProvider(typeof(ExcelConnectionLicenseProvider))]
  [Designer("System.Data.RSSBus.Excel.ExcelConnectionDesigner, System.Data.RSSBus.Excel.Designer, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
  [ToolboxItem("System.Data.RSSBus.Excel.ExcelConnectionToolboxItem, System.Data.RSSBus.Excel.Designer, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
  public class ExcelConnection : ExcelConnectionBase, IDbConnection
  {

    #region License stuff
    private string runtimeLicenseKey;
    private License license;
    private static readonly object licenseContextKey = new object();
    #endregion
  
    [ParenthesizePropertyName(true)]
    [Description("Information about the component. Click to visit the product web page.")]
    [DefaultValue("RSSBus ADO.NET Provider for Excel - www.rssbus.example")]
    [Editor(typeof(AboutExcelConnectionTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public string About
    {
      get
      {
        // The setter does nothing, so this value never changes. The property exists so the
        // designer shows the about-box editor next to it.
        return "RSSBus ADO.NET Provider for Excel [Build 4829]";
      }
      set
      {
      
      }
    }
  
    /// <summary>
    /// Builds the one-row DataSourceInformation table that GetSchema() returns by default. Each
    /// column added here must get a value in the row below, or that cell stays DBNull.
    /// </summary>
    internal override DataTable BuildDataSourceInformation()
    {
      DataTable schemaTable = new DataTable ();
      schemaTable.Columns.Add(ExcelConnectionBase.OrderByColumnsInSelectColumn, typeof(System.Boolean));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsNamedParametersColumn, typeof(System.Boolean));
      schemaTable.Columns.Add(ExcelConnectionBase.QuotePrefixColumn, typeof(string));
      schemaTable.Columns.Add(ExcelConnectionBase.QuoteSuffixColumn, typeof(string));
      schemaTable.Columns.Add(ExcelConnectionBase.ParameterMarkerColumn, typeof(string));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsPositionalParametersColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsBatchQueriesColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsMultipleResultsColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsTransactionsColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsSchemasColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsCatalogsColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.IsCaseSensitiveColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.SupportsSavepointsColumn, typeof(bool));
      schemaTable.Columns.Add(ExcelConnectionBase.GroupByBehaviorColumn, typeof(int));
      schemaTable.Columns.Add(ExcelConnectionBase.ParameterNamePatternColumn, typeof(string));
      schemaTable.Columns.Add(ExcelConnectionBase.ParameterMarkerFormatColumn, typeof(string));
      schemaTable.Columns.Add(ExcelConnectionBase.ParameterNameMaxLengthColumn, typeof(int));
      schemaTable.Columns.Add(ExcelConnectionBase.DataSourceProductNameColumn, typeof(string));
      schemaTable.Columns.Add(ExcelConnectionBase.DataSourceProductVersionColumn, typeof(string));
      schemaTable.Columns.Add(DbMetaDataColumnNames.NumberOfIdentifierParts, typeof(int));
      
      DataRow dr = schemaTable.NewRow();
      dr[ExcelConnectionBase.OrderByColumnsInSelectColumn] = false;
      dr[ExcelConnectionBase.SupportsNamedParametersColumn] = true;
      // Identifiers are quoted with square brackets, so a table named My Sheet is written as [My
      // Sheet].
      dr[ExcelConnectionBase.QuotePrefixColumn] = "[";
      dr[ExcelConnectionBase.QuoteSuffixColumn] = "]";
      dr[ExcelConnectionBase.ParameterMarkerColumn] = "@";
      dr[ExcelConnectionBase.SupportsPositionalParametersColumn] = true;
      dr[ExcelConnectionBase.SupportsBatchQueriesColumn] = false;
      dr[ExcelConnectionBase.SupportsMultipleResultsColumn] = false;
      dr[ExcelConnectionBase.SupportsTransactionsColumn] = false;
      dr[ExcelConnectionBase.SupportsSchemasColumn] = false;
      dr[ExcelConnectionBase.SupportsCatalogsColumn] = false;
      dr[ExcelConnectionBase.IsCaseSensitiveColumn] = false;
      dr[ExcelConnectionBase.SupportsSavepointsColumn] = false;
      dr[ExcelConnectionBase.GroupByBehaviorColumn] = 0;
      // Parameter names start with @, then a letter, underscore, @ or #. They must be followed by
      // whitespace or the end of the text.
      dr[ExcelConnectionBase.ParameterNamePatternColumn] = @"@[\p{Lo}\p{Lu}\p{Ll}\p{Lm}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Lm}\p{Nd}\uff3f_@#\$]*(?=\s+|$)";
      // The parameter marker format puts @ before the name, so a parameter named id is written
      // @id.
      dr[ExcelConnectionBase.ParameterMarkerFormatColumn] = "@{0}";
      dr[ExcelConnectionBase.ParameterNameMaxLengthColumn] = 180;
      dr[ExcelConnectionBase.DataSourceProductNameColumn] = "RSSBus ADO.NET Provider for Excel";
      dr[ExcelConnectionBase.DataSourceProductVersionColumn] = "1.0.4829.0";
      // Identifiers have one part only, with no schema or catalog prefix.
      dr[DbMetaDataColumnNames.NumberOfIdentifierParts] = 1;
      
      schemaTable.Rows.Add(dr);
      return schemaTable;
    }
  
    private static Object Validate() 
    {
      return null;
    }
  
    /// <summary>Try and validate the license, but just ignore any exceptions raised during validation.</summary>
    private static Object TryValidate() 
    {
      Object providerInfo = null;
  
      try 
      {
        // Validate always returns null, so this method always returns null too. That sends the
        // constructor to the plain LicenseManager.Validate branch.
        providerInfo = Validate();
      }
      catch 
      {
        return null;
      }

      return providerInfo;
    }
  
    public ExcelConnection() : this("") { }

    /// <summary>
    /// The finalizer calls into the engine even when Dispose was never called. Keep it free of
    /// managed members that may already be finalized.
    /// </summary>
    ~ExcelConnection() {
      ConnectionEngine.DisposeConnection();
    }

    /// <summary>
    ///  Initializes a new instance of the ExcelConnection class.
    /// </summary>
    public ExcelConnection(string connectionString) : this(connectionString, null) { }
    
    private ExcelConnectionStringBuilder connectionStringBuilder = new ExcelConnectionStringBuilder();

    private bool licenseInitialized = false;
    private int licenseState = -1;

    public ExcelConnection(string connectionString, string rtk)
    {
      // The connection string is set before any license work, so a bad string throws before
      // licensing starts.
      this.ConnectionString = connectionString;

      LicenseContext licenseContextSaved;

      // Under Mono the license is marked as set up, and none of the license checks below run.
      bool MONO = Type.GetType ("Mono.Runtime") != null;
      if (MONO)
      {
        licenseInitialized = true;
      }
      else
      {
        // An explicit runtime key is checked right away, and ApplyLicenseSettings will not check
        // it again.
        if (rtk != null)
        {
          runtimeLicenseKey = rtk;
          LicenseKeyStore.J(14, typeof(ExcelConnection), rtk, ref licenseState);
          licenseInitialized = true;
        }
        else
        {
          // Try to set the license saved in the .licenses file as the SavedLicenseKey
          if ((TryValidate () != null) && (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) 
          {
            // CurrentContext is process-wide. The lock on typeof(LicenseManager) and LockContext
            // keep other threads from swapping it while it is replaced. The finally block always
            // puts the saved context back.
            lock (typeof(LicenseManager)) 
            {
              licenseContextSaved = LicenseManager.CurrentContext;
              try 
              {
                LicenseManager.CurrentContext = new EmbeddedLicenseContext();
                LicenseManager.LockContext(licenseContextKey);
                LicenseManager.Validate(typeof(ExcelConnection), this);
              } 
              catch (Exception)
              {      
              }
              finally 
              {
                LicenseManager.UnlockContext(licenseContextKey);
                LicenseManager.CurrentContext = licenseContextSaved;
              }
            }
          }
          else
          {
            // This call may throw LicenseException when no valid license is found, so construction
            // fails.
            license = LicenseManager.Validate(typeof(ExcelConnection), this);
          }
        }
      }
    }
    
    /// <summary>
    ///  Runtime license key (derived automatically from the development license)
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [Category("Excel")]
    [Browsable(false)]
    [Description("Runtime license key (derived automatically from the development license).")]
    [DefaultValue("")]
    public string RuntimeLicense
    {
      get
      {
        try 
        {
          // A key that is already stored is returned as is. Only an empty key triggers a lookup.
          if ((this.runtimeLicenseKey != null) && (this.runtimeLicenseKey.Length > 0))
            return this.runtimeLicenseKey;

          int providerInfo = 0;
          this.runtimeLicenseKey = LicenseKeyStore.Y(14, typeof(ExcelConnection), ref providerInfo);
        }
        catch (Exception)
        {
        }
        // Errors during the lookup are ignored, and callers get "" instead of null.
        return this.runtimeLicenseKey ?? "";
      }
      set
      {
        // Null or empty values are ignored. The special value "-" clears the stored key.
        if ((value != null) && (value.Length > 0))
          this.runtimeLicenseKey = value;
        if (value == "-")
          this.runtimeLicenseKey = null;
      }
    }

    /// <summary>
    ///  Gets or sets the string used to connect to the data source.
    /// </summary>
    public override string ConnectionString
    {
      get
      {
        return connectionStringBuilder.ConnectionString;
      }
      set
      {
        // EnsureClosed() is called before the builder is updated. Keep this order if it depends on the old
        // settings.
        EnsureClosed();
        connectionStringBuilder.ConnectionString = value;
      }
    }

    /// <summary>
    ///  Gets the length of time (in seconds) to wait for a connection to open.
    /// </summary>
    public override int ConnectionTimeout
    {
      get
      {
        return ConnectionEngine.GetTimeout();
      }
    }

    /// <summary>
    ///  Gets the name of the current database or the database to be used after a connection is opened.
    /// </summary>
    public override string Database
    {
      get
      {
        return "";
      }
    }

    /// <summary>
    ///  Gets the name of the database server.
    /// </summary>
    public override string DataSource
    {
      get
      {
        return "RSSBus ADO.NET Provider for Excel";
      }
    }

    /// <summary>
    /// The provider factory for creating provider objects.
    /// </summary>
    protected override DbProviderFactory DbProviderFactory
    {
      get
      {
        return this.ProviderFactory;
      }
    }

    public ExcelProviderFactory ProviderFactory
    {
      get
      {
        return ExcelProviderFactory.Instance;
      }
    }

    /// <summary>
    ///  Gets the version of the driver
    /// </summary>
    public override string ServerVersion
    {
      get
      {
        return "1.0.4829.0";
      }
    }

    /// <summary>
    ///  Indicates the state of the ExcelConnection during the most recent network operation performed on the connection.
    /// </summary>
    public override ConnectionState State
    {
      get
      {
        // Only Closed (0) and Open (1) are ever reported.
        return ConnectionEngine.IsInitialized () ? ConnectionState.Open : ConnectionState.Closed;
      }
    }

    /// <summary>
    ///  Begins a database transaction.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      return BeginTransaction(isolationLevel);
    }

    /// <summary>
    ///  Begins a database transaction with the specified isolation level.
    /// </summary>
    public ExcelTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
      // The isolation level is ignored, and ExcelTransaction always reports ReadCommitted.
      return new ExcelTransaction(this);
    }

    /// <summary>
    ///  Enlist to a transaction
    /// </summary>
    public override void EnlistTransaction(Transaction transaction)
    {
    }

    /// <summary>
    ///  Changes the current database for an open ExcelConnection.
    /// </summary>
    public override void ChangeDatabase(string databaseName)
    {
      return;
    }

    /// <summary>
    ///  Closes the connection to the database.  This is the preferred method of closing any open connection.
    /// </summary>
    public override void Close()
    {
      try
      {
        ConnectionEngine.Reset();
      }
      catch (Exception e)
      {
        throw ExceptionTranslator.WrapException(e);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        Close();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    ///  Creates and returns a DbCommand object associated with the provider
    /// </summary>
    protected override DbCommand CreateDbCommand()
    {
      return new ExcelCommand("", this);
    }

    /// <summary>
    ///  Creates and returns a DbCommand object associated with the current connection.
    /// </summary>
    public ExcelCommand CreateCommand()
    {
      return new ExcelCommand("", this);
    }

    /// <summary>
    ///  Opens a database connection with the property settings specified by the ConnectionString.
    /// </summary>
    public override void Open()
    {
      // Calling Open on a connection that is already open throws instead of reopening it.
      if (ConnectionEngine.IsInitialized ())
      {
        throw ExceptionTranslator.CreateError(200);
      }

      try
      {
        // Every setting is pushed to the engine as a string before Initialize() runs, so all values must
        // be in place first. Booleans become "True" or "False".
        ConnectionEngine.SetConnectionOption("AllowFormula", connectionStringBuilder.AllowFormula.ToString());
        ConnectionEngine.SetConnectionOption("AutoCache", connectionStringBuilder.AutoCache.ToString());
        ConnectionEngine.SetConnectionOption("AutoDiscoverColumnType", connectionStringBuilder.AutoDiscoverColumnType.ToString());
        ConnectionEngine.SetConnectionOption("CacheLocation", connectionStringBuilder.CacheLocation);
        ConnectionEngine.SetConnectionOption("EmptyTextMode", connectionStringBuilder.EmptyTextMode);
        ConnectionEngine.SetConnectionOption("ExcelFile", connectionStringBuilder.ExcelFile);
        ConnectionEngine.SetConnectionOption("Header", connectionStringBuilder.Header.ToString());
        ConnectionEngine.SetConnectionOption("IgnoreCalcError", connectionStringBuilder.IgnoreCalcError.ToString());
        ConnectionEngine.SetConnectionOption("Location", connectionStringBuilder.Location);
        ConnectionEngine.SetConnectionOption("Logfile", connectionStringBuilder.Logfile);
        ConnectionEngine.SetConnectionOption("Offline", connectionStringBuilder.Offline.ToString());
        ConnectionEngine.SetConnectionOption("Orientation", connectionStringBuilder.Orientation);
        ConnectionEngine.SetConnectionOption("Other", connectionStringBuilder.Other);
        ConnectionEngine.SetConnectionOption("PseudoColumns", connectionStringBuilder.PseudoColumns);
        ConnectionEngine.SetConnectionOption("Recalculate", connectionStringBuilder.Recalculate.ToString());
        ConnectionEngine.SetConnectionOption("RTK", connectionStringBuilder.RTK);
        ConnectionEngine.SetConnectionOption("Tables", connectionStringBuilder.Tables);
        ConnectionEngine.SetConnectionOption("Verbosity", connectionStringBuilder.Verbosity);
        ConnectionEngine.SetConnectionOption("Version", connectionStringBuilder.Version);
        ConnectionEngine.Initialize();

        LogSettings.Location = ConnectionEngine.GetLocationOrCurrentDirectory();
        LogSettings.LogFile = connectionStringBuilder.Logfile;
        
        // If Verbosity does not parse as a number, for example when empty, the log level falls
        // back to 1.
        int level = 1;
        bool ok = Int32.TryParse(connectionStringBuilder.Verbosity, out level);
        LogSettings.Verbosity = (ok ? level : 1);
      }
      catch (ArgumentException)
      {
        throw;
      }
      catch (DbException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw ExceptionTranslator.WrapException(e);
      }
    }

    /// <summary>
    /// The key is resolved only once. An explicit key set earlier wins over the RTK value from the
    /// connection string.
    /// </summary>
    internal void ApplyLicenseSettings()
    {
      if (!this.licenseInitialized)
      {
        if (!String.IsNullOrEmpty(connectionStringBuilder.RTK))
        {
          if (String.IsNullOrEmpty(this.runtimeLicenseKey))
          {
            this.runtimeLicenseKey = connectionStringBuilder.RTK;
          }
        }
        LicenseKeyStore.J(14, typeof(ExcelConnection), this.runtimeLicenseKey, ref this.licenseState);
        this.licenseInitialized = true;
      }
      // A license state from 1 to 30, inclusive, puts the engine in trial mode with a row limit
      // of 20. Zero, negative values and values above 30 leave it unchanged.
      if ((this.licenseState > 0) && (this.licenseState <= 30))
      {
        ConnectionEngine.rb = 20;
        ConnectionEngine.re = true;
      }
    }

    public System.Collections.Hashtable GetLastResult()
    {
      return GetLastResultAttributes();
    }

    /// <summary>
    ///  Perform a test connection
    /// </summary>
    public void TestConnection()
    {
      RunTestConnection();
    }

    /// <summary>
    ///  Returns schema information for the data source of this DbConnection.
    /// </summary>
    public override DataTable GetSchema()
    {
      return GetSchema("DataSourceInformation");
    }

    /// <summary>
    ///  Returns schema information for the data source of this DbConnection.
    /// </summary>
    public override DataTable GetSchema(string collection)
    {
      return GetSchema(collection, null);
    }

    /// <summary>
    ///  Returns schema information for the data source of this DbConnection.
    /// </summary>
    public override DataTable GetSchema(string collection, string[] restrictions)
    {
      // Schema queries need an open connection. On a closed connection they throw before any
      // lookup.
      if (!ConnectionEngine.IsInitialized ())
      {
        throw ExceptionTranslator.CreateError(201);
      }

      try
      {
        return BuildSchema(collection, restrictions);
      }
      catch (DbException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw ExceptionTranslator.WrapException(e);
      }
    }

    internal override DataTable FillSchemaTable(String commandText, String parameterName, String parameterValue, DataTable table)
    {
      // The parameter value is passed as a string. The adapter fills the table the caller passes
      // in and returns that same table.
      ExcelCommand command = new ExcelCommand(commandText, this);
      command.Parameters.AddWithValue(parameterName, parameterValue);
      using (ExcelDataAdapter adapter = new ExcelDataAdapter(command))
      {
        adapter.Fill(table);
        return table;
      }
    }

    /// <summary>
    /// These methods are virtual and do nothing, so ExcelTransaction.Commit and Rollback have no
    /// effect unless a subclass overrides them.
    /// </summary>
    public virtual void CommitTransaction() { }

    public virtual void RollbackTransaction() { }
    
  public string Config(String config)
  {
    ConfigRequest args = new ConfigRequest(config);
    return ConnectionEngine.ResolveProcedureResult(args);
  }
  }
}
