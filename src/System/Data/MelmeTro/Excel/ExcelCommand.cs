using System;
using System.Data;
using System.Data.Common;
using MelmeTro.Support;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  ///  A SQL statement, or the name of a stored procedure, run on an ExcelConnection.
  /// </summary>
  public class ExcelCommand : DbCommand
  {
    private ExcelConnection connection;
    private ExcelTransaction transaction;
    private ExcelParameterCollection parameters = new ExcelParameterCollection();
    private string commandText = "";
    private int commandTimeout = 60;
    private CommandType commandType = CommandType.Text;

    public ExcelCommand() { }

    public ExcelCommand(string commandText, ExcelConnection connection)
    {
      this.commandText = commandText;
      this.connection = connection;
    }

    public override string CommandText { get { return commandText; } set { commandText = value; } }

    public override int CommandTimeout { get { return commandTimeout; } set { commandTimeout = value; } }

    /// <summary>
    ///  Text or StoredProcedure (a script in Location run with the parameters as its inputs).
    /// </summary>
    public override CommandType CommandType { get { return commandType; } set { commandType = value; } }

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; }

    protected override DbConnection DbConnection { get { return connection; } set { connection = (ExcelConnection)value; } }

    protected override DbTransaction DbTransaction { get { return transaction; } set { transaction = (ExcelTransaction)value; } }

    public new ExcelParameterCollection Parameters { get { return parameters; } }

    protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

    protected override DbParameter CreateDbParameter() { return new ExcelParameter(); }

    public override void Cancel() { }

    public override void Prepare() { }

    /// <summary>
    ///  Runs the command through the connection's engine as QueryHelper does: text is parsed as
    ///  SQL (kept as it is when offline with QueryPassthrough), a stored procedure is the name of
    ///  its script. Parameters go by their names without '@' (the cache adds its own prefix).
    ///  rows is the affected-row count.
    /// </summary>
    private CommandResult Run(CommandBehavior behavior, out int rows)
    {
      if (connection == null)
        throw ExceptionTranslator.CreateError(240);
      if (connection.State != ConnectionState.Open)
        throw ExceptionTranslator.CreateError(201);
      connection.ApplyLicenseSettings();
      CacheConnection engine = connection.ConnectionEngine;
      CacheRequest request = new CacheRequest();
      request.commandBuilder = new CommandBuilder();
      request.connection = engine;
      request.commandBuilder.SetConnection(engine);
      request.commandBuilder.SetTimeout(commandTimeout);
      request.commandBehavior = (int)behavior;
      foreach (ExcelParameter parameter in parameters)
      {
        object value = parameter.Value is DBNull ? null : parameter.Value;
        ColumnSpec spec = new ColumnSpec(parameter.ParameterName.TrimStart('@'), value);
        spec.TypeName = value == null ? "string" : ParameterLookup.GetTypeName(value.GetType());
        request.parameters.Add(spec);
      }
      Statement statement;
      if (commandType == CommandType.StoredProcedure)
      {
        request.commandType = (int)CommandType.StoredProcedure;
        request.commandBuilder.SetCommandType((int)CommandType.StoredProcedure);
        statement = Statement.CreateRaw(commandText);
      }
      else
        statement = (engine.IsQueryPassthrough() && engine.IsOffline()) ? Statement.CreateRaw(commandText) : Statement.Parse(commandText);
      CommandResult result = request.Execute(statement);
      rows = request.rowsAffected[0];
      return result;
    }

    public new ExcelDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }

    public new ExcelDataReader ExecuteReader(CommandBehavior behavior)
    {
      int rows;
      CommandResult result = Run(behavior, out rows);
      return new ExcelDataReader(result, rows, (behavior & CommandBehavior.CloseConnection) != 0 ? connection : null);
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ExecuteReader(behavior); }

    public override int ExecuteNonQuery()
    {
      int rows;
      Run(CommandBehavior.Default, out rows).Close();
      return rows;
    }

    /// <summary>
    ///  The first column of the first row, or null when there is none.
    /// </summary>
    public override object ExecuteScalar()
    {
      using (ExcelDataReader reader = ExecuteReader())
        return (reader.FieldCount > 0 && reader.Read()) ? reader.GetValue(0) : null;
    }
  }
}
