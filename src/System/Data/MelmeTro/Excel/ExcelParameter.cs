using System.Data.Common;

namespace System.Data.MelmeTro.Excel
{
  /// <summary>
  ///  A parameter of an ExcelCommand. The command passes the value on with the type name of its
  ///  runtime type ("string" for null).
  /// </summary>
  public class ExcelParameter : DbParameter
  {
    public override DbType DbType { get; set; } = DbType.String;

    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    public override bool IsNullable { get; set; }

    public override string ParameterName { get; set; } = "";

    public override int Size { get; set; }

    public override string SourceColumn { get; set; } = "";

    public override bool SourceColumnNullMapping { get; set; }

    public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

    public override object Value { get; set; }

    public override void ResetDbType() { DbType = DbType.String; }
  }
}
