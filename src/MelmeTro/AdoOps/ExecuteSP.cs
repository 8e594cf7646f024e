/*
 * Describes a stored-procedure operation through Info's XML, and runs it in Exec by passing a new
 * AdoAction, the context and its "connection" input to StoredProcedureRunner.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class ExecuteSP : MIRORELOperation
    {
        public string Info()
        {
            // Joins QueryHelper's shared connection and parameter input fragments around the
            // required procedure input; output '*' declares each column.
            return "<mirorel:info desc='Runs a stored procedure of the data source and gives its rows.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='procedure' desc='The name of the stored procedure.' req='true'/>" + QueryHelper.ParamInputXml + "<output name='*' desc='The columns of each row.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            StoredProcedureRunner.ExecuteProcedure(new AdoAction(), context, context.GetInput("connection"));
        }
    }
}
