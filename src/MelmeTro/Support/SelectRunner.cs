/*
 * Runs a SELECT: it gets the thread's cached connection, lets the action work on it, initialises
 * it, then executes the query input with its param: values and writes columns and rows into the
 * context through QueryHelper. Any error surfaces as a MIRORELException tagged select, and the
 * reader and connection are reset in every case.
 */
using System;
using System.Data;
using MelmeTro;

namespace MelmeTro.Support {
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	// This class handles execution of all SELECT statements.
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

	internal class SelectRunner {
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		// This function executes the given SQL statement as a SELECT.
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		public static void RunSelect(AdoAction action, MIRORELContext context, String connectionString) {
			CacheConnection connection = null;
			CommandResult reader = null;

			try {
				connection = QueryHelper.GetConnection(connectionString, context);
				action.Run(connection);
				connection.Initialize();

				String query = context.GetInput("query"); //$NON-NLS-1$
				ItemList<ColumnSpec> parameters = QueryHelper.BuildParameters(context);
				bool includeKeys = MIRORELUtils.GetAsBool(context.GetInput("includepks")); //$NON-NLS-1$

				StringList keyColumns = null;
				// With includepks set, key columns missing from the select list are appended to
				// the query and gathered in keyColumns, which WriteResultWithMeta then marks
				// hidden.
				if (includeKeys)
				{
					keyColumns = new StringList();
					reader = QueryHelper.ExecuteQueryWithKeys(connection, query, parameters, 1, keyColumns);
				}
				else
				{
					reader = QueryHelper.ExecuteQuery(connection, query, parameters, (int)CommandType.Text);
				}

				QueryHelper.WriteResultWithMeta(reader, context, keyColumns);
			}
			catch (Exception ex) {
				throw new MIRORELException("select", ex.Message); //$NON-NLS-1$
			}
			finally {
				// Cleanup errors are swallowed so they never replace the select error.
				try {
					if (reader != null) {
						reader.Reset();
					}

					connection.Reset();
				}
				catch (Exception) {
				
				}
			}
		}
			
	} // End of class SelectRunner.
} // End of namespace MelmeTro.Support.
