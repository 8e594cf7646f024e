/*
 * Converts items to and from vCard text. When writing, WriteTo sorts the input attributes into
 * standard properties, 'params:' entries and custom properties, and writes BEGIN, the standard
 * lines, the custom lines and END. When reading, ReadFrom loads the whole stream and hands it to
 * VCardLineReader. The reader calls back ParseProperty for each line and SetIndexedOutput for each
 * of that line's parameters. ParseProperty maps each property to indexed output names and builds
 * an HTML table of them; BEGIN resets the state and END pushes the item. Errors from context calls
 * are stored in exc and thrown once all work is done.
 */
using System;

namespace MelmeTro.Support {

		//
		// A vCard implementation
		//
		internal sealed class VCardItemFormat : ItemFormat, IVCardConsumer {
                  /// <summary>
                  /// This collects the HTML table rows of the card being read, and it is replaced
                  /// on each BEGIN through Initialize.
                  /// </summary>
                  private TextBuffer sb;

                  /// <summary>
                  /// This holds the latest error raised inside a callback or during writing, so it
                  /// can be thrown after all input is processed.
                  /// </summary>
                  private MIRORELException exc;

                  /// <summary>
                  /// This is the read-side flag: when it is true, properties that ParseProperty has
                  /// no branch for are dropped.
                  /// </summary>
                  private bool cardPropertyOnly;
                  /// <summary>
                  /// This is the lower-cased name of the property ParseProperty saw last, and
                  /// SetIndexedOutput builds parameter output names from it.
                  /// </summary>
                  private string currentProperty;
                  /// <summary>
                  /// This is the name passed to PushItem at END; it is set from FN and is 'unnamed'
                  /// after Initialize.
                  /// </summary>
                  private string itemName;

		  /// <summary>
		  /// Content lines end with CRLF, which is also what VCardLineReader splits on.
		  /// </summary>
		  static string NL = "\r\n";

		  /// <summary>
		  /// This is the set of standard property names, in upper case; the shared value object
		  /// only marks presence. WriteTo counts an attribute as standard when its upper-cased name
		  /// is a key here.
		  /// </summary>
		  static AttributeMap cardProperties = null;
		  static object present = null;
		  static VCardItemFormat() {
			present = new object();
			cardProperties = new AttributeMap();
			cardProperties.Put("BEGIN", present);
			cardProperties.Put("END", present);
			cardProperties.Put("SOURCE", present);
			cardProperties.Put("KIND", present);
			cardProperties.Put("BDAY", present);
			cardProperties.Put("ANNIVERSARY", present);
			cardProperties.Put("PRODID", present);
			cardProperties.Put("REV", present);
			cardProperties.Put("UID", present);
			cardProperties.Put("VERSION", present);
			cardProperties.Put("TITLE", present);
			cardProperties.Put("ROLE", present);
			cardProperties.Put("LANG", present);
			cardProperties.Put("TZ", present);
			cardProperties.Put("EMAIL", present);
			cardProperties.Put("XML", present);
			cardProperties.Put("NICKNAME", present);
			cardProperties.Put("ORG", present);
			cardProperties.Put("MEMBER", present);
			cardProperties.Put("RELATED", present);
			cardProperties.Put("CATEGORIES", present);
			cardProperties.Put("NOTE", present);
			cardProperties.Put("URL", present);
			cardProperties.Put("FBURL", present);
			cardProperties.Put("CALADRURI", present);
			cardProperties.Put("CALURI", present);
			cardProperties.Put("FN", present);
			cardProperties.Put("N", present);
			cardProperties.Put("PHOTO", present);
			cardProperties.Put("LOGO", present);
			cardProperties.Put("SOUND", present);
			cardProperties.Put("KEY", present);
			cardProperties.Put("GENDER", present);
			cardProperties.Put("ADR", present);
			cardProperties.Put("TEL", present);
			cardProperties.Put("IMPP", present);
			cardProperties.Put("GEO", present);
			cardProperties.Put("CLIENTPIDMAP", present);
		  }

		  /// <summary>
		  /// This resets all per-card state, including both maps, and turns cardPropertyOnly off.
		  /// The BEGIN branch of ParseProperty restores that flag and exc afterwards.
		  /// </summary>
		  public override void Initialize() {
			sb = new TextBuffer();
			propertyCounters.Clear();
			parameterLists.Clear();
			exc = null;
			currentProperty = "";
			cardPropertyOnly = false;
			itemName = "unnamed";
		  }

		  //
		  // Outputs the VCARD representation of the item to a location specified
		  // by the stream.
		  //
		  public override void WriteTo(System.IO.StreamWriter stream) {
			EnsureContext();

			MIRORELContext ctx = GetContext();

			// This write-side flag is read fresh from the input and is separate from the
			// cardPropertyOnly field used when reading.
			bool cardpropertyonly = MelmeTro.MIRORELUtils.GetAsBool(ctx.GetInput("cardpropertyonly"));

			try {
			// BEGIN:VCARD
			stream.Write("BEGIN:VCARD" + NL);

			// A blank prefix falls back to '*', the same default that Info declares.
			string prefix = ctx.GetInput("prefix");
			if (VCardText.IsBlank(prefix)) {
			prefix = "*";
			}

			// Iterate through all the variables
			string[] allkeys = ctx.GetInputItem().ListAttrs(prefix);
			
			// Keys are sorted into three groups. Parameter keys go into parameterLists and are
			// never written as lines of their own.
			StringList standardKeys = new StringList();
			StringList customKeys = new StringList();

			for (int i = 0; i < allkeys.Length; i++) {
			string key = allkeys[i];
			if (VCardText.IsBlank(key)) continue;
			
			string keyPrefix = "";
			string value = "";
			value = allkeys[i];
			// The text before the first colon, lower-cased, becomes keyPrefix, and the text after
			// it becomes value. For example, 'params:tel_type' gives keyPrefix 'params' and value
			// 'tel_type'.
			int colonIndex = allkeys[i].IndexOf(':');
			if (colonIndex > -1) {
				keyPrefix = allkeys[i].Substring(0, colonIndex).ToLower();
				value = allkeys[i].Substring(colonIndex + 1);
			}

			// The standard test uses the whole key, so a key that carries a colon prefix is never
			// standard.
			if (cardProperties.ContainsKey(key.ToUpper())) {
				standardKeys.Add(key);
			} else if (keyPrefix.Equals("params")) {

				// collect the parameter objects
				int size = ctx.GetInputCount(key);
				StringList parameterValues = new StringList(size);

				// When nothing follows 'params:', the list stays empty but is still stored under
				// the empty name.
				if (!VCardText.IsBlank(value)) {
				   for (int j = 0; j < size; j++) {
					   // Instance j+1 of a repeated input is addressed as key#(j+1), so list
					   // position j lines up with property instance j in CollectParameters.
					   parameterValues.Add(ctx.GetInput(key + "#" + (j + 1)));
				   }
				}
				parameterLists.Put(value, parameterValues);
			} else {
				if (!cardpropertyonly) {
				customKeys.Add(key);
				}
			}
			}

			// All standard properties are written before any custom one, and each group keeps
			// ListAttrs order.
			for (int i = 0; i < standardKeys.Size(); i++) {
				WriteProperty(stream, (string)standardKeys.GetAt(i), true);
			}

			if (!cardpropertyonly) {
			for (int i = 0; i < customKeys.Size(); i++) {
				WriteProperty(stream, (string)customKeys.GetAt(i), false);
			}
			}

			// END:VCARD
			stream.Write("END:VCARD" + NL);
			} catch (Exception e) {
				// Any failure, including a stream error, is wrapped with its message and kept in
				// exc.
				exc = new MIRORELException("mirorel:write", e.Message);
			}
			// Throwing outside the try keeps the wrapped exception from being caught again by that
			// catch.
			if (exc != null)
				throw exc;
		  }  
   
		  /// <summary>
		  /// A count above 1 writes one line per instance, and a count of 0 or 1 writes only
		  /// instance 0.
		  /// </summary>
		  private void WriteProperty(System.IO.StreamWriter stream, string key, bool isStandard) {
			MIRORELContext ctx = GetContext();

			int count = ctx.GetInputCount(key);
			if (count > 1) {
				for (int idx = 0; idx < count; idx++) {
					WritePropertyInstance(stream, key, idx, isStandard);
				}
			} else {
				WritePropertyInstance(stream, key, 0, isStandard);
			}
		  }

		  /// <summary>
		  /// This emits one content line of the form NAME;PARAM=value...:value. Instance 0 reads
		  /// the plain key, and instance n reads key#(n+1).
		  /// </summary>
		  private void WritePropertyInstance(System.IO.StreamWriter stream, string key, int idx, bool isStandard) {
			MIRORELContext ctx = GetContext();

			// Get the key
			string inputKey = key;
			string propertyName = key.ToUpper();

			// Any colon-separated prefix is stripped from the emitted name, so 'x:note' is written
			// as 'NOTE'.
			int colonIndex = propertyName.IndexOf(':');
			if (colonIndex > -1) {
				propertyName = StringUtil.Substring(propertyName, colonIndex + 1);
			}

			if (idx > 0) {
				inputKey = inputKey + "#" + (idx + 1);
			}

			if (!isStandard) {
				// The test uses the key as given. For example, 'note2' is written as
				// 'X-CUSTOM-NOTE2', while 'X-foo' stays 'X-FOO'.
				if (!key.StartsWith("X-")) {
					propertyName = "X-CUSTOM-" + propertyName;
				}
			}

			StringList parameters = new StringList();
			// Parameters are matched against the unmodified key, including any prefix.
			CollectParameters(key, idx, parameters);

			// A missing value joins as empty text, which leaves a line such as 'NAME:'.
			string value = ctx.GetInput(inputKey);
			
			stream.Write(propertyName);

			// Params
			if (parameters.Size() > 0) {
			  for (int i = 0; i < parameters.Size(); i++) {
				VCardParameter parameter = (VCardParameter)parameters.GetAt(i);
				stream.Write(";");
				stream.Write(parameter.Name);
				stream.Write("=");
				// ToQuotedString quotes only values that contain a comma.
				stream.Write(parameter.ToQuotedString());
			  }
			}
			stream.Write(":" + value + NL);
		  }

		  /// <summary>
		  /// Entries are matched by the property name and one separator after it, such as '_' or
		  /// '@' (so "note_type" is not one of N's). An entry is skipped when it has no
		  /// value for this instance, or when its key has nothing beyond the name plus one
		  /// character.
		  /// </summary>
		  private void CollectParameters(string name, int idx, StringList parameters) {
			// Every stored parameter list is scanned for each instance that is written.
			KeyEnumerator it = parameterLists.Keys();
			while (it.HasMoreElements()) {

			string paramKey = (string)it.NextElement();
			if (paramKey.StartsWith(name) && paramKey.Length > name.Length && !char.IsLetterOrDigit(paramKey[name.Length])) {

			StringList values = (StringList)parameterLists.Get(paramKey);

			if (idx < values.Size() && name.Length + 1 < paramKey.Length) {
				VCardParameter parameter = new VCardParameter();
				// The parameter name is the text after the separator, in upper case. For key 'tel'
				// and entry 'tel_type' holding [home, work], instance 1 gets TYPE=work.
				parameter.Name = StringUtil.Substring(paramKey, name.Length + 1).ToUpper();
				parameter.Value = (string)values.GetAt(idx);
				parameters.Add(parameter);
			}
			}
			}
		  }

		  //
		  // Reads a content from the stream and populates the item
		  // representation with the content.
		  //
		  public override void ReadFrom(System.IO.StreamReader stream) {
			EnsureContext();
			// The flag is read before parsing starts, and BEGIN handling keeps it across
			// Initialize.
			cardPropertyOnly = MelmeTro.MIRORELUtils.GetAsBool(GetContext().GetInput("cardpropertyonly"));
			VCardLineReader parser = new VCardLineReader(this);

			// The whole stream is read into memory in 1024-character chunks before any parsing.
			char[] buffer = new char[1024];
			TextBuffer text = new TextBuffer();

			int length = 0;
			try {
			while ((length = stream.Read(buffer, 0, 1024)) > 0) {
				text.AppendChars(buffer, 0, length);
			}
			} catch (Exception) {
			throw new MIRORELException("mirorel:read", "Unable to read from the file.");
			} 
			// Parsing drives the ParseProperty and SetIndexedOutput callbacks. Errors they store
			// in exc surface only here, after every line has been handled.
			parser.ParseLines(text.ToText());
			if (exc != null)
				throw exc;
		  }

		  //
		  // Handles a card item.
		  //
		  public void ParseProperty(string name, string value) {
			// currentProperty is kept in lower case because it is the key for the counters and for
			// SetIndexedOutput, while name is upper-cased for the comparisons below.
			currentProperty = name.ToLower();
			name = name.ToUpper();

			PropertyCounter counter = null;
			// The first occurrence of a name gets a counter at 1 and each repeat increments it, so
			// the second TEL writes tel#2.
			if (!propertyCounters.ContainsKey(currentProperty)) {
				counter = new PropertyCounter();
				propertyCounters.Put(currentProperty, counter);
			} else {
				counter = (PropertyCounter)propertyCounters.Get(currentProperty);
				counter.Increment();
			}

			MIRORELContext ctx = GetContext();
			VCardTokenizer tokenizer = new VCardTokenizer();

			// Counting happens before this check, so occurrences are numbered even when there is
			// no context.
			if (ctx == null)
				return;

			try {
			if (name.Equals("BEGIN")) {
				// The cardpropertyonly option and an error of an earlier card outlast the reset.
				bool savedCardPropertyOnly = cardPropertyOnly;
				MIRORELException error = exc;
				// Initialize replaces sb and clears the counter map, including the counter just
				// created for BEGIN.
				Initialize();
				cardPropertyOnly = savedCardPropertyOnly;
				exc = error;
				sb.Append("<table>");
				// Clearing every output attribute keeps values from the previous card out of this
				// one.
				ctx.GetOutputItem().ClearAttrs("*");
			} else if (name.Equals("END")) {
				sb.Append("</table>");
				// The item is named from FN, or 'unnamed' when the card had no FN.
				ctx.PushItem(itemName, sb.ToText());
			} else if (name.Equals("SOURCE") || name.Equals("KIND") || name.Equals("BDAY") || name.Equals("ANNIVERSARY") || name.Equals("PRODID") || name.Equals("REV") || name.Equals("UID") || name.Equals("VERSION") || name.Equals("TITLE") || name.Equals("ROLE") || name.Equals("LANG") || name.Equals("TZ") || name.Equals("EMAIL") || name.Equals("XML") || name.Equals("NICKNAME") || name.Equals("ORG") || name.Equals("MEMBER") || name.Equals("RELATED") || name.Equals("CATEGORIES") || name.Equals("NOTE") || name.Equals("URL") || name.Equals("FBURL") || name.Equals("CALADRURI") || name.Equals("CALURI")) {
				// These properties are copied unchanged as name#index, so the first EMAIL becomes
				// email#1.
				AddOutput(ctx, currentProperty + "#" + counter.Index, value);
			} else if (name.Equals("FN")) {
				itemName = value;
				AddOutput(ctx, currentProperty + "#" + counter.Index, value);
			} else if (name.Equals("N")) {
				
				// The ';'-separated components map in order onto the five name parts. Missing
				// trailing components produce no output, and these output names carry no index.
				StringList components = new StringList(5);
				tokenizer.SetSeparator(';');
				tokenizer.SetText(value);
				while (tokenizer.HasMore()) {
					components.Add(tokenizer.NextToken());
				};
				int size = components.Size();
				if (size > 0) {
					AddOutput(ctx, "familyname", VCardText.ToText(components.GetAt(0)));
				if (size > 1) {
					AddOutput(ctx, "givenname", VCardText.ToText(components.GetAt(1)));
				if (size > 2) {
					AddOutput(ctx, "additionalnames", VCardText.ToText(components.GetAt(2)));
				if (size > 3) {
					AddOutput(ctx, "honorificprefixes", VCardText.ToText(components.GetAt(3)));
				if (size > 4) {
					AddOutput(ctx, "honorificsuffixes", VCardText.ToText(components.GetAt(4)));
				}
				}
				}
				}
				}
			} else if (name.Equals("PHOTO") || name.Equals("LOGO") || name.Equals("SOUND") || name.Equals("KEY")) {

				// Inline data is recognised by a 'data' token before the first colon. For example,
				// 'data:image/png;base64,AAAA' gives photo_type#1 'image/png', photo_encoding#1
				// 'base64' and photo#1 'AAAA'. Any other value is recorded with the type URI.
				tokenizer.SetSeparator(':');
				tokenizer.SetText(value);
				if (tokenizer.HasMore() && tokenizer.NextToken().ToLower().Equals("data")) { // inline
				tokenizer.SetSeparator(';');
				if (tokenizer.HasMore()) {
					AddOutput(ctx, (currentProperty + "_type#") + counter.Index, tokenizer.NextToken());
				}
				if (tokenizer.Remainder().IndexOf(",") > -1) {
					tokenizer.SetSeparator(',');
					if (tokenizer.HasMore()) {
					AddOutput(ctx, (currentProperty + "_encoding#") + counter.Index, tokenizer.NextToken());
					}
				}
				AddOutput(ctx, currentProperty + "#" + counter.Index, tokenizer.Remainder());
				} else {
				AddOutput(ctx, (currentProperty + "_type#") + counter.Index, "URI");
				AddOutput(ctx, currentProperty + "#" + counter.Index, value);
				}
			}  else if (name.Equals("GENDER")) {
				// Only the first character counts, in either case. Blank values and unlisted
				// letters give 'unknown', and the output name has no index.
				string gender = "unknown";
				if (!VCardText.IsBlank(value)) {
					char genderCode = value.ToUpper()[0];
					switch (genderCode) { 
					case 'M':
						gender = "male";
						break;
					case 'F':
						gender = "female";
						break;
					case 'O':
						gender = "other";
						break;
					case 'N':
						gender = "none";
						break;
					case 'U':
						gender = "unknown";
						break;	
					default:
						gender = "unknown";
						break;
					}
				} 
				AddOutput(ctx, "gender", gender); 
			} else if (name.Equals("ADR")) {
				// The ';' components map in order onto pobox, ext, street, locality, region, code
				// and country, each with the occurrence index. AddOutput skips empty components,
				// and missing trailing ones produce nothing.
				StringList components = new StringList(5);
				tokenizer.SetSeparator(';');
				tokenizer.SetText(value);
				while (tokenizer.HasMore()) {
					components.Add(tokenizer.NextToken());
				};
				if (0 < components.Size()) {
					AddOutput(ctx, "adr_pobox#" + counter.Index, VCardText.ToText(components.GetAt(0)));
				if (1 < components.Size()) {
					AddOutput(ctx, "adr_ext#" + counter.Index, VCardText.ToText(components.GetAt(1)));
				if (2 < components.Size()) {
					AddOutput(ctx, "adr_street#" + counter.Index, VCardText.ToText(components.GetAt(2)));
				if (3 < components.Size()) {
					AddOutput(ctx, "adr_locality#" + counter.Index, VCardText.ToText(components.GetAt(3)));
				if (4 < components.Size()) {
					AddOutput(ctx, "adr_region#" + counter.Index, VCardText.ToText(components.GetAt(4)));
				if (5 < components.Size()) {
					AddOutput(ctx, "adr_code#" + counter.Index, VCardText.ToText(components.GetAt(5)));
				if (6 < components.Size()) {
					AddOutput(ctx, "adr_country#" + counter.Index, VCardText.ToText(components.GetAt(6)));
				}
				}
				}
				}
				}
				}
				} 
			} else if (name.Equals("TEL")) {

				// A scheme up to the first colon is dropped. Example: "tel:+1-555-0100;ext=42"
				// gives tel "+1-555-0100" and ext "42"; "+1-555-0100" stays as it is.
				tokenizer.SetText(value);
				tokenizer.SetSeparator(':');
				// SetText has reset the position, so when there is no colon the remainder is the
				// whole value.
				if (value.IndexOf(':') > -1) {
					tokenizer.NextToken();
				}
				string number = VCardText.ToText(tokenizer.Remainder());
				if (number.IndexOf("ext") > -1) {
				tokenizer.SetSeparator(';');
				// The number is re-read up to the next ';', and the ext value is whatever follows
				// the next '='.
				number = tokenizer.NextToken();
				tokenizer.SetSeparator('=');
				tokenizer.NextToken();
				AddOutput(ctx, "ext#" + counter.Index, VCardText.ToText(tokenizer.Remainder()));
				}
				AddOutput(ctx, "tel#" + counter.Index, number);

			} else if (name.Equals("IMPP")) {

				// The text before the first colon is the protocol, and the text up to the next
				// colon is the address. For example, 'sip:1234' gives impp_protocol#1 'sip' and
				// impp#1 '1234'. A value with no colon becomes the protocol, and impp is left
				// unset.
				tokenizer.SetSeparator(':');
				tokenizer.SetText(value);
				AddOutput(ctx, "impp_protocol#" + counter.Index, VCardText.ToText(tokenizer.NextToken()));
				AddOutput(ctx, "impp#" + counter.Index, VCardText.ToText(tokenizer.NextToken()));
			} else if (name.Equals("GEO")) {

				// A "geo:" scheme is dropped, so the coordinates remain.
				tokenizer.SetSeparator(':');
				tokenizer.SetText(value);
				if (value.IndexOf(':') > -1) {
					tokenizer.NextToken();
				}
				AddOutput(ctx, "geo#" + counter.Index, VCardText.ToText(tokenizer.Remainder()));
			} else if (name.Equals("CLIENTPIDMAP")) {

				// This gives one output per source id, named after it: '1;urn:uuid:x' gives
				// clientpidmap_1 = 'urn:uuid:x'.
				tokenizer.SetSeparator(';');
				tokenizer.SetText(value);
				AddOutput(ctx, currentProperty + "_" + VCardText.ToText(tokenizer.NextToken()), VCardText.ToText(tokenizer.NextToken()));
			} else if (!cardPropertyOnly) {
				// Any other property is kept under its upper-cased name with the index, so 'x-foo'
				// becomes X-FOO#1.
				AddOutput(ctx, name + "#" + counter.Index, value);
			}

			} catch (MIRORELException ex) {
				// Errors are stored rather than thrown, so parsing goes on and ReadFrom raises the
				// last one. Other exception types are not caught here.
				exc = ex;
			} 
		  }

		  /// <summary>
		  /// A blank cell is skipped entirely, with no table row and no output. Each accepted cell
		  /// adds one row to the card's HTML table and sets an output of the same name.
		  /// </summary>
		  private void AddOutput(MIRORELContext ctx, string name, string cell) {
			try {
			if (!VCardText.IsBlank(cell)) {

				sb.Append("<tr><td>");
				sb.Append(name);
				sb.Append("</td><td>");
				sb.Append(cell);
				sb.Append("</td></tr>");

				ctx.SetOutput(name, cell);
			}	
			} catch (MIRORELException ex) {
				exc = ex;
			}
		  }

		  //
		  // set parameter values
		  //
		  public void SetIndexedOutput(string key, string value) {
			MIRORELContext ctx = GetContext();
			if (ctx != null) {

			PropertyCounter counter = (PropertyCounter)propertyCounters.Get(currentProperty);
				try {
				ctx.SetOutput(currentProperty + "_" + key + "#" + counter.Index, value);
				} catch (MIRORELException ex) {
					exc = ex;
				}
			}
		  }

	  /// <summary>
	  /// propertyCounters holds the per-property counters used when reading. parameterLists holds
	  /// the parameter value lists used when writing.
	  /// </summary>
	  private AttributeMap propertyCounters = new AttributeMap();
	  private AttributeMap parameterLists = new AttributeMap();
	}
}
