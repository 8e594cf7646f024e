/*
 * Engine operation that reports a table's columns. Info combines the shared connection input with
 * a required table input and column name, data type and key outputs. Exec hands the context and
 * its connection input to TableColumnsWriter with a new AdoAction.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class GetTableColumns : MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Gets the columns of a table of the data source.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='table' desc='The table.' req='true'/><output name='columnname' desc='The name of the column.'/><output name='datatype' desc='The data type of the column.'/><output name='iskey' desc='Whether the column is a key.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            TableColumnsWriter.ExecuteGetTableColumns(new AdoAction(), context, context.GetInput("connection"));
        }
    }
}
