using System.Data;
using System.Data.Common;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  ///  Provides a database transaction.
  /// </summary>
  public class ExcelTransaction : DbTransaction
  {
    private ExcelConnection connection;

    /// <summary>
    /// Null is accepted. Commit and Rollback then do nothing.
    /// </summary>
    public ExcelTransaction (ExcelConnection connection)
    {
      this.connection = connection;
    }

    /// <summary>
    ///  Gets the transaction object's isolation level
    /// </summary>
    public override IsolationLevel IsolationLevel
    {
      get
      {
        return IsolationLevel.ReadCommitted;
      }
    }

    /// <summary>
    ///  Applies the changes since the last commit or rollback.
    /// </summary>
    public override void Commit ()
    {
      if (connection != null)
      {
        connection.CommitTransaction ();
      }
    }

    /// <summary>
    ///  Rolls back the transaction.
    /// </summary>
    public override void Rollback ()
    {
      if (connection != null)
      {
        connection.RollbackTransaction ();
      }
    }

    protected override DbConnection DbConnection
    {
      get
      {
        return connection;
      }
    }

    public ExcelConnection Connection
    {
      get
      {
        return connection;
      }
    }

    /// <summary>
    /// Disposing always calls Rollback when a connection is present. A transaction that was already
    /// committed still gets a rollback call here. base.Dispose is not called.
    /// </summary>
    protected override void Dispose ( bool disposing )
    {
      if (disposing)
      {
        if (null != Connection)
        {
          Rollback();
        }
      }
    }
  }
}
