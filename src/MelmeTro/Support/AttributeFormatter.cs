namespace MelmeTro.Support 
{
    internal sealed class AttributeFormatter : BaseFormatter
    {
        public AttributeFormatter(string name, string type, int minOccurs, int maxOccurs) : base(name, type, minOccurs, maxOccurs) { ;}

        public override string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] values, string[] parameters)
        {
            // An attribute set on the item wins over the first passed value; with neither, the
            // result is an empty string, not null.
            string s = "";
            string mValue = ParameterLookup.GetAttributeName(function);
            if (mValue != null && item.GetAttr(mValue) != null) {
                s = item.GetAttr(mValue);
            }
            else if (values != null && values.Length > 0) {
                s = values[0];
            }

            return s;
        }
    }
}
