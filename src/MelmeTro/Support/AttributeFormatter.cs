/*
 * Formats a value by preferring an item attribute whose name comes from the function's parameter
 * lookup, and falling back to the first supplied value.
 */
namespace MelmeTro.Support 
{
    internal sealed class AttributeFormatter : BaseFormatter
    {
        public AttributeFormatter(string name, string type, int maxArguments, int minArguments) : base(name, type, maxArguments, minArguments) { ;}

        public override string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] values, string[] parameters)
        {
            string s = "";
            string attributeName = ParameterLookup.GetAttributeName(function);
            // A present attribute wins over values; when neither source yields anything, the
            // result is an empty string rather than null.
            if (attributeName != null && item.GetAttr(attributeName) != null) {
                s = item.GetAttr(attributeName);
            }
            else if (values != null && values.Length > 0) {
                s = values[0];
            }

            return s;
        }
    }
}
