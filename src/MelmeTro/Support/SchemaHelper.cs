/*
 * Holds the attribute and key names used to build and read metadata items for columns, tables and
 * procedures, and the helpers that use them. The Create and Build methods fill new items through
 * ItemFactory or ColumnItem, and the getters near the end read those same attributes back. The
 * class also converts table names to and from their cache or deleted suffixed forms. It parses
 * column-access rule strings into ColumnRule lists and checks a SelectQuery's columns against a
 * schema. GetTableKind classifies a table by looking for script files on disk, or for named
 * resources when no location is given.
 */
using System;
using System.Data;

namespace MelmeTro.Support
{
	/// <summary>
	/// Stateless static helper; every field is a public static value that callers read but could
	/// also reassign, so every method sees the same shared values.
	/// </summary>
	internal class SchemaHelper
	{
		//used to handle caching at this layer
		public static string CacheSuffix = "#Cache";
		/// <summary>
		/// Marks a table name as the deleted-row form: IsDeletedName tests it, FromCacheName strips
		/// it, and GetTableKind returns VIRTUAL_TABLE for any name ending with it.
		/// </summary>
		public static string DeletedSuffix = "#Deleted";
		/// <summary>
		/// Kept as text because BuildColumnItem passes it to int.Parse when no length is given, so
		/// it must stay a numeric string.
		/// </summary>
		public static string DefaultLength = "2000";

		/// <summary>
		/// Metadata field keys for column rows; OrdinalPositionKey is also the last entry of
		/// ColumnAttrNames and receives the one-based ordinal.
		/// </summary>
		public static string TableCatalogKey = "TABLE_CAT";
		public static string TableSchemaKey = "TABLE_SCHEM";
		public static string TableNameKey = "TABLE_NAME";
		public static string ColumnNameKey = "COLUMN_NAME";
		public static string DataTypeKey = "DATA_TYPE";
		public static string TypeNameKey = "TYPE_NAME";
		public static string ColumnSizeKey = "COLUMN_SIZE";
		public static string BufferLengthKey = "BUFFER_LENGTH";
		public static string DecimalDigitsKey = "DECIMAL_DIGITS";
		public static string NumPrecRadixKey = "NUM_PREC_RADIX";
		public static string NullableKey = "NULLABLE";
		public static string IsAutoIncrementKey = "IS_AUTOINCREMENT";
		public static string RemarksKey = "REMARKS";
		public static string ColumnDefaultKey = "COLUMN_DEF";
		public static string SqlDataTypeKey = "SQL_DATA_TYPE";
		public static string SqlDateTimeSubKey = "SQL_DATETIME_SUB";
		public static string CharOctetLengthKey = "CHAR_OCTET_LENGTH";
		public static string OrdinalPositionKey = "ORDINAL_POSITION";
		public static string IsNullableKey = "IS_NULLABLE";
		public static string IsKeyFlagKey = "ISKEY";
		public static string ScopeCatalogKey = "SCOPE_CATLOG";
		public static string ScopeSchemaKey = "SCOPE_SCHEMA";
		public static string ScopeTableKey = "SCOPE_TABLE";
		public static string SourceDataTypeKey = "SOURCE_DATA_TYPE";

		/// <summary>
		/// Attribute names that BuildColumnItem writes on each column item and that the getters
		/// further down read back.
		/// </summary>
		public static string RowIdAttr = "Id";
		public static string ColumnNameAttr = "ColumnName";
		public static string ColumnOrdinalAttr = "ColumnOrdinal";
		public static string OrdinalAttr = "Ordinal";
		public static string TableNameAttr = "TableName";

		public static string BaseServerNameAttr = "BaseServerName";
		public static string BaseSchemaNameAttr = "BaseSchemaName";
		public static string BaseCatalogNameAttr = "BaseCatalogName";
		public static string BaseTableNameAttr = "BaseTableName";
		public static string BaseColumnNameAttr = "BaseColumnName";

		public static string IsDbGeneratedAttr = "IsDBGenerated";
		public static string ColumnSizeAttr = "ColumnSize";
		public static string IsLongAttr = "IsLong";
		public static string IsKeyAttr = "IsKey";
		public static string IsRowVersionAttr = "IsRowVersion";
		public static string SystemDataTypeAttr = "SystemDataType";
		public static string DataTypeAttr = "DataType";

		public static string IsNullableAttr = "IsNullable";
		public static string IsExpressionAttr = "IsExpression";
		public static string IsHiddenAttr = "IsHidden";
		public static string IsReadOnlyAttr = "IsReadOnly";
		public static string DescriptionAttr = "Description";
		public static string IsAutoIncrementAttr = "IsAutoIncrement";
		public static string IsUniqueAttr = "IsUnique";
		public static string NonVersionedProviderTypeAttr = "NonVersionedProviderType";
		public static string AllowDbNullAttr = "AllowDBNull";
		public static string ProviderTypeAttr = "ProviderType";
		public static string NumericScaleAttr = "NumericScale";
		public static string NumericPrecisionAttr = "NumericPrecision";

		public static string PropertiesAttr = "Properties";

		/// <summary>
		/// Keys for table metadata; several hold the same text as the column keys above, so both
		/// sets resolve to the same field names.
		/// </summary>
		public static string MetaTableCatalogKey = "TABLE_CAT";
		public static string MetaTableSchemaKey = "TABLE_SCHEM";
		public static string MetaTableNameKey = "TABLE_NAME";
		public static string MetaTableTypeKey = "TABLE_TYPE";
		public static string MetaRemarksKey = "REMARKS";
		public static string MetaTypeCatalogKey = "TYPE_CAT";
		public static string MetaTypeSchemaKey = "TYPE_SCHEM";
		public static string MetaTypeNameKey = "TYPE_NAME";
		public static string MetaSelfReferencingColumnKey = "SELF_REFERENCING_COL_NAME";
		public static string MetaRefGenerationKey = "REF_GENERATION";
		public static string MetaPropertiesKey = "Properties";

		/// <summary>
		/// Attributes written by CreateTableItem; Id and TableName both receive the table name.
		/// </summary>
		public static string MetaIdAttr = "Id";
		public static string MetaTableNameAttr = "TableName";
		public static string MetaSchemaNameAttr = "SchemaName";
		public static string MetaCatalogNameAttr = "CatalogName";
		public static string MetaTypeAttr = "Type";

		/// <summary>
		/// Attributes written by CreateProcedureItem; they share text with the table attributes
		/// ("Id", "CatalogName", "SchemaName").
		/// </summary>
		public static string MetaProcedureIdAttr = "Id";
		public static string MetaProcedureNameAttr = "ProcedureName";
		public static string MetaProcedureCatalogAttr = "CatalogName";
		public static string MetaProcedureSchemaAttr = "SchemaName";

		/// <summary>
		/// Names for procedure parameter items; several share text with column attributes, such as
		/// "Id", "Ordinal" and "DataType".
		/// </summary>
		public static string MetaParameterIdAttr = "Id";
		public static string ParameterProcedureNameAttr = "ProcedureName";
		public static string ParameterNameAttr = "ParameterName";
		public static string ParameterOrdinalAttr = "Ordinal";
		public static string ParameterDataTypeAttr = "DataType";
		public static string ParameterSystemDataTypeAttr = "SystemDataType";
		public static string ParameterDescriptionAttr = "Description";
		public static string ParameterDirectionAttr = "Direction";
		public static string ParameterScaleAttr = "Scale";

		/// <summary>
		/// ColumnAttrNames and ColumnAttrTypes are parallel arrays of 30 entries each, so entry i
		/// of one pairs with entry i of the other; adding or reordering a name needs the matching
		/// type at the same index.
		/// </summary>
		public static string[] ColumnAttrNames = new string[] { RowIdAttr, ColumnNameAttr, ColumnOrdinalAttr, OrdinalAttr, TableNameAttr, BaseServerNameAttr, BaseSchemaNameAttr, BaseCatalogNameAttr, BaseTableNameAttr, BaseColumnNameAttr, IsDbGeneratedAttr, ColumnSizeAttr, IsLongAttr, IsKeyAttr, IsRowVersionAttr, SystemDataTypeAttr, DataTypeAttr, IsNullableAttr, IsExpressionAttr, IsHiddenAttr, IsReadOnlyAttr, DescriptionAttr, IsAutoIncrementAttr, IsUniqueAttr, NonVersionedProviderTypeAttr, AllowDbNullAttr, ProviderTypeAttr, NumericScaleAttr, NumericPrecisionAttr, OrdinalPositionKey };
		/// <summary>
		/// SystemDataType and DataType are typed as Type here even though BuildColumnItem stores
		/// them as text; GetDataType converts that text to a Type through
		/// ParameterLookup.ConvertText.
		/// </summary>
		public static Type[] ColumnAttrTypes = new Type[] { typeof(string), typeof(string), typeof(int), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(int), typeof(bool), typeof(bool), typeof(bool), typeof(Type), typeof(Type), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(string), typeof(bool), typeof(bool), typeof(int), typeof(bool), typeof(int), typeof(int), typeof(int), typeof(int) };

		/// <summary>
		/// Script base names; GetTableKind and HasDataSource append "." + RsdExtension, so for
		/// example TableColumnsSysName becomes "sys_tablecolumns.rsd".
		/// </summary>
		public static string TableColumnsSysName = "sys_tablecolumns";
		public static string ConnectSysName = "sys_connect";
		public static string DisconnectSysName = "sys_disconnect";
		public static string TablesSysName = "sys_tables";
		public static string ProceduresSysName = "sys_sps";
		public static string ViewsSysName = "sys_views";
		public static string DataSysName = "sys_data";
		public static string SysPrefix = "sys_";

		/// <summary>
		/// Separates rule entries in ParseRules; within an entry, '=' splits the table from its
		/// columns and ',' splits the columns.
		/// </summary>
		public static char[] ListSeparators = new char[] { ';' };

		public static string RsdExtension = "rsd";
		public static string InDirectionName = "IN";

		/// <summary>
		/// Builds a table metadata item with empty catalog and schema. TABLE maps to "TABLE", VIEW
		/// maps to "VIEW", and any other kind maps to "STORED_PROCEDURE".
		/// </summary>
		public static MIRORELItem CreateTableItem( string tableName, TableKind kind, string properties )
		{
			MIRORELItem item = ItemFactory.NewItem();
			item.SetAttr(MetaIdAttr, tableName);
			item.SetAttr(MetaTableNameAttr, tableName);
			item.SetAttr(MetaCatalogNameAttr, "");
			item.SetAttr(MetaSchemaNameAttr, "");
			if (kind == TableKind.TABLE)
			{
				item.SetAttr(MetaTypeAttr, "TABLE");
			}
			else if (kind == TableKind.VIEW)
			{
				item.SetAttr(MetaTypeAttr, "VIEW");
			}
			else
			{
				item.SetAttr(MetaTypeAttr, "STORED_PROCEDURE");
			}
			item.SetAttr(MetaPropertiesKey, properties);
			return item;
		}

		/// <summary>
		/// Builds a procedure item whose Id and name are both procedureName, with empty catalog and
		/// schema.
		/// </summary>
		public static MIRORELItem CreateProcedureItem( string procedureName )
		{
			MIRORELItem item = ItemFactory.NewItem();
			item.SetAttr(MetaProcedureIdAttr, procedureName);
			item.SetAttr(MetaProcedureNameAttr, procedureName);
			item.SetAttr(MetaProcedureCatalogAttr, "");
			item.SetAttr(MetaProcedureSchemaAttr, "");
			return item;
		}

		/// <summary>
		/// Shortcut for BuildColumnItem with the default length, no explicit nullability, and empty
		/// description, properties and scale, so scale ends up as 18 and nullability is derived
		/// from isKey and isReadOnly.
		/// </summary>
		public static MIRORELItem CreateColumnItem(string tableName, string columnName, int ordinal, string dataType, bool isKey, bool isReadOnly)
		{
			return BuildColumnItem(tableName, columnName, SchemaHelper.DefaultLength, ordinal, dataType, isKey, isReadOnly, null, "", "", "");
		}

		/// <summary>
		/// Same as CreateColumnItem, except that sDescription is stored under DescriptionAttr.
		/// </summary>
		public static MIRORELItem CreateDescribedColumnItem(string tableName, string columnName, int ordinal, string dataType, bool isKey, bool isReadOnly, string sDescription)
		{
			return BuildColumnItem(tableName, columnName, SchemaHelper.DefaultLength, ordinal, dataType, isKey, isReadOnly, null, sDescription, "", "");
		}

		/// <summary>
		/// Wraps a fresh ItemCopy in a ColumnItem marked persistent and fills every column
		/// attribute as text. Length becomes precision, and the data type decides size, precision
		/// and scale in the switch at the end.
		/// </summary>
		public static MIRORELItem BuildColumnItem( string tableName, string columnName, string length, int ordinal, string dataType, bool isKey, bool isReadOnly, string sNullable, string sDescription, string sProperties, string sScale)
		{
			ItemCopy attributes = new ItemCopy();
			ColumnItem columnItem = new ColumnItem(attributes);
			columnItem.SetPersistent(true);
			MIRORELItem col = columnItem;

			int precision;
			// A null or empty length falls back to DefaultLength; a non-numeric length makes
			// int.Parse throw a FormatException.
			if (length == null || length.Length <= 0)
			{
				length = DefaultLength;
			}

			precision = int.Parse(length);
			// An empty sScale gives scale 18; otherwise int.Parse applies, with the same failure
			// on non-numeric text.
			int scale = NameValidator.IsNullOrEmpty(sScale) ? 18 : int.Parse(sScale);

			// An explicit sNullable wins. Otherwise a non-key column is nullable, and a key column
			// is nullable only when it is read-only. For example, isKey true with isReadOnly false
			// gives "false", and isKey false always gives "true".
			bool isNullable = sNullable != null ? MelmeTro.MIRORELUtils.GetAsBool(sNullable) : (!isKey ? true : isReadOnly);
			col.SetAttr(IsKeyAttr, NameValidator.FormatBool(isKey));
			col.SetAttr(IsReadOnlyAttr, NameValidator.FormatBool(isReadOnly));
			// The DbType is derived from the data type text through its CLR type; it selects the
			// switch branch below and also feeds the provider type attributes.
			System.Data.DbType dbType = ParameterLookup.ToDbType(ParameterLookup.ToClrType(dataType));
			string nullableText = isNullable ? "true" : "false";

			// Row id has the form "[table][column]", for example "[Orders][Id]" for table Orders
			// and column Id.
			col.SetAttr(RowIdAttr, string.Format("[{0}][{1}]", tableName, columnName));
			col.SetAttr(ColumnNameAttr, columnName);
			// ColumnOrdinal and Ordinal both hold the zero-based ordinal, while ORDINAL_POSITION
			// further down gets ordinal + 1: ordinal 0 is stored as "0", "0" and "1".
			col.SetAttr(ColumnOrdinalAttr, "" + ordinal);
			col.SetAttr(OrdinalAttr, "" + ordinal);
			col.SetAttr(TableNameAttr, tableName);
			col.SetAttr(BaseServerNameAttr, "");
			// Base schema and catalog are fixed literals for every column, whatever the table.
			col.SetAttr(BaseSchemaNameAttr, "Excel");
			col.SetAttr(BaseCatalogNameAttr, "MelmeTro");
			col.SetAttr(BaseTableNameAttr, tableName);
			col.SetAttr(BaseColumnNameAttr, columnName);
			// isKey drives IsDBGenerated here, and IsAutoIncrement and IsUnique below, so a key
			// column is reported as generated, auto-increment and unique together.
			col.SetAttr(IsDbGeneratedAttr, NameValidator.FormatBool(isKey));
			col.SetAttr(IsLongAttr, "false");
			col.SetAttr(IsRowVersionAttr, "false");
			col.SetAttr(SystemDataTypeAttr, dataType);
			col.SetAttr(DataTypeAttr, dataType);
			col.SetAttr(IsNullableAttr, nullableText);
			col.SetAttr(IsExpressionAttr, "false");
			col.SetAttr(IsHiddenAttr, "false");
			col.SetAttr(DescriptionAttr, sDescription);

			col.SetAttr(IsAutoIncrementAttr, NameValidator.FormatBool(isKey));
			col.SetAttr(IsUniqueAttr, NameValidator.FormatBool(isKey));
			// Both provider type attributes store the integer value of the same DbType as text,
			// computed again from dataType.
			col.SetAttr(NonVersionedProviderTypeAttr, "" + ((int)ParameterLookup.ToDbType(ParameterLookup.ToClrType(dataType))));
			col.SetAttr(AllowDbNullAttr, nullableText);
			col.SetAttr(ProviderTypeAttr, "" + ((int)ParameterLookup.ToDbType(ParameterLookup.ToClrType(dataType))));

			col.SetAttr(PropertiesAttr, sProperties);

			col.SetAttr(OrdinalPositionKey, "" + (ordinal + 1));

			// Int32 gets size 4, and Double and Decimal get size 8; all three cap precision at 18,
			// so the default length "2000" gives precision 18 and a length of "10" gives 10. Every
			// other type stores the length text as ColumnSize with precision and scale 255.
			switch (dbType)
			{
				case System.Data.DbType.Int32:
					col.SetAttr(ColumnSizeAttr, "4");
					col.SetAttr(NumericPrecisionAttr, "" + Math.Min(18, precision));
					col.SetAttr(NumericScaleAttr, "" + scale);
					break;
				case System.Data.DbType.Double:
					col.SetAttr(ColumnSizeAttr, "8");
					col.SetAttr(NumericPrecisionAttr, "" + Math.Min(18, precision));
					col.SetAttr(NumericScaleAttr, "" + scale);
					break;
				case System.Data.DbType.Decimal:
					col.SetAttr(ColumnSizeAttr, "8");
					col.SetAttr(NumericPrecisionAttr, "" + Math.Min(18, precision));
					col.SetAttr(NumericScaleAttr, "" + scale);
					break;
				default:
					col.SetAttr(ColumnSizeAttr, length);
					col.SetAttr(NumericPrecisionAttr, "" + 255);
					col.SetAttr(NumericScaleAttr, "" + 255); 
					break;
			}
			return col;
		}


		/// <summary>
		/// Case-insensitive suffix test: "Orders#CACHE" and "Orders#cache" both match. A null name
		/// throws NullReferenceException from ToLower.
		/// </summary>
		public static bool IsCacheName(string tableName)
		{
			return (tableName.ToLower().EndsWith(CacheSuffix.ToLower()));
		}

		public static bool IsDeletedName(string tableName)
		{
			return (tableName.ToLower().EndsWith(DeletedSuffix.ToLower()));
		}

		/// <summary>
		/// Idempotent: "Orders" becomes "Orders#Cache", and "Orders#Cache" is returned unchanged.
		/// </summary>
		public static string ToCacheName(string tablename)
		{
			if (IsCacheName(tablename))
			{
				return tablename;
			}
			return tablename + CacheSuffix;
		}

		/// <summary>
		/// Strips the cache suffix first, otherwise the deleted suffix. Matching ignores case and
		/// removal is by suffix length, so "Orders#CACHE" yields "Orders". A name with neither
		/// suffix is returned as is.
		/// </summary>
		public static string FromCacheName(string tablename)
		{
			if (IsCacheName(tablename))
			{
				return tablename.Substring(0, tablename.Length - CacheSuffix.Length);
			}
			else if (IsDeletedName(tablename))
			{
				return tablename.Substring(0, tablename.Length - DeletedSuffix.Length);
			}
			return tablename;
		}

		/// <summary>
		/// Parses the rule text, then keeps the rules whose Table equals tablename under
		/// ByteDecoder.EqualsIgnoreCase, or whose Table is "*". The single FULL rule from a leading
		/// "*" entry therefore passes for every table.
		/// </summary>
		public static ItemList<ColumnRule> FilterRulesByName( string rules, string tablename)
		{
			ItemList<ColumnRule> list = ParseRules(rules);
			ItemList<ColumnRule> results = new ItemList<ColumnRule>();
			using (ItemEnumerator<ColumnRule> enumerator = list.GetItemEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ColumnRule rule = enumerator.Current;
					if ((ByteDecoder.EqualsIgnoreCase(tablename, rule.Table) || rule.Table.Equals("*")))
					{
						results.Add(rule);
					}
				}
			}
			return results;
		}

		public static ItemList<ColumnRule> ParseRules(string rules)
		{
			ItemList<ColumnRule> list = new ItemList<ColumnRule>();

			// Empty or missing rule text gives an empty list, so MatchesRule and FilterRulesByName
			// then match nothing.
			if (NameValidator.IsNullOrEmpty(rules))
			{
				return list;
			}

			string[] entries = NameValidator.Split(rules, true, new string(ListSeparators));

			foreach (var s in entries)
			{
				var parts = StringUtil.Split(s, "=");

				// An entry whose table part is "*" returns at once with a single all-tables FULL
				// rule, discarding rules parsed from earlier entries and skipping later ones.
				if (parts[0].Equals("*"))
				{
					var fullRule = new ColumnRule(); fullRule.Column = "*"; fullRule.Access = RuleAccess.FULL; fullRule.Table = "*";
					list.Add(fullRule);
					return list;
				}

				var columns = NameValidator.SplitAndTrim(parts[1], ",");

				foreach (var col in columns)
				{
					RuleAccess cacheType;
					if (col.Equals("*")) { cacheType = RuleAccess.FULL; }
					else if (col.Contains("-")) { cacheType = RuleAccess.INC_UD; }
					else { cacheType = RuleAccess.INC_ONLY; }

					var rule = new ColumnRule();

					rule.Column = col.IndexOf('-') > -1 ? col.Replace("-", "") : col;

					rule.Access = cacheType;
					rule.Table = parts[0];
					list.Add(rule);
				}
			}
			return list;
		}

		/// <summary>
		/// Linear scan returning the first item whose ColumnName matches under
		/// ByteDecoder.EqualsIgnoreCase, or null when none does.
		/// </summary>
		public static MIRORELItem FindColumnByName(ItemList<MIRORELItem> items, string colname) 
		{
			for (int i = 0; i < items.Size(); i++)
			{
				MIRORELItem col = items.Get(i);
				if (ByteDecoder.EqualsIgnoreCase(colname, col.GetAttr(ColumnNameAttr)))
				{
					return col;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns true as soon as a "*" column is seen and false on the first SPECIAL_VALUE
		/// column, so columns listed after either are never validated. An unknown name throws a 400
		/// error. Otherwise it returns true only when the distinct matched names cover every schema
		/// item: "Id, Id" against a two-column schema matches one name and returns false.
		/// </summary>
		public static bool ColumnsMatchQuery(SelectQuery query, ItemList<MIRORELItem> schema)
		{
			AttributeMap matched = new AttributeMap();

			using (ItemEnumerator<Column> enumerator = query.Columns.GetItemEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Column queryColumn = enumerator.Current;
					if (queryColumn.name.Equals("*"))
					{
						return true;
					}
					else if (queryColumn.kind == ValueFlag.SPECIAL_VALUE)
					{
						return false;
					}

					MIRORELItem col = SchemaHelper.FindColumnByName(schema, queryColumn.name);
					if (col == null)
					{
						throw DataErrors.CreateErrorWithDetail(400, "Column '" + queryColumn.name + "' is invalid.");
					}
					matched.Put(col.GetAttr(ColumnNameAttr), col.GetAttr(ColumnNameAttr));
				}
			}

			return matched.Count == schema.Size();
		}

		/// <summary>
		/// True when "*" is present and is the only column; "*" alongside any other column throws a
		/// 400 error, and no "*" at all returns false.
		/// </summary>
		public static bool HasWildcardOnly(SelectQuery query)
		{
			using (ItemEnumerator<Column> enumerator = query.Columns.GetItemEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Column column = enumerator.Current;
					if (column.name.Equals("*"))
					{
						if (query.Columns.Size() > 1)
						{
							throw DataErrors.CreateErrorWithDetail(400, "'*' must be the only column in the query when used.");
						}
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Builds one column per attribute name of the first schema item, typed "string", non-key
		/// and read-only, under query.TableAlias, with ordinals 0, 1, 2 and so on. An empty schema
		/// gives an empty list.
		/// </summary>
		public static ItemList<MIRORELItem> ExpandWildcardColumns(ItemList<MIRORELItem> schema, MIRORELItem tableinfo, SelectQuery query)
		{
			ItemList<MIRORELItem> columns = new ItemList<MIRORELItem>();

			if (schema.Size() < 1) { return columns; }

			string[] names = schema.Get(0).ListAttrs();

			int ordinal = 0;

			foreach (string name in names)
			{
				columns.Add(SchemaHelper.CreateColumnItem(query.TableAlias, name, ordinal++, "string", false, true));
			}

			return columns;
		}

		/// <summary>
		/// Checks in order: a deleted-suffix name gives VIRTUAL_TABLE; a table-specific script, as
		/// a file under location or as a resource, gives USER_TABLE; then sys_tablecolumns.rsd
		/// gives SYS_CMD, sys_data.rsd gives VIRTUAL_TABLE, and anything else gives USER_TABLE.
		/// </summary>
		public static TableLocation GetTableKind(string location, string tableName)
		{
			if (tableName != null && tableName.Length > 0 && IsDeletedName(tableName))
			{
				return TableLocation.VIRTUAL_TABLE;
			}
			string scriptName = TableColumnsSysName + "." + RsdExtension;
			string scriptPath = NameValidator.Combine(location, scriptName);

			//if not found - check local dir (for the temp tables)
			if (tableName != null && tableName.Length > 0)
			{
				string tableScriptName = tableName + "." + RsdExtension;
				string tableScriptPath = "";
				// A failure in Combine is swallowed, leaving the path empty so that only the
				// resource lookup can find the table script.
				try
				{
					tableScriptPath = NameValidator.Combine(location, tableScriptName);
				}
				catch (Exception) { }
				if ((tableScriptPath.Length > 0 && new LocalFile(tableScriptPath).Exists()) || TableExists(tableScriptName))
				{
					return TableLocation.USER_TABLE;
				}
			}

			// With a location the scripts are looked up as files; without one they are looked up
			// as upper-cased resource names through TableExists.
			if (!NameValidator.IsNullOrEmpty(location))
			{
				if (new LocalFile(scriptPath).Exists()) { return TableLocation.SYS_CMD; }
				else if (HasDataSource(location)) { return TableLocation.VIRTUAL_TABLE; }
				else { return TableLocation.USER_TABLE; }
			}
			else
			{
				if (TableExists(scriptName.ToUpper())) { return TableLocation.SYS_CMD; }
				else if (HasDataSource(location)) { return TableLocation.VIRTUAL_TABLE; }
				else { return TableLocation.USER_TABLE; }
			}
		}

		/// <summary>
		/// With a non-empty location, true only if sys_data.rsd exists as a file there; otherwise
		/// true only if it exists as a resource.
		/// </summary>
		public static bool HasDataSource(string location)
		{
			string scriptName = DataSysName + "." + RsdExtension;
			string scriptPath = NameValidator.Combine(location, scriptName);

			if (location != null && !location.Equals(""))
			{
				if (new LocalFile(scriptPath).Exists()) { return true; }
				return false;
			}
			else
			{
				return TableExists(scriptName.ToUpper());
			}
		}

		/// <summary>
		/// Null or empty names return false; otherwise the name is upper-cased and looked up with
		/// ConfigLookup.GetResource, and any non-null result counts as found.
		/// </summary>
		public static bool TableExists(string s)
		{
			if (s == null || s.Length == 0)
			{
				return false;
			}
			return ConfigLookup.GetResource(s.ToUpper()) != null;
		}

		/// <summary>
		/// Prefers the SystemDataType column over DataType. The cell must already hold a Type
		/// object, because "as" turns text or DBNull into null. A null result or any exception
		/// gives typeof(string).
		/// </summary>
		public static Type GetColumnType(DataRow row)
		{
			Type type = null;
			try
			{
				if (row.Table.Columns.Contains(SystemDataTypeAttr))
				{
					type = row[SystemDataTypeAttr] as Type;
				}
				else if (row.Table.Columns.Contains(DataTypeAttr))
				{
					type = row[DataTypeAttr] as Type;
				}
			}
			catch (Exception)
			{
				type = typeof(string);
			}
			if (type != null)
			{
				return type;
			}
			return typeof(string);
		}

		internal static string GetTableName(MIRORELItem item)
		{
			return item.GetAttr(TableNameAttr);
		}

		internal static string GetRowId(MIRORELItem item)
		{
			return item.GetAttr(RowIdAttr);
		}

		internal static string GetColumnName(MIRORELItem item)
		{
			return item.GetAttr(ColumnNameAttr);
		}

		/// <summary>
		/// Reads the zero-based Ordinal, not the one-based ORDINAL_POSITION.
		/// </summary>
		internal static int GetOrdinal(MIRORELItem item)
		{
			return NameValidator.ParseInt(item.GetAttr(OrdinalAttr));
		}

		/// <summary>
		/// Boolean getters convert the stored text to bool with ParameterLookup.ConvertText, format
		/// it back and parse it with false as the default; IsDbGenerated, IsKey, IsExpression,
		/// IsReadOnly and IsUnique follow the same pattern.
		/// </summary>
		internal static bool IsNullable(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(IsNullableAttr), typeof(bool), "");
			return NameValidator.ParseBool(NameValidator.FormatObject(value), false);
		}

		internal static int GetColumnSize(MIRORELItem item)
		{
			return NameValidator.ParseInt(item.GetAttr(ColumnSizeAttr));
		}

		internal static string GetSystemDataType(MIRORELItem item)
		{
			return item.GetAttr(SystemDataTypeAttr);
		}

		/// <summary>
		/// The converted value is cast straight to Type, so a conversion that returns something
		/// other than a Type throws InvalidCastException.
		/// </summary>
		internal static Type GetDataType(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(SystemDataTypeAttr), typeof(Type), "");
			return (Type)value;
		}

		internal static bool IsDbGenerated(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(IsDbGeneratedAttr), typeof(bool), "");
			return NameValidator.ParseBool(NameValidator.FormatObject(value), false);
		}

		internal static bool IsKey(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(IsKeyAttr), typeof(bool), "");
			return NameValidator.ParseBool(NameValidator.FormatObject(value), false);
		}

		/// <summary>
		/// True only when the column is both a key and read-only; BuildColumnItem with both flags
		/// set also makes the column nullable by default.
		/// </summary>
		internal static bool IsEditableKey(MIRORELItem item)
		{
			return (IsKey(item) && IsReadOnly(item));
		}
		/// <summary>
		/// Base names come back exactly as BuildColumnItem wrote them, so schema and catalog are
		/// the fixed literals set there.
		/// </summary>
		internal static string GetBaseServerName(MIRORELItem item)
		{
			return item.GetAttr(BaseServerNameAttr);
		}
		internal static string GetBaseSchemaName(MIRORELItem item)
		{
			return item.GetAttr(BaseSchemaNameAttr);
		}
		internal static string GetBaseCatalogName(MIRORELItem item)
		{
			return item.GetAttr(BaseCatalogNameAttr);
		}
		internal static string GetBaseTableName(MIRORELItem item)
		{
			return item.GetAttr(BaseTableNameAttr);
		}
		internal static string GetBaseColumnName(MIRORELItem item)
		{
			return item.GetAttr(BaseColumnNameAttr);
		}
		internal static string GetDescription(MIRORELItem item)
		{
			return item.GetAttr(DescriptionAttr);
		}
		internal static bool IsExpression(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(IsExpressionAttr), typeof(bool), "");
			return NameValidator.ParseBool(NameValidator.FormatObject(value), false);
		}
		internal static bool IsReadOnly(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(IsReadOnlyAttr), typeof(bool), "");
			return NameValidator.ParseBool(NameValidator.FormatObject(value), false);
		}
		internal static bool IsUnique(MIRORELItem item)
		{
			object value = ParameterLookup.ConvertText(item.GetAttr(IsUniqueAttr), typeof(bool), "");
			return NameValidator.ParseBool(NameValidator.FormatObject(value), false);
		}

		/// <summary>
		/// Matches on the item's "info:name" attribute; a FULL rule matches every column.
		/// </summary>
		public static bool MatchesRule(ItemList<ColumnRule> rules, MIRORELItem item)
		{
			// Reads "info:name", not ColumnNameAttr. The loop returns on the first hit, and an
			// empty rule list returns false.
			string name = item.GetAttr("info:name");
			using (ItemEnumerator<ColumnRule> enumerator = rules.GetItemEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ColumnRule rule = enumerator.Current;
					if (ByteDecoder.EqualsIgnoreCase(rule.Column, name) || rule.Access == RuleAccess.FULL)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Exact, case-sensitive match on the stored type text: "decimal" or "double" give 6, and
		/// any other text gives 0. A missing SystemDataType value would make Equals throw.
		/// </summary>
		internal static int GetFixedLength(MIRORELItem item)
		{
			if (GetSystemDataType(item).Equals("decimal") || GetSystemDataType(item).Equals("double")) 
			{
				return 6;
			}
			return 0; 
		}
	}

	/// <summary>
	/// One parsed rule: Table may be "*" for all tables, and Column may be "*" with FULL access.
	/// </summary>
	internal class ColumnRule
	{
		public string Column;
		public string Table;
		public RuleAccess Access;

		public ColumnRule() { }
	}
}
