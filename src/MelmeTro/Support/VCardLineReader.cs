/*
 * Splits vCard text into unfolded content lines and reports each one to an IVCardConsumer. The
 * property name and value go through ParseProperty first, and then each ';' parameter goes through
 * SetIndexedOutput. This order means the consumer already knows the current property when
 * parameters arrive.
 */
namespace MelmeTro.Support {

	internal sealed class VCardLineReader {

		IVCardConsumer consumer;
		VCardTokenizer tokenizer;

		public VCardLineReader(IVCardConsumer consumer) {
			this.consumer = consumer;
			tokenizer = new VCardTokenizer();
		}

		public void ParseLines(string s) {
			// Continuation lines are unfolded by removing each CRLF that is followed by a space,
			// so 'NOTE:ab', CRLF, ' cd' becomes 'NOTE:abcd'.
			s = s.Replace("\r\n ", "");
			int pos = 0;
			int lineEnd = 0;
			while(pos < s.Length) {
				// Lines are split only on CRLF, so a lone LF stays inside a line.
				lineEnd = s.IndexOf("\r\n", pos);
				if (lineEnd == -1) {
					lineEnd = s.Length;
				}
				string line = StringUtil.Substring(s, pos, lineEnd);
				line = line.Trim();
				ParseLine(line);
				// This skips the two CRLF characters, and on the last line pos passes the end and
				// the loop stops.
				pos = lineEnd + 2;
			}
		}

		private void ParseLine(string line) {
			tokenizer.SetSeparator(':');
			tokenizer.SetText(line);
			// The name part ends at the first colon outside double quotes, so quoted parameter
			// values may contain colons. Everything after that colon is the value.
			string nameAndParameters = tokenizer.NextToken();
			string value = tokenizer.Remainder();

			tokenizer.SetSeparator(';');
			tokenizer.SetText(nameAndParameters);

			if (consumer != null) {
				if (tokenizer.HasMore()) {
					consumer.ParseProperty(tokenizer.NextToken(), value);
				}

				while (tokenizer.HasMore()) {
					// A parameter without '=' gets its whole text as the name and an empty value,
					// which GetDecodedValue turns into null.
					VCardParameter parameter = ParseParameter(tokenizer.NextToken(), '=');
					consumer.SetIndexedOutput(parameter.Name, parameter.GetDecodedValue());
				}
			}
		}

		private VCardParameter ParseParameter(string s, char separator) {
			VCardTokenizer parameterTokenizer = new VCardTokenizer();
			VCardParameter parameter = new VCardParameter();
			parameterTokenizer.SetSeparator(separator);
			parameterTokenizer.SetText(s);
			if (parameterTokenizer.HasMore()) {
				parameter.Name = parameterTokenizer.NextToken();
			}
			parameter.Value = parameterTokenizer.Remainder();
			return parameter;
		}
	}
}
