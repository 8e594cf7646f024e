/*
 * Holds one statement token as text, a ValueKind and a literal flag, and compares tokens through
 * StringUtil.EqualsIgnoreCase. The shared Empty, NullToken and Unknown instances act as sentinels
 * that IsEmpty and IsPlaceholder test against through Equals.
 */
using System;

namespace MelmeTro.Support.LegacyTokens {
	////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	/// <summary>A token of a statement with its text and kind.</summary>
	////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

	public class NameToken {
        /// <summary>The kind of the token.</summary>
        public ValueKind Kind;

        /// <summary>The text of the token.</summary>
        public String Text = ""; //$NON-NLS-1$

        /// <summary>Whether the token is a literal.</summary>
        public Boolean IsLiteral = false;

        public static NameToken Empty = new NameToken("", ValueKind.Identifier); //$NON-NLS-1$
        public static NameToken NullToken = new NameToken("NULL", ValueKind.Null); //$NON-NLS-1$
        public static NameToken Unknown = new NameToken("?", ValueKind.Identifier); //$NON-NLS-1$

		/// <summary>
		/// Tokens built with this constructor are not literals, so MatchesKeyword and
		/// MatchesOperator can still match them.
		/// </summary>
		public NameToken(String text, ValueKind kind) : this(text, false, kind) {}

		public NameToken(String text, Boolean isLiteral, ValueKind kind) {
			this.Kind = kind;
			this.Text = text;
			this.IsLiteral = isLiteral;
		}

		public Boolean IsEmpty() {
			return Equals(NameToken.Empty);
		}

		public override string ToString() {
			return this.Text;
		}

		/// <summary>
		/// Only a non-literal Identifier can match, so a literal token with text select returns
		/// false for the keyword SELECT even though the text agrees.
		/// </summary>
		public Boolean MatchesKeyword(String keyword) {
			if (this.Kind != ValueKind.Identifier) {
				return false;
			}

			if (this.IsLiteral) {
				return false;
			}

			return StringUtil.EqualsIgnoreCase(this.Text, keyword);
		}

		public Boolean MatchesOperator(String op) {
			if (this.Kind != ValueKind.Operator) {
				return false;
			}

			if (this.IsLiteral) {
				return false;
			}

			return StringUtil.EqualsIgnoreCase(this.Text, op);
		}

		/// <summary>
		/// Against another token both text, ignoring case, and Kind must agree; against a plain
		/// string Kind is ignored, so NullToken equals the string null.
		/// </summary>
		public override Boolean Equals(Object other) {
			if (other is NameToken) {
				NameToken token = (NameToken)other;
				return StringUtil.EqualsIgnoreCase(this.Text, token.Text) & token.Kind == this.Kind; 
			}

			if (other is String) {
				String text = (String)other;
				return StringUtil.EqualsIgnoreCase(this.Text, text);
			}

			return false;
		}

		public Boolean IsPlaceholder() {
			// Example: an Identifier with text @id is a placeholder, and so is any Identifier with
			// text ?; an Operator with text @ is not.
			return Equals(NameToken.Unknown) || (this.Kind == ValueKind.Identifier && this.Text.StartsWith("@"));
		}
	}
} // End of namespace MelmeTro.Support.
