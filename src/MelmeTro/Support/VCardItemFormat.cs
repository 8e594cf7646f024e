using System;

namespace MelmeTro.Support {

		//
		// A vCard implementation
		//
		internal sealed class VCardItemFormat : ItemFormat, IVCardConsumer {
                  /// <summary>
                  /// Read side: one item is pushed per BEGIN/END pair. Errors raised inside the
                  /// parsing callbacks are kept in exc and thrown only after the whole input has
                  /// been processed, so one bad line does not stop the remaining lines.
                  /// </summary>
                  private TextBuffer sb;

                  private MIRORELException exc;

                  private bool isCustom;
                  private string formatversion;
                  private string id_regardless_vcard_def;

		  static string NL = "\r\n";

		  /// <summary>
		  /// Names written as standard properties. Only key membership matters, and keys are looked
		  /// up upper-cased. Anything absent becomes a custom X- property on write.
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
		  /// Runs on every BEGIN, so counters, the table text and the item name start fresh for
		  /// each card. Without an FN line the item is pushed as "unnamed".
		  /// </summary>
		  public override void Initialize() {
			sb = new TextBuffer();
			names.Clear();
			count.Clear();
			exc = null;
			formatversion = "";
			isCustom = false;
			id_regardless_vcard_def = "unnamed";
		  }

		  //
		  // Outputs the VCARD representation of the item to a location specified
		  // by the stream.
		  //
		  public override void WriteTo(System.IO.StreamWriter stream) {
			EnsureContext();

			MIRORELContext ctx = GetContext();

			bool cardpropertyonly = MelmeTro.MIRORELUtils.GetAsBool(ctx.GetInput("cardpropertyonly"));

			try {
			// BEGIN:VCARD
			stream.Write("BEGIN:VCARD" + NL);

			string prefix = ctx.GetInput("prefix");
			// A blank prefix selects every attribute.
			if (VCardText.IsBlank(prefix)) {
			prefix = "*";
			}

			// Iterate through all the variables
			string[] allkeys = ctx.GetInputItem().ListAttrs(prefix);
			
			StringList vitems = new StringList();
			StringList vitems_custom = new StringList();

			for (int i = 0; i < allkeys.Length; i++) {
			string key = allkeys[i];
			if (VCardText.IsBlank(key)) continue;
			
			string keylc = "";
			string value = "";
			value = allkeys[i];
			// Keys of the form "params:<rest>" are not written as properties. Their values are
			// collected as parameter lists for the properties they name.
			int pknamepos = allkeys[i].IndexOf(':');
			if (pknamepos > -1) {
				keylc = allkeys[i].Substring(0, pknamepos).ToLower();
				value = allkeys[i].Substring(pknamepos + 1);
			}

			// The whole key is tested, so a key containing a colon is never treated as standard.
			if (cardProperties.ContainsKey(key.ToUpper())) {
				vitems.Add(key);
			} else if (keylc.Equals("params")) {

				// collect the parameter objects
				int size = ctx.GetInputCount(key);
				StringList someitems = new StringList(size);

				// A params key with nothing after the colon is still registered, with an empty
				// list.
				if (!VCardText.IsBlank(value)) {
				   for (int j = 0; j < size; j++) {
					   // Reads key#1..key#size, one value per property instance, in the same order
					   // WriteProperty reads the instances.
					   someitems.Add(ctx.GetInput(key + "#" + (j + 1)));
				   }
				}
				count.Put(value, someitems);
			} else {
				if (!cardpropertyonly) {
				vitems_custom.Add(key);
				}
			}
			}

			// Standard properties are written before custom ones, whatever order the attributes
			// come in.
			for (int i = 0; i < vitems.Size(); i++) {
				WriteProperty(stream, (string)vitems.GetAt(i), true);
			}

			if (!cardpropertyonly) {
			for (int i = 0; i < vitems_custom.Size(); i++) {
				WriteProperty(stream, (string)vitems_custom.GetAt(i), false);
			}
			}

			// END:VCARD
			stream.Write("END:VCARD" + NL);
			} catch (Exception e) {
				exc = new MIRORELException("mirorel:write", e.Message);
			}
			if (exc != null)
				throw exc;
		  }  
   
		  private void WriteProperty(System.IO.StreamWriter stream, string key, bool isRFC211) {
			MIRORELContext ctx = GetContext();

			// Instance 0 reads the bare key and later ones read key#2, key#3… Example: a count of
			// 3 reads "tel", "tel#2", "tel#3". A count of 0 or 1 writes one line.
			int count = ctx.GetInputCount(key);
			if (count > 1) {
				for (int idx = 0; idx < count; idx++) {
					WritePropertyInstance(stream, key, idx, isRFC211);
				}
			} else {
				WritePropertyInstance(stream, key, 0, isRFC211);
			}
		  }

		  private void WritePropertyInstance(System.IO.StreamWriter stream, string key, int idx, bool isRFC211) {
			MIRORELContext ctx = GetContext();

			// Get the key
			string origkey = key;
			string uckey = key.ToUpper();

			int clonesep = uckey.IndexOf(':');
			if (clonesep > -1) {
				uckey = StringUtil.Substring(uckey, clonesep + 1);
			}

			if (idx > 0) {
				origkey = origkey + "#" + (idx + 1);
			}

			if (!isRFC211) {
				// The test is on the original key and is case-sensitive, so a key beginning with
				// lower-case "x-" still gets the prefix.
				if (!key.StartsWith("X-")) {
					uckey = "X-CUSTOM-" + uckey;
				}
			}

			StringList ep = new StringList();
			// The same idx selects the parameter value, so the nth value of each params list goes
			// with the nth instance.
			CollectParameters(key, idx, ep);

			string value = ctx.GetInput(origkey);
			
			stream.Write(uckey);

			// Params
			if (ep.Size() > 0) {
			  for (int i = 0; i < ep.Size(); i++) {
				VCardParameter wkv = (VCardParameter)ep.GetAt(i);
				stream.Write(";");
				stream.Write(wkv.Name);
				stream.Write("=");
				stream.Write(wkv.ToQuotedString());
			  }
			}
			// The value is written unescaped and unfolded. A missing value yields an empty value
			// after the colon.
			stream.Write(":" + value + NL);
		  }

		  /// <summary>
		  /// Entries are matched by the property name and one separator after it, such as '_' or
		  /// '@' (so "note_type" is not one of N's). An entry is skipped when it has no
		  /// value for this instance, or when its key has nothing beyond the name plus one
		  /// character.
		  /// </summary>
		  private void CollectParameters(string name, int idx, StringList all) {
			KeyEnumerator it = count.Keys();
			while (it.HasMoreElements()) {

			string k = (string)it.NextElement();
			if (k.StartsWith(name) && k.Length > name.Length && !char.IsLetterOrDigit(k[name.Length])) {

			StringList v = (StringList)count.Get(k);

			if (idx < v.Size() && name.Length + 1 < k.Length) {
				VCardParameter wkv = new VCardParameter();
				wkv.Name = StringUtil.Substring(k, name.Length + 1).ToUpper();
				wkv.Value = (string)v.GetAt(idx);
				all.Add(wkv);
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
			isCustom = MelmeTro.MIRORELUtils.GetAsBool(GetContext().GetInput("cardpropertyonly"));
			VCardLineReader parser = new VCardLineReader(this);

			// The whole stream is read before parsing because line unfolding needs the full text.
			// Any read failure is reported with the same fixed message.
			char[] buffer = new char[1024];
			TextBuffer acc = new TextBuffer();

			int r = 0;
			try {
			while ((r = stream.Read(buffer, 0, 1024)) > 0) {
				acc.AppendChars(buffer, 0, r);
			}
			} catch (Exception) {
			throw new MIRORELException("mirorel:read", "Unable to read from the file.");
			} 
			parser.ParseLines(acc.ToText());
			if (exc != null)
				throw exc;
		  }

		  //
		  // Handles a card item.
		  //
		  public void ParseProperty(string first, string rest) {
			// Per-name counters number repeats within a card: the first TEL gets Index 1 and the
			// third gives "tel#3". They are cleared on BEGIN, so numbering restarts per card.
			formatversion = first.ToLower();
			first = first.ToUpper();

			PropertyCounter wkf = null;
			if (!names.ContainsKey(formatversion)) {
				wkf = new PropertyCounter();
				names.Put(formatversion, wkf);
			} else {
				wkf = (PropertyCounter)names.Get(formatversion);
				wkf.Increment();
			}

			MIRORELContext ctx = GetContext();
			VCardTokenizer csv = new VCardTokenizer();

			// Without a context the counter is still bumped but nothing is output.
			if (ctx == null)
				return;

			try {
			if (first.Equals("BEGIN")) {
				// The cardpropertyonly option and an error of an earlier card outlast the reset.
				bool custom = isCustom;
				MIRORELException error = exc;
				Initialize();
				isCustom = custom;
				exc = error;
				sb.Append("<table>");
				// Clears leftover attributes so values from the previous card do not leak into
				// this one.
				ctx.GetOutputItem().ClearAttrs("*");
			} else if (first.Equals("END")) {
				sb.Append("</table>");
				ctx.PushItem(id_regardless_vcard_def, sb.ToText());
			} else if (first.Equals("SOURCE") || first.Equals("KIND") || first.Equals("BDAY") || first.Equals("ANNIVERSARY") || first.Equals("PRODID") || first.Equals("REV") || first.Equals("UID") || first.Equals("VERSION") || first.Equals("TITLE") || first.Equals("ROLE") || first.Equals("LANG") || first.Equals("TZ") || first.Equals("EMAIL") || first.Equals("XML") || first.Equals("NICKNAME") || first.Equals("ORG") || first.Equals("MEMBER") || first.Equals("RELATED") || first.Equals("CATEGORIES") || first.Equals("NOTE") || first.Equals("URL") || first.Equals("FBURL") || first.Equals("CALADRURI") || first.Equals("CALURI")) {
				AddOutput(ctx, formatversion + "#" + wkf.Index, rest);
			} else if (first.Equals("FN")) {
				// FN also names the pushed item. If the card has several FN lines, the last one
				// wins.
				id_regardless_vcard_def = rest;
				AddOutput(ctx, formatversion + "#" + wkf.Index, rest);
			} else if (first.Equals("N")) {
				
				// Components are positional and trailing ones may be missing. These outputs carry
				// no index, so a second N line overwrites the first.
				StringList elems = new StringList(5);
				csv.SetSeparator(';');
				csv.SetText(rest);
				while (csv.HasMore()) {
					elems.Add(csv.NextToken());
				};
				int size = elems.Size();
				if (size > 0) {
					AddOutput(ctx, "familyname", VCardText.ToText(elems.GetAt(0)));
				if (size > 1) {
					AddOutput(ctx, "givenname", VCardText.ToText(elems.GetAt(1)));
				if (size > 2) {
					AddOutput(ctx, "additionalnames", VCardText.ToText(elems.GetAt(2)));
				if (size > 3) {
					AddOutput(ctx, "honorificprefixes", VCardText.ToText(elems.GetAt(3)));
				if (size > 4) {
					AddOutput(ctx, "honorificsuffixes", VCardText.ToText(elems.GetAt(4)));
				}
				}
				}
				}
				}
			} else if (first.Equals("PHOTO") || first.Equals("LOGO") || first.Equals("SOUND") || first.Equals("KEY")) {

				// A "data:" value is split into media type, optional encoding before a comma, and
				// payload. Example: "data:image/png;base64,AAAA" gives type "image/png", encoding
				// "base64" and value "AAAA".
				csv.SetSeparator(':');
				csv.SetText(rest);
				if (csv.HasMore() && csv.NextToken().ToLower().Equals("data")) { // inline
				csv.SetSeparator(';');
				if (csv.HasMore()) {
					AddOutput(ctx, (formatversion + "_type#") + wkf.Index, csv.NextToken());
				}
				if (csv.Remainder().IndexOf(",") > -1) {
					csv.SetSeparator(',');
					if (csv.HasMore()) {
					AddOutput(ctx, (formatversion + "_encoding#") + wkf.Index, csv.NextToken());
					}
				}
				AddOutput(ctx, formatversion + "#" + wkf.Index, csv.Remainder());
				} else {
				// Any value not starting with "data:" is kept whole and typed as URI.
				AddOutput(ctx, (formatversion + "_type#") + wkf.Index, "URI");
				AddOutput(ctx, formatversion + "#" + wkf.Index, rest);
				}
			}  else if (first.Equals("GENDER")) {
				// Only the first character counts, case-insensitively. Blank or unrecognised
				// values map to "unknown".
				string gender = "unknown";
				if (!VCardText.IsBlank(rest)) {
					char test = rest.ToUpper()[0];
					switch (test) { 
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
			} else if (first.Equals("ADR")) {
				// The seven positional components map to pobox, ext, street, locality, region,
				// code and country, all sharing the property's index.
				StringList elems = new StringList(5);
				csv.SetSeparator(';');
				csv.SetText(rest);
				while (csv.HasMore()) {
					elems.Add(csv.NextToken());
				};
				if (0 < elems.Size()) {
					AddOutput(ctx, "adr_pobox#" + wkf.Index, VCardText.ToText(elems.GetAt(0)));
				if (1 < elems.Size()) {
					AddOutput(ctx, "adr_ext#" + wkf.Index, VCardText.ToText(elems.GetAt(1)));
				if (2 < elems.Size()) {
					AddOutput(ctx, "adr_street#" + wkf.Index, VCardText.ToText(elems.GetAt(2)));
				if (3 < elems.Size()) {
					AddOutput(ctx, "adr_locality#" + wkf.Index, VCardText.ToText(elems.GetAt(3)));
				if (4 < elems.Size()) {
					AddOutput(ctx, "adr_region#" + wkf.Index, VCardText.ToText(elems.GetAt(4)));
				if (5 < elems.Size()) {
					AddOutput(ctx, "adr_code#" + wkf.Index, VCardText.ToText(elems.GetAt(5)));
				if (6 < elems.Size()) {
					AddOutput(ctx, "adr_country#" + wkf.Index, VCardText.ToText(elems.GetAt(6)));
				}
				}
				}
				}
				}
				}
				} 
			} else if (first.Equals("TEL")) {

				// A scheme up to the first colon is dropped. Example: "tel:+1-555-0100;ext=42"
				// gives tel "+1-555-0100" and ext "42"; "+1-555-0100" stays as it is.
				csv.SetText(rest);
				csv.SetSeparator(':');
				if (rest.IndexOf(':') > -1) {
					csv.NextToken();
				}
				string rawv = VCardText.ToText(csv.Remainder());
				if (rawv.IndexOf("ext") > -1) {
				csv.SetSeparator(';');
				rawv = csv.NextToken();
				csv.SetSeparator('=');
				csv.NextToken();
				AddOutput(ctx, "ext#" + wkf.Index, VCardText.ToText(csv.Remainder()));
				}
				AddOutput(ctx, "tel#" + wkf.Index, rawv);

			} else if (first.Equals("IMPP")) {

				// Example: "sip:x" gives protocol "sip" and address "x".
				csv.SetSeparator(':');
				csv.SetText(rest);
				AddOutput(ctx, "impp_protocol#" + wkf.Index, VCardText.ToText(csv.NextToken()));
				AddOutput(ctx, "impp#" + wkf.Index, VCardText.ToText(csv.NextToken()));
			} else if (first.Equals("GEO")) {

				// A "geo:" scheme is dropped, so the coordinates remain.
				csv.SetSeparator(':');
				csv.SetText(rest);
				if (rest.IndexOf(':') > -1) {
					csv.NextToken();
				}
				AddOutput(ctx, "geo#" + wkf.Index, VCardText.ToText(csv.Remainder()));
			} else if (first.Equals("CLIENTPIDMAP")) {

				csv.SetSeparator(';');
				csv.SetText(rest);
				// The first ';' field becomes part of the output name and the second is the value.
				// Example: "1;v" gives "clientpidmap_1" = "v".
				AddOutput(ctx, formatversion + "_" + VCardText.ToText(csv.NextToken()), VCardText.ToText(csv.NextToken()));
			} else if (!isCustom) {
				AddOutput(ctx, first + "#" + wkf.Index, rest);
			}

			} catch (MIRORELException re) {
				exc = re;
			} 
		  }

		  private void AddOutput(MIRORELContext ctx, string name, string cell) {
			try {
			// Blank cells produce neither a table row nor an output. Cell text enters the table
			// unescaped.
			if (!VCardText.IsBlank(cell)) {

				sb.Append("<tr><td>");
				sb.Append(name);
				sb.Append("</td><td>");
				sb.Append(cell);
				sb.Append("</td></tr>");

				ctx.SetOutput(name, cell);
			}	
			} catch (MIRORELException re) {
				exc = re;
			}
		  }

		  //
		  // set parameter values
		  //
		  public void SetIndexedOutput(string key, string value) {
			MIRORELContext ctx = GetContext();
			if (ctx != null) {

			PropertyCounter wkf = (PropertyCounter)names.Get(formatversion);
				try {
				ctx.SetOutput(formatversion + "_" + key + "#" + wkf.Index, value);
				} catch (MIRORELException re) {
					exc = re;
				}
			}
		  }

	  /// <summary>
	  /// names holds the per-property counters used when reading. count holds the parameter value
	  /// lists used when writing.
	  /// </summary>
	  private AttributeMap names = new AttributeMap();
	  private AttributeMap count = new AttributeMap();
	}
}
