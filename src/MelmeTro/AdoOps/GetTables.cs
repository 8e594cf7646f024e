/*
 * Engine operation that lists tables, views or both, chosen by the tableorview input. Exec hands
 * the context and its connection input to GetTablesOperation with a new AdoAction.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class GetTables : MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Lists the tables and views of the data source.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='tableorview' desc='What to list.' value='TABLES,VIEWS,ALL' req='true'/><output name='type' desc='table or view.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            GetTablesOperation.ExecuteGetTables(new AdoAction(), context, context.GetInput("connection"));
        }
    }
}
