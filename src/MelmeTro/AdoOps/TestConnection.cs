/*
 * Engine operation that checks the data source connection. Its failwitherror input chooses between
 * failing and reporting false. Exec runs ConnectionTester with a new AdoAction and then pushes one
 * item.
 */
using MelmeTro.Support;

namespace MelmeTro.AdoOps
{
    public class TestConnection : MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Tests the connection to the data source.'><ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" + QueryHelper.ConnectionInputXml +
                "<input name='failwitherror' desc='Whether a failed test fails with its error instead of giving false.' value='true,false' def='false'/><output name='result' desc='true when the connection works, else false.'/></mirorel:info>";
        }

        public void Exec(MIRORELContext context)
        {
            ConnectionTester.TestConnection(new AdoAction(), context, context.GetInput("connection"));
            // Runs only if TestConnection returns without throwing, so a test that fails with its
            // error pushes nothing.
            context.PushItem();
        }
    }
}
