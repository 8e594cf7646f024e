/*
 * Exposes a parsed SQL statement as named string attributes and checks its WHERE comparisons
 * against column types. QueryItem holds the shared validator and a Create method that picks one
 * implementation and caches it. TableQueryItem answers each attribute by reading the statement,
 * schema items and parameters in a SourceBinding, then writing SQL fragments back out. Criteria
 * text comes from WriteCriteria, which recurses over the tree and substitutes bound parameter
 * values. Select lists come from CollectColumns and WriteFunction. GetSqlAttribute turns any
 * failure into an empty string, while ValidateCriteria throws a MIRORELException for an operator
 * the column type does not allow.
 */
using System;
using System.Text;

namespace MelmeTro.Support
{
	public abstract class QueryItem
	{
		/// <summary>
		/// Holds the result of Create. Once set, it is returned on every later call and the type
		/// lookup never runs again.
		/// </summary>
		private static QueryItem instance;
        /// <summary>
        /// These are the names a caller can enumerate before asking GetAttr for values.
        /// </summary>
        public abstract ItemList<string> ListAttrs();
        public abstract string GetAttr(string name, SourceBinding binding);
        protected internal QueryItem()
        {
        }
        /// <summary>
        /// Walks AND/OR trees and throws for an operator the column type does not allow. Columns
        /// not found in the schema are treated as strings.
        /// </summary>
        public virtual void ValidateCriteria(Expression criteria, SourceBinding binding)
        {
            // A null node passes. This covers both missing criteria and an absent branch.
            if (criteria == null) return;

            // A logical node has no operator of its own to check. Both sides are walked, so every
            // comparison in the tree is reached.
            if (criteria is BinaryExpression)
            {
                BinaryExpression logical = (BinaryExpression)criteria;
                ValidateCriteria(logical.Left, binding);
                ValidateCriteria(logical.Right, binding);
            }
            else if (criteria is ComparisonExpression)
            {
                // Source items are preferred here, target items only as a fallback.
                ItemList<MelmeTro.MIRORELItem> columns = binding.sourceItems;
                if (columns == null) columns = binding.targetItems;
                // With neither source nor target schema items, nothing is checked and the criteria
                // pass.
                if (columns == null) return;

                ComparisonExpression comparison = (ComparisonExpression)criteria;
                string columnName = comparison.Column.Text;
                string comparisonOperator = comparison.Operator;
                // The first schema item whose name matches supplies the type. Its system data type
                // is lowercased before the comparisons below.
                string columnType = "string";
                foreach (MelmeTro.MIRORELItem column in columns)
                {
                    // Items that have no column-name attribute are skipped.
                    if (column.GetAttr(SchemaHelper.ColumnNameAttr) != null && ByteDecoder.Matches(column.GetAttr(SchemaHelper.ColumnNameAttr), columnName)) {
                        columnType = column.GetAttr(SchemaHelper.SystemDataTypeAttr).ToLower();
                        break;
                    }
                }

                // String columns accept only = and LIKE.
                if (StringUtil.EqualsIgnoreCase(columnType, "string")){
                    // The empty block means the operator is accepted. For example, ">" on a string
                    // column reaches the throw below.
                    if (StringUtil.EqualsIgnoreCase(comparisonOperator, "=") || StringUtil.EqualsIgnoreCase(comparisonOperator, "LIKE")) { ;}
                    else {
                        throw new MelmeTro.MIRORELException("mirorel:query", "The operator '" + comparisonOperator +
                            "' cannot be used on string columns. Column: [" +
                            columnName + "].");
                    }
                }
                else if (StringUtil.EqualsIgnoreCase(columnType, "int") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:int") ||
                         StringUtil.EqualsIgnoreCase(columnType, "integer") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:integer") ||
                         StringUtil.EqualsIgnoreCase(columnType, "int32") ||
                         StringUtil.EqualsIgnoreCase(columnType, "long") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:long") ||
                         StringUtil.EqualsIgnoreCase(columnType, "decimal") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:decimal") ||
                         StringUtil.EqualsIgnoreCase(columnType, "double") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:dobule") ||
                         StringUtil.EqualsIgnoreCase(columnType, "time") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:time") ||
                         StringUtil.EqualsIgnoreCase(columnType, "datetime") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:datetime") ||
                         StringUtil.EqualsIgnoreCase(columnType, "date") ||
                         StringUtil.EqualsIgnoreCase(columnType, "xs:date"))
                {
                    // Numeric and date/time columns accept comparison operators but not LIKE.
                    if (StringUtil.EqualsIgnoreCase(comparisonOperator, "=") ||
                        StringUtil.EqualsIgnoreCase(comparisonOperator, ">") ||
                        StringUtil.EqualsIgnoreCase(comparisonOperator, "<") ||
                        StringUtil.EqualsIgnoreCase(comparisonOperator, ">=") ||
                        StringUtil.EqualsIgnoreCase(comparisonOperator, "<=") ||
                        StringUtil.EqualsIgnoreCase(comparisonOperator, "!=")) { ;}
                    else
                    {
                        // This is reached for LIKE, or any operator not listed, on these types. A
                        // type in neither list, for example "bit", goes through no check, so every
                        // operator passes.
                        throw new MelmeTro.MIRORELException("mirorel:query", "The operator '" + 
                            comparisonOperator + "' cannot be used on numeric columns. Column: [" + 
                            columnName + "].");
                    }
                }
            }
        }
        /// <summary>
        /// Returns one cached instance per process. The provider-specific query item is loaded by
        /// name when present, otherwise the table query item is used; any load failure also falls
        /// back to it.
        /// </summary>
        public static QueryItem Create()
        {
			if(instance != null)
                return instance;
            Type itemType;
            try
            {
                // The name built here is MelmeTro.ExceladoOps.ExcelQueryItem. Type.GetType returns
                // null when no loaded type has that name, which selects TableQueryItem below.
                itemType = Type.GetType("MelmeTro." +
                      char.ToUpper("Excel"[0]) +
                      "Excel".Substring(1).ToLower() +
                      "adoOps.ExcelQueryItem");
                if(itemType != null)
                    instance = (QueryItem) Activator.CreateInstance(itemType);
                else
                    instance = new TableQueryItem();

            }
            catch (Exception)
            {
            	// Covers a failure in GetType, in the type's constructor, or in the cast when the
            	// found type does not derive from QueryItem.
            	instance = new TableQueryItem();
            }
            
            return instance;
        }
    }

    /// <summary>
    /// Exposes parts of the parsed statement as named string attributes, so a script can read them
    /// without parsing the SQL itself.
    /// </summary>
    internal class TableQueryItem : QueryItem
    {
        /// <summary>
        /// These strings are both the names ListAttrs publishes and the keys GetSqlAttribute
        /// matches. They are static but not readonly, so changing one changes both.
        /// </summary>
        static string TableAttr = "Table";
        static string JoinTableAttr = "JoinTable";
        static string QueryAttr = "Query";
        static string AliasedQueryAttr = "AliasedQuery";
        static string AliasedQueryUseTopAttr = "AliasedQueryUseTop";
		static string CriteriaAttr = "Criteria";
		static string CriteriaQuotedAttr = "Criteriaq";
        static string OrderByAttr = "OrderBy";
        static string OrderByQuotedAttr = "OrderByq";
        static string GroupByAttr = "GroupBy";
        static string GroupByQuotedAttr = "GroupByq";
        static string LimitAttr = "Limit";
        static string OffsetAttr = "Offset";
        static string SelectColumnsAttr = "SelectColumns";
        static string ParameterNamesAttr = "ParameterNames";
        static string ParameterValuesAttr = "ParameterValues";
        static string ParameterDataTypesAttr = "ParameterDataTypes";
        static string IsJoinAttr = "IsJoin";

        /// <summary>
        /// JoinTable and AliasedQueryUseTop are answered by GetAttr but are not listed here.
        /// </summary>
        public override ItemList<string> ListAttrs()
        {
            // A new list is built on every call, so a caller can change it without affecting later
            // calls.
            ItemList<string> list = new ItemList<string>();
            list.Add(TableQueryItem.TableAttr);
            list.Add(TableQueryItem.QueryAttr);
            list.Add(TableQueryItem.AliasedQueryAttr);
            list.Add(TableQueryItem.CriteriaAttr);
            list.Add(TableQueryItem.CriteriaQuotedAttr);
            list.Add(TableQueryItem.OrderByAttr);
            list.Add(TableQueryItem.OrderByQuotedAttr);
            list.Add(TableQueryItem.GroupByAttr);
            list.Add(TableQueryItem.GroupByQuotedAttr);
            list.Add(TableQueryItem.LimitAttr);
            list.Add(TableQueryItem.OffsetAttr);
            list.Add(TableQueryItem.SelectColumnsAttr);
            list.Add(TableQueryItem.ParameterNamesAttr);
            list.Add(TableQueryItem.ParameterValuesAttr);
            list.Add(TableQueryItem.ParameterDataTypesAttr);
            list.Add(TableQueryItem.IsJoinAttr);
            return list;
        }
        public override string GetAttr(string name, SourceBinding binding)
        {
            // The binding carries the statement, the schema items, the parameters and the function
            // context that every attribute is computed from.
            return this.GetSqlAttribute(name, binding);
        }
		/// <summary>
		/// Any exception gives an empty string. Names are matched case-insensitively, and an
		/// unknown name also gives an empty string.
		/// </summary>
		private string GetSqlAttribute(string attribute, SourceBinding binding)
		{
			// Stays empty for the nested-source case, for unknown names and for statement kinds an
			// attribute does not cover.
			string text = "";
			try
			{
            	// The schema items are used only to type parameter values written into Criteria.
            	ItemList<MelmeTro.MIRORELItem> items = binding.sourceItems;
				// Target items, when present, take priority over source items, the reverse of
				// ValidateCriteria.
				if (binding.targetItems != null) items = binding.targetItems;
				
                // A nested source replaces the statement with the inner one and returns empty for
                // this call, whatever attribute was asked for.
                if (binding.source.GetNested() != null) {
					// This changes the caller's binding, so a later GetAttr on the same binding
					// reads the inner statement.
					binding.source = Statement.FromNested(binding.source.GetNested().Source);
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.QueryAttr)) {
					text = binding.source.GetQuery();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.AliasedQueryAttr)) {
					text = binding.source.GetAliasedQuery();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.AliasedQueryUseTopAttr)) {
					// When a select exists, its own rendering from ToQuery(false) is used; other
					// statement kinds fall back to AliasedQuery.
					if(binding.source.GetSelect() != null)
						text = binding.source.GetSelect().ToQuery(false);
					else
						text = binding.source.GetAliasedQuery();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.CriteriaAttr) || StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.CriteriaQuotedAttr)) {
					// The "q" variants wrap names in square brackets.
					bool quoted = StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.CriteriaQuotedAttr);
					StringBuilder stringBuilder = new StringBuilder();
					// With no statement, no select or no WHERE criteria, the builder stays empty
					// and the result is "".
					if(binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Criteria != null) {
						this.WriteCriteria(binding.source.GetSelect().Criteria, stringBuilder, binding.parameters, items, binding.source.GetSelect().Columns, quoted);
					}

					string criteria = stringBuilder.ToString();
					// Strips the outermost parentheses WriteCriteria always adds, e.g. "(a = 1)"
					// becomes "a = 1".
					if (criteria.Length > 2) {
						// A string of two characters or fewer is left as it is.
						criteria = StringUtil.Substring(criteria, 1, criteria.Length - 1);
					}

					text = criteria;
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OrderByAttr) || StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OrderByQuotedAttr)) {
					bool quoted = StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OrderByQuotedAttr);
					StringBuilder orderBy= new StringBuilder();
					// Modifiers is read through source without a null check on source. If that
					// throws, the catch below returns "".
					if(binding.source.Modifiers != null && binding.source.Modifiers.OrderBy != null) {
						ItemList<OrderItem> orderItems = binding.source.Modifiers.OrderBy;
						int i = 0;
						foreach (OrderItem orderItem in orderItems) {
							// The separator goes before every item but the first. For example, a
							// ascending and b descending give "a ASC, b DESC".
							if (i++ > 0) {
								orderBy.Append(", ");
							}

							if (quoted) {
								orderBy.Append("[" + orderItem.Column + "]");
							}
							else {
								orderBy.Append(orderItem.Column);
							}

							// A Direction of 0 is written as ASC; any other value as DESC.
							orderBy.Append(" " + ((orderItem.Direction == 0) ? "ASC" : "DESC"));
						}
					}

					text = orderBy.ToString();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.GroupByAttr) || StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.GroupByQuotedAttr)) {
					bool quoted = StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.GroupByQuotedAttr);
					StringBuilder groupBy = new StringBuilder();
					// Joins the names the same way as OrderBy but without a direction. For
					// example, x and y give "[x], [y]" when quoted.
					if(binding.source.Modifiers != null && binding.source.Modifiers.GroupBy != null) {
						ItemList<NameToken> groupByTokens = binding.source.Modifiers.GroupBy;
						int i = 0;
						foreach (NameToken token in groupByTokens) {
							if (i++ > 0) {
								groupBy.Append(", ");
							}

							if (quoted) {
								groupBy.Append("[" + token.Text + "]");
							}
							else {
								groupBy.Append(token.Text);
							}
						}
					}

					text = groupBy.ToString();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.LimitAttr)) {
					string limit = "";
					// A negative limit or offset means none was given and yields an empty string.
					if(binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Limit >= 0) {
						// A limit of 10 gives "10". Zero is kept, since only negative values are
						// skipped.
						limit = binding.source.GetSelect().Limit.ToString();
					}

					text = limit;
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OffsetAttr)) {
					string offset = "";
					if (binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Offset >= 0) {
						offset = binding.source.GetSelect().Offset.ToString();
					}

					text = offset;
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.SelectColumnsAttr)) {
					StringAccumulator columns = new StringAccumulator();
					if (binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Columns != null) {
						// Builds a comma list of distinct column names. Known functions are
						// written whole; other functions add only their column arguments. Literals
						// are skipped, and with no columns left the result is "*".
						ObjectList seen = new ObjectList();
						// Example: for SELECT a, UPPER(b), 5, a with UPPER known, the result is
						// "a,UPPER(b)"; the literal and the repeated a are skipped. With UPPER
						// unknown, its column argument is collected instead, giving "a,b".
						foreach (Column column in binding.source.GetSelect().Columns) {
							if (column.Flag == ValueFlag.Function) {
								// A known function's arguments are not added to seen. A later
								// plain column with the same name is therefore still listed, and a
								// repeated known function is written again.
								if (binding.context.Functions.Contains(column.Name)) {
									this.WriteFunction((IdentityFunction)column, columns);
								}
								else {
									this.CollectColumns((IdentityFunction)column, columns, seen);
								}
							}
							else if (column.Flag != ValueFlag.Literal && !seen.Contains(column.Name)) {
								seen.Add(column.Name);
								if (columns.Length() > 0) {
									columns.Append(",");
								}

								columns.Append(column.Name);
							}
						}
					}

					// Covers the cases of no select, no columns, or only literals and nothing
					// else.
					if (columns.Length() == 0) {
						columns.Append("*");
					}

					text = columns.GetText();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.ParameterNamesAttr)) {
					string names = "";
					if (binding.parameters == null) {
						text = names;
					} else {
						// Parameter names, values and data types are joined in the same order, so
						// their positions line up.
						for (int k = 0; k < binding.parameters.Size(); k++) {
							if (k > 0) {
								names += ",";
							}

							names = names + binding.parameters.Get(k).Name;
						}

						text = names;
					}
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.ParameterValuesAttr)) {
					string values = "";
					if (binding.parameters == null) {
						text = values;
					} else {
						for (int k = 0; k < binding.parameters.Size(); k++) {
							if (k > 0) {
								values += ",";
							}

							ColumnSpec parameter = binding.parameters.Get(k);
							// A null Value adds nothing between the commas, because string
							// concatenation treats null as empty. For example, values 5, null and
							// x give "5,,x".
							values += parameter.Value;
						}

						text = values;
					}
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.ParameterDataTypesAttr)) {
					string dataTypes = "";
					if (binding.parameters == null) {
						text = dataTypes;
					} else {
						for (int k = 0; k < binding.parameters.Size(); k++) {
							if (k > 0) {
								dataTypes += ",";
							}

							ColumnSpec parameter = binding.parameters.Get(k);
							dataTypes += parameter.DataType;
						}

						text = dataTypes;
					}
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.TableAttr)) {
					if (binding != null) {
						// Statement kinds are tried in the order select, insert, update, delete,
						// and the first one present supplies the table. With none present, text
						// stays "".
						if (binding.source.GetSelect() != null) {
							text = binding.source.GetSelect().Table;
						}
						else if (binding.source.GetInsert() != null) {
							text = binding.source.GetInsert().Table;
						}
						else if (binding.source.GetUpdate() != null) {
							text = binding.source.GetUpdate().Table;
						}
						else if (binding.source.GetDelete() != null) {
							text = binding.source.GetDelete().Table;
						}
					} 
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.IsJoinAttr)) {
					if (binding != null) {
						// The answer is returned as the literal string "true" or "false".
						string isJoin = "false";
						if (binding.source.GetSelect() != null && binding.source.GetSelect().Joins != null && binding.source.GetSelect().Joins.Size() > 0) {
							isJoin = "true";
						}

						text = isJoin;
					} 
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.JoinTableAttr)) {
					if (binding != null) {
						// With no joins the result is the string "false", not an empty string.
						// Otherwise it is a comma list of the join tables, for example
						// "orders,items".
						string joinTables = "false";
						if (binding.source.GetSelect() != null && binding.source.GetSelect().Joins != null && binding.source.GetSelect().Joins.Size() > 0) {
							ItemList<Binding> joins = binding.source.GetSelect().Joins;
							joinTables = "";
							foreach (Binding join in joins) {
								if (joinTables.Length > 0) {
									joinTables += ",";
								}

								joinTables += join.Table;
							}
						}

						text = joinTables;
					}
				}
			}
			catch(Exception) { text = ""; }
			
			return text;
		}
		/// <summary>
		/// Recurses into nested functions, adding each column name once, in first-seen order.
		/// </summary>
		private void CollectColumns(IdentityFunction function, StringAccumulator output, ObjectList seen)
		{
			// Nested calls are searched at any depth. For example, CONCAT(a, LOWER(b), a) adds a
			// and then b, and the second a is skipped by seen.
			foreach (Column column in function.GetArguments())
			{
				if (column is IdentityFunction)
				{
					this.CollectColumns((IdentityFunction)column, output, seen);
				}
				else if (!seen.Contains(column.Name))
				{
					seen.Add(column.Name);
					if (output.Length() > 0)
					{
						output.Append(",");
					}

					output.Append(column.Name);
				}
			}
		}
		/// <summary>
		/// Writes the call with its nested calls inline and no spaces. For example, F(a, G(b, c))
		/// gives "F(a,G(b,c))".
		/// </summary>
		private void WriteFunction(IdentityFunction function, StringAccumulator output)
		{
			// Separates this call from columns already in the list.
			if (output.Length() > 0)
			{
				output.Append(",");
			}

			bool first = true;
			output.Append(function.Name + "(");
			foreach (Column argument in function.GetArguments())
			{
				if (argument is IdentityFunction)
				{
					// A fresh accumulator is needed because the nested call's leading-comma check
					// would otherwise see the non-empty "F(" and add a stray comma. Separators
					// between arguments come from first instead.
					StringAccumulator inner = new StringAccumulator();
					this.WriteFunction((IdentityFunction)argument, inner);
					output.Append((first ? "" : ",") + inner.GetText());
					first = false;
				}
				else
				{
					if (!first)
					{
						output.Append(",");
					}
					else
					{
						first = false;
					}

					output.Append(argument.Name);
				}
			}

			output.Append(")");
		}
		/// <summary>
		/// Writes each comparison and AND/OR group in parentheses, e.g. "((a = 1) AND (b &gt; 2))".
		/// Aliases are mapped back to column names first.
		/// </summary>
		private void WriteCriteria(Expression criteria, StringBuilder output, ItemList<ColumnSpec> parameters, ItemList<MelmeTro.MIRORELItem> items, ItemList<Column> columns, bool quoted)
		{
            // Any other node is cast to ComparisonExpression. A node of a third kind would throw
            // there, and GetSqlAttribute turns that into "".
            if (criteria is BinaryExpression)
			{
                BinaryExpression logical = (BinaryExpression)criteria;
                output.Append("(");
                this.WriteCriteria(logical.Left, output, parameters, items, columns, quoted);
                output.Append(" ");
                switch (logical.Operator)
                {
                    case LogicOp.And: output.Append("AND "); 
                        break;
                    case LogicOp.Or: output.Append("OR ");
                        break;
                }
                this.WriteCriteria(logical.Right, output, parameters, items, columns, quoted);
                output.Append(")");
            }
            else
            {
                ComparisonExpression comparison = (ComparisonExpression)criteria;
                string columnName = comparison.Column.Text;
                // The loop does not break, so the last column whose alias matches wins. Alias
                // matching is case-sensitive.
                foreach (Column column in columns)
                {
                    if (column.Alias.Equals(columnName))
                    {
                        columnName = column.Name;
                    }
                }
                output.Append("(");
                if (quoted)
                {
                    output.Append("[" + columnName + "]");
                }
                else
                {
                    output.Append(columnName);
                }
                // The operator is uppercased, so "like" is written as "LIKE".
                output.Append(" ").Append(comparison.Operator.ToUpper()).Append(" ");
                NameToken value = comparison.Value;
                // A bound placeholder is replaced by its value, typed as a number unless the
                // column's schema type is string or datetime (stored as text like
                // 2024-01-15T00:00:00.0, as a DateTime value is written), so FormatValue decides
                // the quoting. Unbound placeholders are written as they are.
                if (comparison.Value.IsPlaceholder() && parameters != null)
                {
                    // The placeholder's own text is used as the parameter name to look up.
                    ColumnSpec parameter = ParameterLookup.Find(parameters, comparison.Value.Text);
					if (parameter != null && parameter.Value != null)
					{
						ValueKind valueKind = ValueKind.String;
						
						string columnType = "string";
						// The schema match uses the alias-resolved column name, not the name as
						// written in the criteria.
						foreach (MelmeTro.MIRORELItem item in items)
						{
							if (item.GetAttr(SchemaHelper.ColumnNameAttr) != null && ByteDecoder.Matches(item.GetAttr(SchemaHelper.ColumnNameAttr), columnName)) {
								columnType = item.GetAttr(SchemaHelper.SystemDataTypeAttr).ToLower();
								break;
							}
						}

						// Only the exact names "string" and "datetime" keep the string kind. For
						// example, "xs:datetime" or "int" is written as a number, while a column
						// missing from the schema stays a string.
						if (!columnType.Equals("string") && !columnType.Equals("datetime"))
						{
							valueKind = ValueKind.Number;
						}

						// DateTime values are formatted with ExcelOperations.dateFormat, and all
						// other values go through NameValidator.FormatObject.
						value = new NameToken(parameter.Value is DateTime ? ExcelOperations.dateFormat.Format((DateTime)parameter.Value) : NameValidator.FormatObject(parameter.Value), valueKind);
					}
                }

                // The value is still a placeholder when the parameter list is null, when no
                // parameter matches, or when the matching parameter's value is null.
                if (value.IsPlaceholder())
                {
                    output.Append(value.Text);
                }
                else
                {
                    output.Append(ExpressionWriter.FormatValue(value));
                }
                output.Append(")");
            }
		}
	}
}
