/*
 * Runs a test of a named connection and writes the outcome to the "result" output. The output is
 * "true" only when the connection is obtained, the action runs, and initialization and the test
 * both complete. Any failure is swallowed unless the "failwitherror" input is true, in which case
 * it is rethrown as a MIRORELException. Any connection that was obtained is reset afterwards.
 */
using System;

namespace MelmeTro.Support
{
	internal class ConnectionTester
	{
		public static void TestConnection(AdoAction action, MelmeTro.MIRORELContext context, String connectionName)
		{
            bool failWithError = false;
			string result = "false";
			CacheConnection connection = null;
            bool skip;
			try
			{
                // This read is inside the try, so if reading the flag itself throws, failWithError
                // is still false and the error is swallowed.
                failWithError = MelmeTro.MIRORELUtils.GetAsBool(context.GetInput("failwitherror")); //We need to catch errors when testing connections

				connection = QueryHelper.GetConnection(connectionName, context);

				action.Run(connection);
				connection.Initialize();
				connection.TestConnection();
				result = "true";

			}
			catch (System.Exception ex)
			{
                skip = !failWithError;
                if (!skip)
                {
                    throw new MelmeTro.MIRORELException("testconnection", ex.Message);
                }
			}
			finally {

				// The output is written in finally, so "result" is set to "false" even when the
				// exception is rethrown above.
				context.SetOutput("result", result);

				try {
                    
                    // connection is still null when GetConnection threw, so there is nothing to
                    // reset; any error from Reset is ignored.
                    skip = connection == null;
                    if (!skip)
					{
						connection.Reset();
					}
				}
				catch (System.Exception) { }
			}
		}
	}
}
