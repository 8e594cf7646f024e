/*
 * Turns an identity function's token list into one expression string and hands it, with the
 * caller's parameters, to the expr2 formatter held in SharedFormatter. That single formatter
 * instance is shared by every ExpressionFormatter.
 */
using MelmeTro;
using SNUtils = MelmeTro.MIRORELUtils;

namespace MelmeTro.Support 
{
    /// <summary>
    /// Formats an expression by replacing each column reference with a numbered parameter.
    /// </summary>
    internal sealed class ExpressionFormatter : ColumnFormatter
    {
        internal static MelmeTro.Formatters.expr2 SharedFormatter = new MelmeTro.Formatters.expr2();

        public ExpressionFormatter()
            : base("EXPR", SharedFormatter)
        {
            // This replaces the argument counts that LoadDescriptor set in the base constructor,
            // which runs first. The result is one to 255 arguments.
            this._maxOccurs = 255;
            this._minOccurs = 1;
        }

        public override string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] values, string[] parameters)
        {
            string expression = this.BuildExpression(function);

            return base.Formatter.Format(new string[] { expression }, parameters);
        }

        private string BuildExpression(IdentityFunction function)
        {
            int index = 1;
            StringAccumulator builder = new StringAccumulator();
            for (int k = 0; k < function.Tokens.Size(); k++)
            {
                object token = function.Tokens.Get(k);
                if (token is Column)
                {
                    // Numbering starts at 1 and counts only Column tokens. For example, the tokens
                    // a, "+", b give "@p1+@p2". Tokens that are neither Column nor NameToken are
                    // dropped.
                    builder.Append("@p" + index++);
                }
                else if (token is NameToken)
                {
                    builder.Append(((NameToken)token).Text);
                }
            }

            return builder.GetText();
        }
    }
}
