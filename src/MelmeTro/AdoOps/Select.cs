/*
 * Engine operation for a SELECT statement. Info adds an optional includepks flag, defaulting to
 * false, to the shared connection and parameter inputs. Exec hands the context and its connection
 * input to SelectRunner with a new AdoAction, which produces the rows.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class Select : MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Runs a SELECT statement on the data source and gives its rows.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='query' desc='The SELECT statement.' req='true'/><input name='includepks' desc='Whether to add the key columns of the table to the rows.' value='true,false' def='false'/>" + QueryHelper.ParamInputXml + "<output name='*' desc='The columns of each row.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            SelectRunner.RunSelect(new AdoAction(), context, context.GetInput("connection"));
        }
    }
}
