/*
 * Walks a string token by token using a single-character separator and ignores separators inside
 * double quotes. Callers may switch the separator between calls and take the unread Remainder.
 */
namespace MelmeTro.Support {

	internal sealed class VCardTokenizer {

		char separator = ':';
		string text;
		/// <summary>
		/// start is the current token's offset and length covers the token plus its separator, so
		/// start+length is the next unread position.
		/// </summary>
		int start = 0;
		int length = 0;

		public VCardTokenizer() {
			start = 0;
			length = 0;
		}

		public void SetText(string s) {
			start = 0;
			length = 0;
			text = s;
		}

		public void SetSeparator(char c) {
			separator = c;
		}
		 
		public bool HasMore() {
			// Text that is only whitespace yields no tokens.
			return !VCardText.IsBlank(text) && ((start + length) < text.Length);
		}

		/// <summary>
		/// This returns an empty string for an empty token and at the end of the text. For example,
		/// 'a;;b' with ';' yields 'a', '' and 'b'.
		/// </summary>
		public string NextToken() {
			string token = "";
			bool inQuotes = false;
			start += length;
			length = 0;
			while ((start + length) < text.Length) {
			   char c = text[start + length];
			   if (c == '"')
		  	      inQuotes = !inQuotes;
			   if (c == separator && !inQuotes) {
				if (length > 0) {
					token = StringUtil.Substring(text, start, start + length);
				}
				length++;
				return token;
			   } else 
				length++;
			}
			if (length > 0) {
				token = StringUtil.Substring(text, start, start + length);
			}
			return token;
		}
	
		public string Remainder() {
			return (start + length) < text.Length? StringUtil.Substring(text, start + length) : "";
		}
	}
}
