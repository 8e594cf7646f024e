/*
 * Provides helpers for writing SQL and resolving names. IndentedWriter puts one tab per indent
 * level before the first text written on each line. SymbolScopes keeps a stack of name tables that
 * ignore case and searches them innermost first, and NamedSource pairs a name with a sort
 * direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlQueryBuilder
{
    /// <summary>
    /// String writer that indents each new line by the current level
    /// </summary>
    internal sealed class IndentedWriter : StringWriter
    {
        /// <summary>
        /// Starts at -1 so that the first SelectStatement raises it to 0 and writes without tabs.
        /// </summary>
        private int indentLevel = -1;
        private bool atLineStart = true;

        internal int IndentLevel
        {
            get { return indentLevel; }
            set { indentLevel = value; }
        }

        public IndentedWriter(StringBuilder builder)
            : base(builder, CultureInfo.InvariantCulture)
        {
        }

        public override void Write(string value)
        {
            // Only a Write of exactly "\r\n" counts as a line break. Any other text containing
            // newlines does not make the next write indent.
            if (value == "\r\n")
            {
                base.WriteLine();
                atLineStart = true;
            }
            else
            {
                if (atLineStart)
                {
                    // Levels of zero or below write no tabs.
                    if (indentLevel > 0)
                    {
                        base.Write(new string('\t', indentLevel));
                    }
                    atLineStart = false;
                }
                base.Write(value);
            }
        }

        public override void WriteLine()
        {
            base.WriteLine();
            atLineStart = true;
        }
    }

    /// <summary>
    /// Nested scopes of named sources
    /// </summary>
    internal sealed class SymbolScopes
    {
        /// <summary>
        /// The last entry is the innermost scope.
        /// </summary>
        private List<Dictionary<string, SqlSource>> scopes = new List<Dictionary<string, SqlSource>>();

        internal void PushScope()
        {
            scopes.Add(new Dictionary<string, SqlSource>(StringComparer.OrdinalIgnoreCase));
        }

        internal void PopScope()
        {
            // Popping with no scopes left throws ArgumentOutOfRangeException.
            scopes.RemoveAt(scopes.Count - 1);
        }

        internal void Define(string name, SqlSource source)
        {
            // Requires at least one PushScope first; a name already in the innermost scope is
            // replaced.
            scopes[scopes.Count - 1][name] = source;
        }

        internal SqlSource Lookup(string name)
        {
            // Inner scopes shadow outer ones, and names compare ignoring case, so "T" finds a
            // source defined as "t". An unknown name returns null.
            for (int index = scopes.Count - 1; index >= 0; index--)
            {
                if (scopes[index].ContainsKey(name))
                {
                    return scopes[index][name];
                }
            }
            return null;
        }
    }

    public partial class NamedSource
    {
        public string name;
        public SortDirection direction;

        public NamedSource(string name, SortDirection direction)
        {
            this.name = name;
            this.direction = direction;
        }
    }
}
