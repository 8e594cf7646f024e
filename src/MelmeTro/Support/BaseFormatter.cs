/*
 * Defines the abstract base for named functions that turn a row item and argument strings into one
 * string result. Each carries a return type and argument-count bounds, which
 * FunctionRegistry.Validate checks against a call's arguments.
 */
namespace MelmeTro.Support {
    public abstract class BaseFormatter {
        public string Name;
        public string ReturnType;
        public int MaxArguments;
        public int MinArguments;
        protected internal string _type { get { return ReturnType; } set { ReturnType = value; } }
        protected internal int _maxOccurs { get { return MaxArguments; } set { MaxArguments = value; } }
        protected internal int _minOccurs { get { return MinArguments; } set { MinArguments = value; } }
        public abstract string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] arguments, string[] extraArguments);
        protected internal BaseFormatter(string name) {
            this.Name = name;
        }
        /// <summary>
        /// A bound of zero or less is not stored, so the field keeps its default of 0. The
        /// name-only constructor leaves both bounds at 0, which makes Validate reject any call that
        /// has arguments.
        /// </summary>
        protected internal BaseFormatter(string name, string returnType, int maxArguments, int minArguments) {
            this.Name = name;
            ReturnType = returnType;
            if(maxArguments > 0) {
                MaxArguments = maxArguments;
            }
            if(minArguments > 0) {
                MinArguments = minArguments;
            }
        }
    }
}
