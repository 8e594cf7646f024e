global using ParameterLookup = SqlQueryBuilder.DbTypeMapper;
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using MelmeTro;
using MelmeTro.Support;

namespace SqlQueryBuilder
{
    /// <summary>
    /// The provider's name for the type mapper (ParameterLookup): type names, DbTypes, text values and
    /// parameter lookups.
    /// </summary>
    public partial class DbTypeMapper
    {
        public static Type ToSystemType(string name) { return ToClrType(name); }

        /// <summary>
        /// The type name that ToClrType reads back: "string", "int", "long", "bool", "datetime",
        /// "decimal", "time", "double", "object", "type", else the full type name.
        /// </summary>
        public static string GetTypeName(Type type)
        {
            if (type == typeof(string)) return "string";
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "long";
            if (type == typeof(bool)) return "bool";
            if (type == typeof(DateTime)) return "datetime";
            if (type == typeof(decimal)) return "decimal";
            if (type == typeof(TimeSpan)) return "time";
            if (type == typeof(double)) return "double";
            if (type == typeof(object)) return "object";
            if (type == typeof(Type)) return "type";
            return type.FullName;
        }

        /// <summary>
        /// Converts text to the type, reading numbers and dates in the named culture (the invariant
        /// one when empty). Null stays null, and so does empty text for any type but string.
        /// </summary>
        public static object ConvertText(string text, Type type, string culture)
        {
            if (text == null || type == typeof(string)) return text;
            if (text.Length == 0) return null;
            if (type == typeof(Type)) return ToClrType(text);
            if (type == typeof(bool)) return ToBoolean(text);
            IFormatProvider format = string.IsNullOrEmpty(culture) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(culture);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, format);
            return Convert.ChangeType(text, type, format);
        }

        public static object ConvertText(string text, string typeName, string culture) { return ConvertText(text, ToClrType(typeName), culture); }

        public static bool ToBoolean(string text) { return MIRORELUtils.GetAsBool(text); }

        /// <summary>
        /// The attribute that holds an aggregate's value in a row: the column's name in the query
        /// the source ran (its alias, else the call's flat name, e.g. SUM_price).
        /// </summary>
        public static string GetAttributeName(FunctionCall function) { return string.IsNullOrEmpty(function.Alias) ? FunctionCall.BuildFlatName(function) : function.Alias; }

        public static bool ContainsIgnoreCase(string name, ItemList<string> names)
        {
            foreach (string other in names)
                if (StringUtil.EqualsIgnoreCase(name, other)) return true;
            return false;
        }

        /// <summary>
        /// The parameter of that name, ignoring case and a leading '@' on either side; else null.
        /// </summary>
        public static QueryParameter Find(ItemList<QueryParameter> parameters, string name)
        {
            foreach (QueryParameter parameter in parameters)
                if (parameter.Name != null && StringUtil.EqualsIgnoreCase(parameter.Name.TrimStart('@'), name.TrimStart('@'))) return parameter;
            return null;
        }

        public static CommandBehavior ToCommandBehavior(int behavior) { return (CommandBehavior)behavior; }

        /// <summary>
        /// Settings in connection-string form ("a=1;b='x;y'"), keys lower-cased.
        /// </summary>
        public static AttributeMap Parse(string settings)
        {
            AttributeMap map = new AttributeMap();
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = settings;
            foreach (string key in builder.Keys)
                map.Put(key, (string)builder[key]);
            return map;
        }
    }
}
