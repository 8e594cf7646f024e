using System;
using System.Data;
using MelmeTro;

namespace MelmeTro.Support
{

	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	// This class is a helper class which contains
	// functions which will be called multiple times from within Execute().
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

	internal class QueryHelper
	{
        public static string EmptyText = ""; //$NON-NLS-1$
        public static string ConnectionInputXml = @"<input name='connection' desc='The connection string to connect to the data source. This syntax of the connection string is same as the SQL syntax.' req='true' source='provider_conn'/>"; //$NON-NLS-1$
        public static string ParamInputXml = @"<input name='param:*' desc='The parameters for the Query.'/>"; //$NON-NLS-1$

		/// <summary>
		/// Shared by every thread; all reads and writes go through the lock in GetConnection, so
		/// any other access must take the same lock.
		/// </summary>
		internal static LookupMap<string, CacheConnection> ConnectionCache = new LookupMap<string, CacheConnection>();

		/// <summary>
		/// Copies every attribute name the source lists; a name already on the target is
		/// overwritten with the source value.
		/// </summary>
		internal static void CopyAttributes(MIRORELItem source, MIRORELItem target)
		{
			String[] names = source.ListAttrs();

			foreach (String name in names)
			{
				target.SetAttr(name, source.GetAttr(name));
			}
		}

		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		// Helper function to get the connection object.
		// A global collection maintains the connection objects under a key made of the
		// connection string and the current thread id. The connection string is split
		// into its properties, which are set on the new connection.
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		internal static CacheConnection GetConnection(String connectionString, MIRORELContext context)
		{
			CacheConnection connection = null;
			long threadId = 0;

			try
			{
				// The lookup and the insert happen under one lock, so two callers on the same
				// thread and string cannot both miss and build duplicate connections.
				lock (ConnectionCache)
				{
					threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
					// The key is the raw connection string with the managed thread id appended, so
					// each thread gets its own connection, and strings that differ only in spacing
					// or option order get separate entries.
					String key = connectionString + "ThreadId=" + threadId; //$NON-NLS-1$

					if (ConnectionCache.ContainsKey(key))
					{
						connection = ConnectionCache.Get(key);
					}
					else
					{
						System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
						builder.ConnectionString = connectionString;
						// _approot and _appbin are read before the option loop because the
						// constructor needs them; when either is absent, null is passed.
						connection = new PerThreadConnection(""
							, builder.ContainsKey("_approot") ? (String)builder["_approot"] : null
							, builder.ContainsKey("_appbin") ? (String)builder["_appbin"] : null //$NON-NLS-1$
							); 

						foreach (String option in builder.Keys)
						{
							// Spaces are removed from option names, so "Query Passthrough" and
							// "QueryPassthrough" set the same option.
							String optionName = option.Replace(" ", "");
							connection.SetConnectionOption(optionName, (String)builder[option]);
						}

						ConnectionCache.Put(key, connection);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, including a malformed connection string, is rethrown as an
				// MIRORELException that keeps only the message.
				throw new MIRORELException("getconnection", ex.Message); //$NON-NLS-1$
			}

			return connection;
		}

		public static ItemList<ColumnSpec> BuildParameters(MIRORELContext context)
		{
			ItemList<ColumnSpec> parameters = new ItemList<ColumnSpec>();
			
			// Only inputs named with the param: prefix become parameters; with none, an empty list
			// is returned, never null.
			String[] names = context.GetInputItem().ListAttrs("param:*");
			if (names != null && names.Length > 0) 
			{
				for (int i = 0; i < names.Length; i++) 
				{
					// Strip the prefix to get the parameter name.
					String name = names[i].Substring("param:".Length); //$NON-NLS-1$
					String value = context.GetInput(names[i]);					

					// Every parameter is typed as string whatever its value, so any conversion is
					// left to the query side.
					ColumnSpec parameter = new ColumnSpec(name, value);
					parameter.TypeName = "string"; //$NON-NLS-1$

					parameters.Add(parameter);
				}
			}
			
			return parameters;
		}

		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		// Helper function to push the reader contents to the status context.
		// The function uses the status context passed to Execute() as the one to push the contents to.
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		internal static void WriteResultWithMeta(CommandResult reader, MIRORELContext context, StringList hiddenColumns)
		{
			System.Data.DataTable schema = reader.ToDataTable();
			System.Collections.Generic.List<String> columnNames = new System.Collections.Generic.List<String>();
			MIRORELItem meta = context.GetMetaItem();
			foreach (System.Data.DataRow row in schema.Rows)
			{
				// The schema row order sets the column order, and the GetValue(i) calls below
				// depend on that same order.
				String name = NameValidator.ToAttributeName((String)row[SchemaHelper.ColumnNameAttr]);
				String type = ParameterLookup.GetTypeName((System.Type)row[SchemaHelper.DataTypeAttr]);
				int ordinal = (int)row[SchemaHelper.ColumnOrdinalAttr];
				bool isKey = (bool)row[SchemaHelper.IsKeyAttr];
				// A column is hidden only if it appears in hiddenColumns, which holds the key
				// columns added to the query; a null list hides nothing.
				bool hidden = hiddenColumns != null && hiddenColumns.Contains(name);
				columnNames.Add(name);

				meta.SetAttr("prov:" + name + "@type", type);
                meta.SetAttr("prov:" + name + "@iskey", isKey.ToString());
				meta.SetAttr("prov:" + name + "@hidden", hidden.ToString()); //$NON-NLS-1$
				meta.SetAttr("prov:" + name + "@ordinal", ordinal.ToString()); //$NON-NLS-1$
			}

			while (reader.MoveNextRow())
			{
				for (int i = 0; i < columnNames.Count; i++)
				{
					Object value = reader.GetValue(i);
					// Values are pushed as strings, and a null value stays null rather than
					// becoming empty text.
					context.SetOutput(columnNames[i], value == null ? null : value.ToString());
				}

				// One output item is pushed for each row, after all of its columns have been set.
				context.PushItem();
			}
		}

		internal static void WriteRows(CommandResult reader, MIRORELContext context, Action<CommandResult> eachRow = null)
		{
			System.Collections.Generic.List<String> columnNames = new System.Collections.Generic.List<String>();
			// Unlike WriteResultWithMeta, this writes no column metadata and takes names from the
			// column items as they are.
			foreach (MIRORELItem column in reader.GetItems())
			{
				columnNames.Add(column.GetAttr(SchemaHelper.ColumnNameAttr));
			}

			while (reader.MoveNextRow())
			{
				if (eachRow != null) eachRow(reader);
				for (int i = 0; i < columnNames.Count; i++)
				{
					Object value = reader.GetValue(i);
					context.SetOutput(columnNames[i], value == null ? null : value.ToString());
				}

				context.PushItem();
			}
		}


		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		// Helper function to execute the query.
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		internal static CommandResult ExecuteQuery(CacheConnection connection, String query, ItemList<ColumnSpec> parameters, int queryType)
		{
			return ExecuteQueryWithKeys(connection, query, parameters, queryType, null);
		}

		internal static CommandResult ExecuteQueryWithKeys(CacheConnection connection, String query, ItemList<ColumnSpec> parameters, int queryType, StringList keyColumns)
		{
			try
			{
				CacheRequest request = new CacheRequest();
				request.commandBuilder = new CommandBuilder();
                request.connection = connection;
                request.commandBuilder.SetConnection(connection);
				request.parameters = parameters;
				request.commandType = queryType;
                request.commandBehavior = 0;

				Statement statement = null;

				// Type 1 is a SELECT; Statement.CreateRaw is used only when the connection is both
				// passthrough and offline, and otherwise the SQL goes through Statement.Parse. Type 4
				// always uses CreateRaw and also sets the command type.
				if (queryType == (int)CommandType.Text)
				{
					if (request.connection.IsQueryPassthrough() && request.connection.IsOffline())
					{
						statement = Statement.CreateRaw(query);
					}
					else
					{
						statement = Statement.Parse(query);
					}
				}
				else if (queryType == (int)CommandType.StoredProcedure)
				{
					request.commandBuilder.SetCommandType((int)CommandType.StoredProcedure);
					statement = Statement.CreateRaw(query);
				}

				// A null keyColumns turns key injection off, and so does a query that selects only
				// *. Any other queryType leaves statement null, so this line would throw.
				if (keyColumns != null && !SchemaHelper.HasWildcardOnly(statement.AsSelectStatement()))
				{
					ItemList<MIRORELItem> columns = connection.GetItems(statement.Statement.TableAlias);
					foreach (MIRORELItem column in columns)
					{
						bool isKey = MIRORELUtils.GetAsBool(column.GetAttr(SchemaHelper.IsKeyAttr));
						String name = column.GetAttr(SchemaHelper.ColumnNameAttr);

						if (isKey)
						{
							bool found = false;
							foreach (Column selected in statement.Statement.Columns)
							{
								String selectedName = selected.name;
								// Key names are compared with StringUtil.EqualsIgnoreCase, the same comparison
								// used for column names elsewhere.
								if (StringUtil.EqualsIgnoreCase(selectedName, name))
								{
									found = true;
									break;
								}
							}

							if (!found)
							{
								// keyColumns is filled in place, so the caller learns which
								// columns were added and can mark them hidden.
								keyColumns.Add(name);
							}
						}
					}

					// Each key column is appended to the select list under its own name as alias;
					// for example, selecting only Name from a table keyed on Id yields the columns
					// Name, Id.
					for (int i = 0; i < keyColumns.Size(); i++)
					{
						String keyName = (String)keyColumns.GetAt(i);
						statement.Statement.Columns.Add(new Column(keyName, keyName));
					}
				}

				return request.Execute(statement);
			}
			catch (Exception ex)
			{
				// Failures in parsing, metadata lookup or execution are all rethrown with the code
				// "executequery".
				throw new MIRORELException("executequery", ex.Message); //$NON-NLS-1$
			}
		}
	} // End of class QueryHelper.
} // End of namespace MelmeTro.Support.
