using System;
using System.Text;

namespace MelmeTro.Support
{
	public abstract class QueryItem
	{
		private static QueryItem instance;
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
            if (criteria == null) return;

            if (criteria is BinaryExpression)
            {
                BinaryExpression m = (BinaryExpression)criteria;
                ValidateCriteria(m.Left, binding);
                ValidateCriteria(m.Right, binding);
            }
            else if (criteria is ComparisonExpression)
            {
                // Source items are preferred here, target items only as a fallback.
                ItemList<MelmeTro.MIRORELItem> mCols = binding.sourceItems;
                if (mCols == null) mCols = binding.targetItems;
                if (mCols == null) return;

                ComparisonExpression m = (ComparisonExpression)criteria;
                string mCol = m.Column.Text;
                string mOperator = m.Operator;
                string mType = "string";
                foreach (MelmeTro.MIRORELItem mcol in mCols)
                {
                    if (mcol.GetAttr(SchemaHelper.ColumnNameAttr) != null && ByteDecoder.Matches(mcol.GetAttr(SchemaHelper.ColumnNameAttr), mCol)) {
                        mType = mcol.GetAttr(SchemaHelper.SystemDataTypeAttr).ToLower();
                        break;
                    }
                }

                // String columns accept only = and LIKE.
                if (StringUtil.EqualsIgnoreCase(mType, "string")){
                    if (StringUtil.EqualsIgnoreCase(mOperator, "=") || StringUtil.EqualsIgnoreCase(mOperator, "LIKE")) { ;}
                    else {
                        throw new MelmeTro.MIRORELException("mirorel:query", "The operator '" + mOperator +
                            "' cannot be used on string columns. Column: [" +
                            mCol + "].");
                    }
                }
                else if (StringUtil.EqualsIgnoreCase(mType, "int") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:int") ||
                         StringUtil.EqualsIgnoreCase(mType, "integer") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:integer") ||
                         StringUtil.EqualsIgnoreCase(mType, "int32") ||
                         StringUtil.EqualsIgnoreCase(mType, "long") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:long") ||
                         StringUtil.EqualsIgnoreCase(mType, "decimal") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:decimal") ||
                         StringUtil.EqualsIgnoreCase(mType, "double") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:dobule") ||
                         StringUtil.EqualsIgnoreCase(mType, "time") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:time") ||
                         StringUtil.EqualsIgnoreCase(mType, "datetime") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:datetime") ||
                         StringUtil.EqualsIgnoreCase(mType, "date") ||
                         StringUtil.EqualsIgnoreCase(mType, "xs:date"))
                {
                    // Numeric and date/time columns accept comparison operators but not LIKE.
                    if (StringUtil.EqualsIgnoreCase(mOperator, "=") ||
                        StringUtil.EqualsIgnoreCase(mOperator, ">") ||
                        StringUtil.EqualsIgnoreCase(mOperator, "<") ||
                        StringUtil.EqualsIgnoreCase(mOperator, ">=") ||
                        StringUtil.EqualsIgnoreCase(mOperator, "<=") ||
                        StringUtil.EqualsIgnoreCase(mOperator, "!=")) { ;}
                    else
                    {
                        throw new MelmeTro.MIRORELException("mirorel:query", "The operator '" + 
                            mOperator + "' cannot be used on numeric columns. Column: [" + 
                            mCol + "].");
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
            Type m;
            try
            {
                m = Type.GetType("MelmeTro." +
                      char.ToUpper("Excel"[0]) +
                      "Excel".Substring(1).ToLower() +
                      "adoOps.ExcelQueryItem");
                if(m != null)
                    instance = (QueryItem) Activator.CreateInstance(m);
                else
                    instance = new TableQueryItem();

            }
            catch (Exception)
            {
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
            string result = this.getSQLAttribute(name, binding);
            return result;
        }
		/// <summary>
		/// Any exception gives an empty string. Names are matched case-insensitively, and an
		/// unknown name also gives an empty string.
		/// </summary>
		private string getSQLAttribute(string attribute, SourceBinding binding)
		{
			string text = "";
			try
			{
            	ItemList<MelmeTro.MIRORELItem> items = binding.sourceItems;
				// Target items, when present, take priority over source items, the reverse of
				// ValidateCriteria.
				if (binding.targetItems != null) items = binding.targetItems;
				
                // A nested source replaces the statement with the inner one and returns empty for
                // this call, whatever attribute was asked for.
                if (binding.source.GetNested() != null) {
					binding.source = Statement.FromNested(binding.source.GetNested().Source);
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.QueryAttr)) {
					text = binding.source.GetQuery();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.AliasedQueryAttr)) {
					text = binding.source.GetAliasedQuery();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.AliasedQueryUseTopAttr)) {
					if(binding.source.GetSelect() != null)
						text = binding.source.GetSelect().ToQuery(false);
					else
						text = binding.source.GetAliasedQuery();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.CriteriaAttr) || StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.CriteriaQuotedAttr)) {
					// The "q" variants wrap names in square brackets.
					bool flag = StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.CriteriaQuotedAttr);
					StringBuilder stringBuilder = new StringBuilder();
					if(binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Criteria != null) {
						this.WriteCriteria(binding.source.GetSelect().Criteria, stringBuilder, binding.parameters, items, binding.source.GetSelect().Columns, flag);
					}

					string text2 = stringBuilder.ToString();
					// Strips the outermost parentheses WriteCriteria always adds, e.g. "(a = 1)"
					// becomes "a = 1".
					if (text2.Length > 2) {
						text2 = StringUtil.Substring(text2, 1, text2.Length - 1);
					}

					text = text2;
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OrderByAttr) || StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OrderByQuotedAttr)) {
					bool flag = StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OrderByQuotedAttr);
					StringBuilder stringBuilder2= new StringBuilder();
					if(binding.source.Modifiers != null && binding.source.Modifiers.OrderBy != null) {
						ItemList<OrderItem> orderItems = binding.source.Modifiers.OrderBy;
						int i = 0;
						foreach (OrderItem current in orderItems) {
							if (i++ > 0) {
								stringBuilder2.Append(", ");
							}

							if (flag) {
								stringBuilder2.Append("[" + current.Column + "]");
							}
							else {
								stringBuilder2.Append(current.Column);
							}

							// A Direction of 0 is written as ASC; any other value as DESC.
							stringBuilder2.Append(" " + ((current.Direction == 0) ? "ASC" : "DESC"));
						}
					}

					text = stringBuilder2.ToString();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.GroupByAttr) || StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.GroupByQuotedAttr)) {
					bool flag = StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.GroupByQuotedAttr);
					StringBuilder stringBuilder3 = new StringBuilder();
					if(binding.source.Modifiers != null && binding.source.Modifiers.GroupBy != null) {
						ItemList<NameToken> l2 = binding.source.Modifiers.GroupBy;
						int num = 0;
						foreach (NameToken current2 in l2) {
							if (num++ > 0) {
								stringBuilder3.Append(", ");
							}

							if (flag) {
								stringBuilder3.Append("[" + current2.Text + "]");
							}
							else {
								stringBuilder3.Append(current2.Text);
							}
						}
					}

					text = stringBuilder3.ToString();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.LimitAttr)) {
					string text3 = "";
					// A negative limit or offset means none was given and yields an empty string.
					if(binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Limit >= 0) {
						text3 = binding.source.GetSelect().Limit.ToString();
					}

					text = text3;
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.OffsetAttr)) {
					string text4 = "";
					if (binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Offset >= 0) {
						text4 = binding.source.GetSelect().Offset.ToString();
					}

					text = text4;
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.SelectColumnsAttr)) {
					StringAccumulator columns = new StringAccumulator();
					if (binding.source != null && binding.source.GetSelect() != null && binding.source.GetSelect().Columns != null) {
						// Builds a comma list of distinct column names. Known functions are
						// written whole; other functions add only their column arguments. Literals
						// are skipped, and with no columns left the result is "*".
						ObjectList seen = new ObjectList();
						foreach (Column column in binding.source.GetSelect().Columns) {
							if (column.Flag == ValueFlag.Function) {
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

					if (columns.Length() == 0) {
						columns.Append("*");
					}

					text = columns.GetText();
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.ParameterNamesAttr)) {
					string text6 = "";
					if (binding.parameters == null) {
						text = text6;
					} else {
						// Parameter names, values and data types are joined in the same order, so
						// their positions line up.
						for (int k = 0; k < binding.parameters.Size(); k++) {
							if (k > 0) {
								text6 += ",";
							}

							text6 = text6 + binding.parameters.Get(k).Name;
						}

						text = text6;
					}
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.ParameterValuesAttr)) {
					string text8 = "";
					if (binding.parameters == null) {
						text = text8;
					} else {
						for (int k = 0; k < binding.parameters.Size(); k++) {
							if (k > 0) {
								text8 += ",";
							}

							ColumnSpec mi = binding.parameters.Get(k);
							text8 += mi.Value;
						}

						text = text8;
					}
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.ParameterDataTypesAttr)) {
					string text9 = "";
					if (binding.parameters == null) {
						text = text9;
					} else {
						for (int k = 0; k < binding.parameters.Size(); k++) {
							if (k > 0) {
								text9 += ",";
							}

							ColumnSpec mi2 = binding.parameters.Get(k);
							text9 += mi2.DataType;
						}

						text = text9;
					}
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.TableAttr)) {
					if (binding != null) {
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
						string text10 = "false";
						if (binding.source.GetSelect() != null && binding.source.GetSelect().Joins != null && binding.source.GetSelect().Joins.Size() > 0) {
							text10 = "true";
						}

						text = text10;
					} 
				}
				else if (StringUtil.EqualsIgnoreCase(attribute, TableQueryItem.JoinTableAttr)) {
					if (binding != null) {
						string text11 = "false";
						if (binding.source.GetSelect() != null && binding.source.GetSelect().Joins != null && binding.source.GetSelect().Joins.Size() > 0) {
							ItemList<Binding> l4 = binding.source.GetSelect().Joins;
							text11 = "";
							foreach (Binding current3 in l4) {
								if (text11.Length > 0) {
									text11 += ",";
								}

								text11 += current3.Table;
							}
						}

						text = text11;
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
		private void WriteFunction(IdentityFunction function, StringAccumulator output)
		{
			if (output.Length() > 0)
			{
				output.Append(",");
			}

			bool first = true;
			output.Append(((Column)function).Name + "(");
			foreach (Column argument in function.GetArguments())
			{
				if (argument is IdentityFunction)
				{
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
            if (criteria is BinaryExpression)
			{
                BinaryExpression mV = (BinaryExpression)criteria;
                output.Append("(");
                this.WriteCriteria(mV.Left, output, parameters, items, columns, quoted);
                output.Append(" ");
                switch (mV.Operator)
                {
                    case LogicOp.And: output.Append("AND "); 
                        break;
                    case LogicOp.Or: output.Append("OR ");
                        break;
                }
                this.WriteCriteria(mV.Right, output, parameters, items, columns, quoted);
                output.Append(")");
            }
            else
            {
                ComparisonExpression mR = (ComparisonExpression)criteria;
                string text = mR.Column.Text;
                foreach (Column column in columns)
                {
                    if (column.Alias.Equals(text))
                    {
                        text = column.Name;
                    }
                }
                output.Append("(");
                if (quoted)
                {
                    output.Append("[" + text + "]");
                }
                else
                {
                    output.Append(text);
                }
                output.Append(" ").Append(mR.Operator.ToUpper()).Append(" ");
                NameToken o = mR.Value;
                // A bound placeholder is replaced by its value, typed as a number unless the
                // column's schema type is string or datetime (stored as text like
                // 2024-01-15T00:00:00.0, as a DateTime value is written), so FormatValue decides
                // the quoting. Unbound placeholders are written as they are.
                if (mR.Value.IsPlaceholder() && parameters != null)
                {
                    ColumnSpec mi = ParameterLookup.Find(parameters, mR.Value.Text);
					if (mi != null && mi.Value != null)
					{
						ValueKind m = ValueKind.String;
						
						string syh = "string";
						foreach (MelmeTro.MIRORELItem mcol in items)
						{
							if (mcol.GetAttr(SchemaHelper.ColumnNameAttr) != null && ByteDecoder.Matches(mcol.GetAttr(SchemaHelper.ColumnNameAttr), text)) {
								syh = mcol.GetAttr(SchemaHelper.SystemDataTypeAttr).ToLower();
								break;
							}
						}

						if (!syh.Equals("string") && !syh.Equals("datetime"))
						{
							m = ValueKind.Number;
						}

						o = new NameToken(mi.Value is DateTime ? ExcelOperations.dateFormat.Pi((DateTime)mi.Value) : NameValidator.MM(mi.Value), m);
					}
                }

                if (o.IsPlaceholder())
                {
                    output.Append(o.Text);
                }
                else
                {
                    output.Append(ExpressionWriter.FormatValue(o));
                }
                output.Append(")");
            }
		}
	}
}
