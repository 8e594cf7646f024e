namespace MelmeTro.Support {

	internal sealed class VCardLineReader {

		IVCardConsumer pc;
		VCardTokenizer ser;

		public VCardLineReader(IVCardConsumer pc) {
			this.pc = pc;
			ser = new VCardTokenizer();
		}

		public void ParseLines(string s) {
			// Joins folded lines, meaning CRLF followed by a space. Lines are split only on CRLF,
			// so input separated by bare LF is read as a single line.
			s = s.Replace("\r\n ", "");
			int pos = 0;
			int newpos = 0;
			while(pos < s.Length) {
				newpos = s.IndexOf("\r\n", pos);
				if (newpos == -1) {
					newpos = s.Length;
				}
				string wkl = StringUtil.Substring(s, pos, newpos);
				wkl = wkl.Trim();
				ParseLine(wkl);
				// Skips the CRLF. A final line without one ends at the text's end.
				pos = newpos + 2;
			}
		}

		/// <summary>
		/// Splits at the first unquoted colon, then splits the name part at ';'. The property is
		/// reported before its parameters. Example: "TEL;TYPE=work:+1" gives ParseProperty("TEL",
		/// "+1") and then SetIndexedOutput("TYPE", "work").
		/// </summary>
		private void ParseLine(string code) {
			ser.SetSeparator(':');
			ser.SetText(code);
			string k = ser.NextToken();
			string v = ser.Remainder();

			ser.SetSeparator(';');
			ser.SetText(k);

			if (pc != null) {
				if (ser.HasMore()) {
					pc.ParseProperty(ser.NextToken(), v);
				}

				while (ser.HasMore()) {
					VCardParameter wkv = ParseParameter(ser.NextToken(), '=');
					pc.SetIndexedOutput(wkv.Name, wkv.GetDecodedValue());
				}
			}
		}

		/// <summary>
		/// The name is the text before the first '='. Without '=' the whole string becomes the name
		/// and the value is "", which decodes to null.
		/// </summary>
		private VCardParameter ParseParameter(string s, char c) {
			VCardTokenizer ser = new VCardTokenizer();
			VCardParameter R = new VCardParameter();
			ser.SetSeparator(c);
			ser.SetText(s);
			if (ser.HasMore()) {
				R.Name = ser.NextToken();
			}
			R.Value = ser.Remainder();
			return R;
		}
	}
}
