/*
 * Serves as the provider's single factory, since the private constructor leaves Instance as the
 * only object. Each Create method returns a new, default-constructed provider object.
 */
using System.Data.Common;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  ///  Creates the provider's objects.
  /// </summary>
  public sealed class ExcelProviderFactory : DbProviderFactory
  {
    public static readonly ExcelProviderFactory Instance = new ExcelProviderFactory();

    private ExcelProviderFactory() { }

    public override DbConnection CreateConnection() { return new ExcelConnection(); }

    public override DbCommand CreateCommand() { return new ExcelCommand(); }

    public override DbParameter CreateParameter() { return new ExcelParameter(); }

    public override DbDataAdapter CreateDataAdapter() { return new ExcelDataAdapter(); }

    public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new ExcelConnectionStringBuilder(); }
  }
}
