/*
 * Two operations share one pattern. Each gets a connection by id, runs the caller's action on it
 * and initializes it. Each then writes results to the context one pushed item at a time, reports
 * failures as a MIRORELException named for the operation, and resets the connection in finally
 * while ignoring reset errors. One writes a fixed set of column attributes for each cached column
 * of the input table. The other lists items tagged with a type of table or view, chosen by the
 * tableorview input.
 */
using System;

namespace MelmeTro.Support
{
    /// <summary>
    /// Used to get columns.
    /// </summary>
	internal class TableColumnsWriter
	{
		public static void ExecuteGetTableColumns(AdoAction action, MelmeTro.MIRORELContext context, string connectionId)
		{
			CacheConnection connection = null;
            try
            {
                connection = QueryHelper.GetConnection(connectionId, context);
                action.Run(connection);
                connection.Initialize();

                // Columns come from the connection's cache in default mode for the table named by
                // the "table" input.
                ItemList<MelmeTro.MIRORELItem> columns = connection.GetCachedItemsByMode(context.GetInput("table"), ColumnFlags.Mode.Default);
                foreach (MelmeTro.MIRORELItem item in columns)
                {
                    TableColumnsWriter.WriteColumn(context, item);
                }
            }
            catch (Exception ex)
            {
                throw new MelmeTro.MIRORELException("gettablecolumns", ex.Message);
            }
            finally { try { if (connection != null) connection.Reset(); } catch (Exception) { ; } }
		}

        /// <summary>
        /// Sets ten named outputs from the item's attributes and pushes them as one row; every
        /// attribute except type goes through ToString, so a null one throws and the caller reports
        /// it as a gettablecolumns error.
        /// </summary>
        private static void WriteColumn(MelmeTro.MIRORELContext context, MelmeTro.MIRORELItem item)
        {
			context.SetOutput("type", item.GetAttr("type"));
            context.SetOutput("columnname", item.GetAttr(SchemaHelper.ColumnNameAttr).ToString());
            context.SetOutput("datatype", item.GetAttr(SchemaHelper.DataTypeAttr).ToString());
            context.SetOutput("ordinal", item.GetAttr(SchemaHelper.OrdinalAttr).ToString());
            context.SetOutput("iskey", item.GetAttr(SchemaHelper.IsKeyAttr).ToString());
			context.SetOutput("tablename", item.GetAttr(SchemaHelper.TableNameAttr).ToString());
            context.SetOutput("columnsize", item.GetAttr(SchemaHelper.ColumnSizeAttr).ToString());
            context.SetOutput("isnullable", item.GetAttr(SchemaHelper.IsNullableAttr).ToString());
            context.SetOutput("isreadonly", item.GetAttr(SchemaHelper.IsReadOnlyAttr).ToString());
            context.SetOutput("description", item.GetAttr(SchemaHelper.DescriptionAttr).ToString());
            context.PushItem();
        }
	}

    /// <summary>
    /// Used to get tables and views out of Excel.
    /// </summary>
	internal class GetTablesOperation
	{
        public static void ExecuteGetTables(AdoAction action, MelmeTro.MIRORELContext context, string connectionId)
        {
            // Here GetConnection runs before the try, so its failures are not wrapped; the null
            // check in finally still guards Reset.
            CacheConnection connection = QueryHelper.GetConnection(connectionId, context);
			string text = null;
            try
            {
                action.Run(connection);
                connection.Initialize();

                text = context.GetInput("tableorview");
                // TABLES and VIEWS each select one list and ALL selects both, tables first; the
                // comparison is exact and case-sensitive, any other value pushes nothing, and a
                // null input throws and is wrapped.
                if (text.Equals("TABLES") || text.Equals("ALL"))
                {
                    ItemList<MelmeTro.MIRORELItem> tables = connection.GetProceduresOnly(null);
                    foreach (MelmeTro.MIRORELItem item in tables)
                    {
                        // The type attribute is set on the source item before copying, so it
                        // travels with the other attributes into the output row.
                        item.SetAttr("type", "table");
                        QueryHelper.CopyAttributes(item, context.GetOutputItem());
                        context.PushItem();
                    }
                }

                if (text.Equals("VIEWS") || text.Equals("ALL"))
                {
                    ItemList<MelmeTro.MIRORELItem> views = connection.GetTablesOnly(null);
                    foreach (MelmeTro.MIRORELItem item in views)
                    {
                        item.SetAttr("type", "view");
                        QueryHelper.CopyAttributes(item, context.GetOutputItem());
                        context.PushItem();
                    }
                }
            }
			catch (Exception ex)
			{
				throw new MelmeTro.MIRORELException("gettables", ex.Message);
			}
            finally { try { if (connection != null) connection.Reset(); } catch (Exception) {;} }        
        }
	}
}
