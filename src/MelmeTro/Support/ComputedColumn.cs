/*
 * Evaluates a function expression for one row item by looking up its formatter in a
 * FunctionRegistry, recursing into nested function arguments and reading column arguments from the
 * item. The constructor validates the function, so an unknown name or a bad argument count fails
 * at construction.
 */
namespace MelmeTro.Support {
    using System;
    public class ComputedColumn {
        private IdentityFunction function;
        private FunctionRegistry registry;
        public ComputedColumn(IdentityFunction function, FunctionRegistry registry) {
            registry.Validate(function);
            this.registry = registry;
            this.function = function;
        }
        public BaseFormatter GetFormatter() {
            return registry.GetFunction(function.name);
        }
        public string Evaluate(MelmeTro.MIRORELItem item) {
            return ComputedColumn.Evaluate(function, item, registry);
        }
        /// <summary>
        /// Nested functions are evaluated first, columns are read with GetAttr and name tokens add
        /// their text; null comes back when no registry or formatter is found.
        /// </summary>
        private static string Evaluate(IdentityFunction function, MelmeTro.MIRORELItem item, FunctionRegistry registry) {
            if(registry == null) {
                return null;
            }
            BaseFormatter formatter = registry.GetFunction(function.name);
            if(formatter == null) {
                return null;
            }
            var arguments = new ItemList<string>();
            for(int i = 0; i < function.arguments.Size(); i++) {
                var argument = function.arguments.GetAt(i);
                if(argument is IdentityFunction) {
                    arguments.Add(Evaluate((IdentityFunction)argument, item, registry));
                }
                else if(argument is Column) {
                    arguments.Add(item.GetAttr(((Column)argument).name));
                }
                else if(argument is NameToken) {
                    // For EXPR, name tokens are skipped rather than passed on.
                    if(formatter.Name.Equals("EXPR")) {
                        continue;
                    }
                    arguments.Add(((NameToken)argument).Text);
                }
            }
            // Split of the values: none passes null and an empty array; EXPR passes all as extra
            // arguments; one goes in arguments; more passes the first alone and the rest as
            // extras. For example, three values a, b, c give first [a] and rest [b, c].
            if(arguments.Size() == 0) {
                return formatter.Format(item, function, null, new string[0]);
            }
            if(formatter.Name.Equals("EXPR")) {
                return formatter.Format(item, function, null, arguments.ToTypedArray(typeof(string)));
            }
            if(arguments.Size() == 1) {
                return formatter.Format(item, function, arguments.ToTypedArray(typeof(string)), new string[0]);
            }
            var first = new string[1];
            first[0] = arguments.Get(0);
            var rest = new string[arguments.Size() - 1];
            Array.Copy(arguments.ToTypedArray(typeof(string)), 1, rest, 0, rest.Length);
            return formatter.Format(item, function, first, rest);
        }
    }
}
