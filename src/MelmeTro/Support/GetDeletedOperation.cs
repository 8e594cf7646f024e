/*
 * Holds two cache-backed operations. The first gets a connection by id and lets the caller's
 * action run on it before initializing it. It then runs the stored procedure with parameters built
 * from the context and streams the returned rows out, deleting each one from the named table's
 * cache. The second loads connection settings from an input, initializes the cache and pushes a
 * copy of each column item for the requested table. Both report failures as a MIRORELException
 * tagged with the operation name and release the connection in a finally block.
 */
using System;
using System.Data;

namespace MelmeTro.Support
{

	/// <summary>
	/// Used to get deleted rows and remove them from the cache.
	/// </summary>
	internal class GetDeletedOperation
	{
        /// <summary>
        /// Runs the getdeleted query, then removes each returned row from the table's cache between
        /// begin and end markers as it writes the rows out.
        /// </summary>
        public static void ExecuteGetDeleted(AdoAction action, MelmeTro.MIRORELContext context, string connectionId)
        {
            // Stays null until obtained, so the finally block skips Reset when GetConnection
            // itself fails.
            CacheConnection connection = null;
            // Errors from Reset in the finally block are swallowed, so they never replace the
            // exception thrown here.
            try
            {
                connection = QueryHelper.GetConnection(connectionId, context);
                // The caller's action runs before Initialize, the same order the other operations
                // use.
                action.Run(connection);
                connection.Initialize();

                ItemList<ColumnSpec> parameters = QueryHelper.BuildParameters(context);
                CommandResult reader = QueryHelper.ExecuteQuery(connection, "getdeleted", parameters, (int)CommandType.StoredProcedure);

                string table = context.GetInput("param:table");
                // WriteCacheBegin must come before the per-row deletes, and WriteCacheEnd after
                // them.
                connection.WriteCacheBegin(table, connection.GetTableItems(table), false);

                // The reader goes forward only, so each row is removed from the cache as it is
                // written out (a loop of its own before WriteRows left no row to write).
                QueryHelper.WriteRows(reader, context, row => connection.WriteCacheDelete(table, row));

                connection.WriteCacheEnd(table);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the cache writes, surfaces as a MIRORELException
                // carrying only the inner message.
                throw new MelmeTro.MIRORELException("getdeleted", ex.Message);
            }
            finally { try { if (connection != null) connection.Reset(); } catch (Exception) {;} }
        }
	}

    /// <summary>
    /// Info declares the inputs that Exec reads: the connection option, query:table and sysresults.
    /// </summary>
    public class GetTableColumnsOperation : MelmeTro.MIRORELOperation
    {
        public string Info()
        {
            return "<mirorel:info desc='Gets the column descriptor for the table specified. Uses the internal cache if applicable.'>" +
                "<ns prefix='ado' name='http://www.vendor.example/ns?AdoOps/'/>" +
                "<input name='" + CacheConnection.ConnectionObjectOption + "' desc='The hashcode of the connection object to use.' req='true'/>" +
                "<input name=query:table desc='The table for which to list columns.' req='true'/>" +
                "<input name=sysresults desc='Should the listing be as exactly as it is from sys_tablecolumns scripts?' value='TRUE, FALSE' def='TRUE'/>" +
                "<output name='*:*' desc='The data from sys_tablecolumns.'/></mirorel:info>";
        }

        public void Exec(MelmeTro.MIRORELContext context)
        {
            // Unlike the static operations, this builds its own connection from a settings file
            // and disconnects it instead of resetting it.
            CacheConnection connection = new CacheConnection();
            ItemList<MelmeTro.MIRORELItem> columns = null;

            // A Disconnect failure in finally is rethrown as a MIRORELException, and that
            // exception replaces any exception already leaving the try block.
            try
            {
                connection.LoadSettingsFile(context.GetInput(CacheConnection.ConnectionObjectOption));
                connection.InitializeCache();

                string s = context.GetInput("sysresults");
                // A true sysresults value selects mode 1 and anything else mode 0; the info string
                // declares TRUE as the default.
                if(MelmeTro.MIRORELUtils.GetAsBool(s)) {
					columns = connection.GetItemsByMode(context.GetInput("query:table"), 1);
                } else {
					columns = connection.GetItemsByMode(context.GetInput("query:table"), 0);
                }
            }
            catch(Exception ex)
            {
                throw new MelmeTro.MIRORELException("adoGetTableColumns", "Unable to get table columns. " + ErrorFormatter.GetMessage(ex));
            }
            finally { try { connection.Disconnect(); } catch (Exception ex) { throw new MelmeTro.MIRORELException("adoGetTableColumns", ex.Message); } }
            
            // Output is pushed only after the connection is closed, and a null result pushes
            // nothing.
            if (columns != null)
            {
                foreach (MelmeTro.MIRORELItem item in columns)
                {
                    // Each column is copied into the context's output item and pushed as its own
                    // row.
                    context.GetOutputItem().CopyFrom(item);
                    context.PushItem();
                }
            }
        }
    }
}
