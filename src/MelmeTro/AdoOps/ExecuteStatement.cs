/*
 * Engine operation for a data-changing SQL statement. Info returns its XML description, built
 * around the shared connection and parameter input fragments of QueryHelper. Exec passes the
 * context and its connection input to StatementRunner with a new AdoAction.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class ExecuteStatement : MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Runs an INSERT, UPDATE or DELETE statement on the data source.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='query' desc='The statement.' req='true'/>" + QueryHelper.ParamInputXml + "<output name='rows' desc='The number of rows the statement changed.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            StatementRunner.ExecuteStatement(new AdoAction(), context, context.GetInput("connection"));
        }
    }
}
