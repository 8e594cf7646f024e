namespace MelmeTro.Support {

	internal sealed class VCardParameter {
	  public string Name;
	  public string Value;
	
	  /// <summary>
	  /// Undoes backslash escapes: \\ becomes \, \" becomes ", and \n becomes a newline. Unescaped
	  /// quotes are dropped, and a backslash before any other character is dropped. A blank value
	  /// returns null.
	  /// </summary>
	  public string GetDecodedValue() {
		if (VCardText.IsBlank(Value)) return null;
		TextBuffer jst = new TextBuffer(Value.Length);
		bool qc = false;
		for (int i = 0; i < Value.Length; i++) {
		char t = Value[i];
		switch (t) {
			case '\\':
				if (qc) {
					jst.Append(t);
				   qc = false;
				} else 
					qc = true;
				break;
			case '"':
				if (qc) {
					jst.Append(t);
				qc = false;
				}
				break;
			case 'n':
				if (qc) {
					jst.Append('\n');
					qc = false;
				} else {
					jst.Append(t);
				}
				break;
			default:
				if (qc) {
					qc = false;
				}
				jst.Append(t);
				break;
		}
		}
		return jst.ToText();
	  }

	  /// <summary>
	  /// Quotes only values containing a comma, escaping inner double quotes. Other values are
	  /// returned as-is.
	  /// </summary>
	  public string ToQuotedString() {
		string R = VCardText.ToText(Value);
		if (R.IndexOf(',') > -1) {
			R = R.Replace("\"", "\\\"");
			R = "\"" + R + "\"";
		}
		return R;
	  }
	}
}
