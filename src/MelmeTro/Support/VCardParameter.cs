/*
 * Holds a parameter name and its raw value, with helpers that decode escapes when reading and
 * quote the value when writing.
 */
namespace MelmeTro.Support {

	internal sealed class VCardParameter {
	  public string Name;
	  public string Value;
	
	  /// <summary>
	  /// A blank value gives null. A doubled backslash gives one backslash, backslash-quote gives a
	  /// quote and backslash-n gives a newline; a backslash before any other character is dropped.
	  /// Unescaped double quotes are removed, so '"a,b"' decodes to 'a,b'.
	  /// </summary>
	  public string GetDecodedValue() {
		if (VCardText.IsBlank(Value)) return null;
		TextBuffer result = new TextBuffer(Value.Length);
		bool escaped = false;
		for (int i = 0; i < Value.Length; i++) {
		char ch = Value[i];
		switch (ch) {
			case '\\':
				if (escaped) {
					result.Append(ch);
				   escaped = false;
				} else 
					escaped = true;
				break;
			case '"':
				if (escaped) {
					result.Append(ch);
				escaped = false;
				}
				break;
			case 'n':
				if (escaped) {
					result.Append('\n');
					escaped = false;
				} else {
					result.Append(ch);
				}
				break;
			default:
				if (escaped) {
					escaped = false;
				}
				result.Append(ch);
				break;
		}
		}
		return result.ToText();
	  }

	  /// <summary>
	  /// Only values containing a comma are quoted, with their inner quotes escaped. A null value
	  /// becomes empty text.
	  /// </summary>
	  public string ToQuotedString() {
		string result = VCardText.ToText(Value);
		if (result.IndexOf(',') > -1) {
			result = result.Replace("\"", "\\\"");
			result = "\"" + result + "\"";
		}
		return result;
	  }
	}
}
