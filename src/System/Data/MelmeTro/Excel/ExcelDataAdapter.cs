using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using MelmeTro.Support;

namespace System.Data.MelmeTro.Excel
{
  [Designer("System.Data.RSSBus.Excel.ExcelDataAdapterDesigner, System.Data.RSSBus.Excel.Designer, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
  [ToolboxItem("System.Data.RSSBus.Excel.ExcelDataAdapterToolboxItem, System.Data.RSSBus.Excel.Designer, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]

  public class ExcelDataAdapter : DbDataAdapter, IDbDataAdapter
  {
    [DefaultValue("RSSBus ADO.NET Provider for Excel - www.rssbus.example")]
    [Editor(typeof(AboutExcelConnectionTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [ParenthesizePropertyName(true)]
    [Description("Information about the component. Click to visit the product web page.")]
    public string About
    {
      get
      {
        return "RSSBus ADO.NET Provider for Excel [Build 4829]";
      }
      set
      {
        
      }
    }
    /// <summary>
    /// These fields are separate from DbDataAdapter's own command properties. The new properties
    /// and the explicit IDbDataAdapter members below both read and write these fields.
    /// </summary>
    private ExcelCommand selectCommand;
    private ExcelCommand insertCommand;
    private ExcelCommand updateCommand;
    private ExcelCommand deleteCommand;

    public ExcelDataAdapter()
    {
    }

    /// <summary>
    ///  Initializes a new instance of the ExcelDataAdapter class.
    /// </summary>
    public ExcelDataAdapter(ExcelCommand command)
    {
      selectCommand = command;
    }

    /// <summary>
    ///  Initializes a new instance of the ExcelDataAdapter class.
    /// </summary>
    public ExcelDataAdapter(string commandText, ExcelConnection connection)
    {
      selectCommand = new ExcelCommand(commandText, connection);
    }

    /// <summary>
    ///  Initializes a new instance of the ExcelDataAdapter class.
    /// </summary>
    public ExcelDataAdapter(string commandText, string connectionString)
    {
      // This overload creates its own connection, and the adapter never disposes it.
      selectCommand = new ExcelCommand(commandText, new ExcelConnection(connectionString));
    }

    /// <summary>
    ///  Gets the SQL statement used to SELECT records in the data source.
    /// </summary>
    public ExcelCommand SelectCommand
    {
      get
      {
        return selectCommand;
      }
      set
      {
        selectCommand = value;
      }
    }

    /// <summary>
    ///  Gets the SQL statement used to SELECT records in the data source.
    /// </summary>
    [Browsable(false)]
    IDbCommand IDbDataAdapter.SelectCommand
    {
      get
      {
        return selectCommand;
      }
      set
      {
        // The cast throws InvalidCastException when given a command that is not an ExcelCommand.
        // Null passes through.
        selectCommand = (ExcelCommand)value;
      }
    }

    /// <summary>
    ///  Gets the SQL statement used to INSERT records into in the data source.
    /// </summary>
    public new ExcelCommand InsertCommand
    {
      get
      {
        return insertCommand;
      }
      set
      {
        insertCommand = value;
      }
    }

    /// <summary>
    ///  Gets the SQL statement used to INSERT records into in the data source.
    /// </summary>
    [Browsable(false)]
    IDbCommand IDbDataAdapter.InsertCommand
    {
      get
      {
        return insertCommand;
      }
      set
      {
        insertCommand = (ExcelCommand)value;
      }
    }

    /// <summary>
    ///  Gets the SQL statement used to UPDATE records in the data source.
    /// </summary>
    public new ExcelCommand UpdateCommand
    {
      get
      {
        return updateCommand;
      }
      set
      {
        updateCommand = value;
      }
    }

    /// <summary>
    ///  Gets the SQL statement used to UPDATE records in the data source.
    /// </summary>
    [Browsable(false)]
    IDbCommand IDbDataAdapter.UpdateCommand
    {
      get
      {
        return updateCommand;
      }
      set
      {
        updateCommand = (ExcelCommand)value;
      }
    }

    /// <summary>
    ///  Gets or sets the SQL statement used to DELETE records in the data source
    /// </summary>
    public new ExcelCommand DeleteCommand
    {
      get
      {
        return deleteCommand;
      }
      set
      {
        deleteCommand = value;
      }
    }

    /// <summary>
    ///  Gets or sets the SQL statement used to DELETE records in the data source
    /// </summary>
    [Browsable(false)]
    IDbCommand IDbDataAdapter.DeleteCommand
    {
      get
      {
        return deleteCommand;
      }
      set
      {
        deleteCommand = (ExcelCommand)value;
      }
    }

    /// <summary>
    /// Initializes a new instance of the RowUpdatedEventArgs class.
    /// </summary>
    protected override RowUpdatedEventArgs CreateRowUpdatedEvent(
        DataRow dataRow,
        IDbCommand command,
        StatementType statementType,
        DataTableMapping tableMapping)
    {
      // These factories make the adapter raise events with the provider's own argument types
      // instead of the base ones.
      return new ExcelRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
    }

    /// <summary>
    /// Initializes a new instance of the RowUpdatingEventArgs class.
    /// </summary>
    protected override RowUpdatingEventArgs CreateRowUpdatingEvent(
        DataRow dataRow,
        IDbCommand command,
        StatementType statementType,
        DataTableMapping tableMapping)
    {
      return new ExcelRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
    }

    /// <summary>
    /// Raises the RowUpdating event of a .Net Framework data provider.
    /// </summary>
    protected override void OnRowUpdating(RowUpdatingEventArgs value)
    {
      // Handlers are stored by key in the component's Events list. With no subscriber, or with
      // null arguments, the event is skipped quietly.
      RowUpdatingEventHandler handler = (RowUpdatingEventHandler)this.Events[EventRowUpdating];
      if ((null != handler) && (null != value))
      {
        handler(this, value);
      }
    }

    /// <summary>
    ///  Raises the RowUpdated event of a .Net Framework data provider.
    /// </summary>
    protected override void OnRowUpdated(RowUpdatedEventArgs value)
    {
      RowUpdatedEventHandler handler = (RowUpdatedEventHandler)this.Events[EventRowUpdated];
      if ((null != handler) && (null != value))
      {
        handler(this, value);
      }
    }

    /// <summary>
    /// The key objects must stay the same for the whole process. The add, remove and raise code all
    /// look handlers up by reference.
    /// </summary>
    private static readonly object EventRowUpdated = new object();
    private static readonly object EventRowUpdating = new object();

    /// <summary>
    ///  Occurs before performing an Update operation on the Excel database.
    /// </summary>
    public event RowUpdatingEventHandler RowUpdating
    {
      add
      {
        this.Events.AddHandler(EventRowUpdating, value);
      }
      remove
      {
        this.Events.RemoveHandler(EventRowUpdating, value);
      }
    }

    /// <summary>
    ///  Occurs after performing an Update operation on the Excel.
    /// </summary>
    public event RowUpdatedEventHandler RowUpdated
    {
      add
      {
        this.Events.AddHandler(EventRowUpdated, value);
      }
      remove
      {
        this.Events.RemoveHandler(EventRowUpdated, value);
      }
    }
  }
}
