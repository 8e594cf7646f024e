/*
 * Engine operation for the getdeleted procedure of a table. Info describes it with the shared
 * connection and parameter inputs plus a required table parameter. Exec passes the context and its
 * connection input to GetDeletedOperation with a new AdoAction.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class GetDeleted : MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Runs the getdeleted stored procedure and removes the rows it gives from the cache of the table.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='param:table' desc='The table.' req='true'/>" + QueryHelper.ParamInputXml + "<output name='*' desc='The columns of each deleted row.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            GetDeletedOperation.ExecuteGetDeleted(new AdoAction(), context, context.GetInput("connection"));
        }
    }
}
