/*
 * Reads an xlsx package into a map from part names to bytes, keeping the archive order. It then
 * parses the content types, the workbook part and the workbook relationships into XDocuments,
 * which later edits change in place. Open finds the workbook part, reads the shared strings and
 * styles, and creates one Worksheet for each sheet element whose relationship id resolves.
 * SaveFile turns the parsed sheets and the edited documents back into bytes and writes every part
 * through a temporary archive. Open must run before any member that reads book, bookRelations or
 * types, since they stay null until then.
 */
namespace MelmeTro.ExcelOps.calc
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using System.Xml.Linq;

	using MelmeTro.Support;

	/// <summary>
	/// An xlsx package read and written through ArchiveFile: the parts in their order, the
	/// workbook part with its sheets and defined names, shared strings, number formats, and the
	/// sheets, parsed when asked for (or all at once unless LoadSheet=false).
	/// </summary>
	internal sealed partial class Workbook
	{
		/// <summary>
		/// Package namespaces; the document relationships namespace is a plain string because it is
		/// also joined into relationship types and the r:id attribute name.
		/// </summary>
		private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
		private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
		private const string DocumentRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		private const string SheetType = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";
		/// <summary>
		/// The file Open read, which SaveFile overwrites.
		/// </summary>
		private string path;
		/// <summary>
		/// partNames fixes the order parts are written in; parts holds their current bytes by name.
		/// </summary>
		private List<string> partNames = new List<string>();
		private Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
		private string bookPart;
		private XDocument book, bookRelations, types;
		private List<Worksheet> sheets = new List<Worksheet>();
		/// <summary>
		/// Each sheet's part name, resolved against the workbook part, e.g.
		/// "xl/worksheets/sheet1.xml".
		/// </summary>
		private Dictionary<Worksheet, string> sheetParts = new Dictionary<Worksheet, string>();
		/// <summary>
		/// Sheets whose XML has been parsed, plus sheets created here; only these are reserialized
		/// on save, so other sheets keep their original bytes.
		/// </summary>
		private HashSet<Worksheet> parsed = new HashSet<Worksheet>();
		private List<string> sharedStrings = new List<string>();
		private Styles styles = new Styles();
		private WorkbookOptions options = new WorkbookOptions();
		private DefaultLogger logger;
		private bool loadSheets = true;

		/// <summary>
		/// A setting "name=value": LoadSheet=false parses each sheet only when it is asked for.
		/// </summary>
		public void Configure(string config)
		{
			// The text before the first '=' is the name and the text after it is the value; any
			// other setting name is ignored.
			string[] pair = config.Split('=');
			if (StringUtil.EqualsIgnoreCase(pair[0].Trim(), "LoadSheet"))
				loadSheets = MIRORELUtils.GetAsBool(pair[1].Trim());
		}

		/// <summary>
		/// A new SheetStructure holds only this workbook, so instances made by separate calls
		/// behave the same.
		/// </summary>
		public SheetStructure GetSheetStructure() { return new SheetStructure(this); }

		public void SetLogger(DefaultLogger logger) { this.logger = logger; }

		public Styles GetStyles() { return styles; }

		public WorkbookOptions GetOptions() { return options; }

		/// <summary>
		/// Indexes follow the order of the si elements; an index outside the list throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public string GetSharedString(int index) { return sharedStrings[index]; }

		public int GetSheetCount() { return sheets.Count; }

		public Worksheet GetSheet(int index) { return sheets[index]; }

		public Worksheet GetSheet(string name)
		{
			// Case-insensitive linear search; the first matching sheet wins.
			foreach (Worksheet sheet in sheets)
				if (StringUtil.EqualsIgnoreCase(sheet.GetName(), name))
					return sheet;
			throw new WorksheetException(ErrorCode.General, "The sheet " + name + " does not exist.");
		}

		public void Open(string file)
		{
			path = file;
			// OnProgress writes into Data[name] without creating the stream, so every entry's
			// stream is added below before Extract runs.
			Collector collector = new Collector();
			ArchiveFile zip = new ArchiveFile(collector, new object());
			zip.SetArchivePath(file);
			zip.Initialize();
			zip.SetStreamOutput(true);
			zip.Config("WriteToFile=false");
			foreach (ArchiveItem item in zip.GetEntries())
			{
				partNames.Add(item.GetArchiveName());
				collector.Data[item.GetArchiveName()] = new MemoryStream();
			}
			zip.Extract("*");
			foreach (string name in partNames)
				parts[name] = collector.Data[name].ToArray();

			// Load throws WorksheetException when a part is missing, so a package without content
			// types fails here.
			types = Load("[Content_Types].xml");
			// The workbook part is found through the package relationship whose type ends in
			// /officeDocument; Resolve with an empty source yields the target as given, so
			// "xl/workbook.xml" stays "xl/workbook.xml".
			XElement office = Relations(Load("_rels/.rels")).FirstOrDefault(r => ((string)r.Attribute("Type")).EndsWith("/officeDocument"));
			bookPart = office == null ? "xl/workbook.xml" : Resolve("", (string)office.Attribute("Target"));
			book = Load(bookPart);
			// RelationsPart turns "xl/workbook.xml" into "xl/_rels/workbook.xml.rels".
			bookRelations = Load(RelationsPart(bookPart));
			XElement properties = book.Root.Element(Main + "workbookPr");
			// The value "1" is turned into "true" before GetAsBool reads it; without workbookPr
			// the option stays false.
			options.date1904 = properties != null && MIRORELUtils.GetAsBool((string)properties.Attribute("date1904") == "1" ? "true" : (string)properties.Attribute("date1904"));

			foreach (XElement relation in Relations(bookRelations))
			{
				// Targets are relative to the workbook part: "styles.xml" becomes "xl/styles.xml".
				string type = (string)relation.Attribute("Type"), part = Resolve(bookPart, (string)relation.Attribute("Target"));
				// Each si gives one string, joining all its t texts except those under rPh, so
				// rich text runs merge; relationships to parts missing from the package are
				// skipped.
				if (type.EndsWith("/sharedStrings") && parts.ContainsKey(part))
					foreach (XElement si in Load(part).Root.Elements(Main + "si"))
						sharedStrings.Add(string.Concat(si.Descendants(Main + "t").Where(t => t.Parent.Name != Main + "rPh").Select(t => t.Value)));
				else if (type.EndsWith("/styles") && parts.ContainsKey(part))
					styles.Load(Load(part).Root);
			}

			XElement sheetList = book.Root.Element(Main + "sheets");
			// A workbook part without a sheets element yields no sheets.
			foreach (XElement sheetElement in sheetList == null ? new XElement[0] : sheetList.Elements(Main + "sheet"))
			{
				string id = (string)sheetElement.Attribute(XName.Get("id", DocumentRelationships));
				XElement relation = Relations(bookRelations).FirstOrDefault(x => (string)x.Attribute("Id") == id);
				// A sheet element whose r:id has no relationship is skipped, so sheet indexes
				// count only the sheets that resolve.
				if (relation == null)
					continue;
				Worksheet sheet = new Worksheet(this);
				sheet.SetName((string)sheetElement.Attribute("name"));
				sheet.SetRelationshipId(id);
				sheets.Add(sheet);
				sheetParts[sheet] = Resolve(bookPart, (string)relation.Attribute("Target"));
			}

			// With LoadSheet=false, sheets are parsed later by LoadSheet, GetCellValue,
			// Recalculate or ShiftReferences.
			if (loadSheets)
				foreach (Worksheet sheet in sheets)
					LoadSheet(sheet.GetName());
		}

		/// <summary>
		/// Parses the sheet once; a sheet without a dimension gets one from its cells.
		/// </summary>
		public void LoadSheet(string name)
		{
			Worksheet sheet = GetSheet(name);
			// HashSet.Add returns false for a sheet already parsed or created by EnsureSheetCount,
			// so the XML is read at most once.
			if (!parsed.Add(sheet))
				return;
			byte[] data;
			// A sheet whose part is absent stays empty but still counts as parsed.
			if (parts.TryGetValue(sheetParts[sheet], out data))
				sheet.ParseSheetXml(new StreamReader(new MemoryStream(data), Encoding.UTF8, true).ReadToEnd());
			// A negative minimum row is taken as no cells, giving the range 0,0 to -1,-1.
			if (sheet.Dimension == null)
				sheet.Dimension = sheet.GetMinRow() < 0 ? new CellRange(sheet, 0, 0, -1, -1) : new CellRange(sheet, sheet.GetMinRow(), sheet.GetMinColumn(), sheet.GetMaxRow(), sheet.GetMaxColumn());
		}

		/// <summary>
		/// Adds empty sheets (Sheet1, Sheet2, ...) until there are count; the caller fills them in.
		/// </summary>
		public void EnsureSheetCount(int count)
		{
			while (sheets.Count < count)
			{
				// Picks the lowest n for which neither a sheet named Sheetn (in any case) nor a
				// part worksheets/sheetn.xml exists; with Sheet1 present and sheet2.xml in the
				// package, n is 3.
				int sheetNumber = 1;
				while (sheets.Any(s => StringUtil.EqualsIgnoreCase(s.GetName(), "Sheet" + sheetNumber)) || parts.ContainsKey(Resolve(bookPart, "worksheets/sheet" + sheetNumber + ".xml")))
					sheetNumber++;
				// Starts at rId n and moves to the next number while the id is taken; with rId3
				// and rId4 taken, the loop ends at rId5.
				string id = "rId" + sheetNumber;
				for (int k = sheetNumber; Relations(bookRelations).Any(r => (string)r.Attribute("Id") == id); k++)
					id = "rId" + k;
				Worksheet sheet = new Worksheet(this);
				sheet.SetName("Sheet" + sheetNumber);
				sheet.SetRelationshipId(id);
				sheets.Add(sheet);
				// Marked parsed so LoadSheet never looks for a part that does not exist yet and
				// SaveFile writes the sheet.
				parsed.Add(sheet);
				sheetParts[sheet] = Resolve(bookPart, "worksheets/sheet" + sheetNumber + ".xml");
				bookRelations.Root.Add(new XElement(Relationships + "Relationship", new XAttribute("Id", id), new XAttribute("Type", DocumentRelationships + "/worksheet"), new XAttribute("Target", "worksheets/sheet" + sheetNumber + ".xml")));
				// PartName carries a leading slash, matching how SaveFile finds overrides when it
				// removes them.
				types.Root.Add(new XElement(ContentTypes + "Override", new XAttribute("PartName", "/" + sheetParts[sheet]), new XAttribute("ContentType", SheetType)));
				XElement list = book.Root.Element(Main + "sheets");
				// One more than the highest sheetId, counting a missing attribute as 0; the first
				// sheet of a list without sheetIds gets 1.
				int sheetId = list.Elements().Select(e => (int?)e.Attribute("sheetId") ?? 0).DefaultIfEmpty(0).Max() + 1;
				list.Add(new XElement(Main + "sheet", new XAttribute("name", sheet.GetName()), new XAttribute("sheetId", sheetId), new XAttribute(XName.Get("id", DocumentRelationships), id)));
			}
		}

		public DefinedName[] GetDefinedNames()
		{
			// Copies of name and text; changing a returned DefinedName does not change the
			// workbook.
			return NameElements().Select(e => new DefinedName((string)e.Attribute("name"), e.Value)).ToArray();
		}

		internal IEnumerable<XElement> NameElements()
		{
			XElement names = book.Root.Element(Main + "definedNames");
			// ToArray takes a snapshot, so a caller may remove elements while it iterates the
			// result.
			return names == null ? new XElement[0] : names.Elements(Main + "definedName").ToArray();
		}

		/// <summary>
		/// Defines a name for a reference, or changes it when overwrite is set.
		/// </summary>
		public void DefineName(string name, string reference, bool overwrite)
		{
			// Names compare case-insensitively, so "Total" and "TOTAL" are the same name.
			XElement element = NameElements().FirstOrDefault(e => StringUtil.EqualsIgnoreCase((string)e.Attribute("name"), name));
			if (element != null && !overwrite)
				throw new WorksheetException(ErrorCode.InvalidName, "The name " + name + " already exists.");
			if (element == null)
			{
				XElement names = book.Root.Element(Main + "definedNames");
				if (names == null)
				{
					// definedNames goes before the first child that the schema puts after it.
					names = new XElement(Main + "definedNames");
					int order = WorkbookElement.GetOrder("definedNames");
					XElement next = book.Root.Elements().FirstOrDefault(e => WorkbookElement.GetOrder(e.Name.LocalName) > order);
					if (next == null)
						book.Root.Add(names);
					else
						next.AddBeforeSelf(names);
				}
				element = new XElement(Main + "definedName", new XAttribute("name", name));
				names.Add(element);
			}
			// Both a new and an overwritten name get the reference as their element text.
			element.Value = reference;
		}

		public void RemoveName(string name)
		{
			XElement element = NameElements().FirstOrDefault(e => StringUtil.EqualsIgnoreCase((string)e.Attribute("name"), name));
			if (element == null)
				throw new WorksheetException(ErrorCode.InvalidName, "The name " + name + " does not exist.");
			// The parent is kept before Remove, because the removed element no longer has it.
			XElement names = element.Parent;
			element.Remove();
			// An empty definedNames container is dropped with its last name.
			if (!names.HasElements)
				names.Remove();
		}

		/// <summary>
		/// The range a defined name refers to, or CellRange.Empty.
		/// </summary>
		public CellRange GetNamedRange(string name)
		{
			string value = GetNameReference(name);
			// LastIndexOf finds the separator after the sheet name even when the quoted name
			// itself contains '!'.
			int bang = value == null ? -1 : value.LastIndexOf('!');
			if (bang < 0)
				return CellRange.Empty;
			// "'Q1 ''A'''!$A$1:$B$2" gives sheet "Q1 'A'" and range "A1:B2": quotes are trimmed,
			// doubled quotes collapse, and $ marks go.
			string sheet = value.Substring(0, bang).Trim('\'').Replace("''", "'"), range = value.Substring(bang + 1).Replace("$", "");
			// Formulas, constants, single cells that IsRangeReference rejects and unknown sheets
			// all yield CellRange.Empty.
			if (!CellAddress.IsRangeReference(range) || !sheets.Any(s => StringUtil.EqualsIgnoreCase(s.GetName(), sheet)))
				return CellRange.Empty;
			return new CellRange(GetSheet(sheet), range);
		}

		public void SaveFile(string sheet)
		{
			// The name is only checked (GetSheet throws when it is unknown); the whole workbook is
			// saved.
			GetSheet(sheet);
			SaveFile();
		}

		/// <summary>
		/// Writes the file: every parsed sheet, the workbook part, its relationships and the
		/// content types. The calculation chain is dropped (Excel rebuilds it).
		/// </summary>
		public void SaveFile()
		{
			foreach (Worksheet sheet in parsed)
				Put(sheetParts[sheet], Encoding.UTF8.GetBytes(sheet.ToXml()));
			// Sheet names are written back by relationship id, so a renamed sheet keeps its link
			// to its part.
			foreach (Worksheet sheet in sheets)
				book.Root.Element(Main + "sheets").Elements().First(e => (string)e.Attribute(XName.Get("id", DocumentRelationships)) == sheet.GetRelationshipId()).SetAttributeValue("name", sheet.GetName());
			// ToArray is needed because the loop removes the relationships it enumerates.
			foreach (XElement chain in Relations(bookRelations).Where(r => ((string)r.Attribute("Type")).EndsWith("/calcChain")).ToArray())
			{
				string part = Resolve(bookPart, (string)chain.Attribute("Target"));
				chain.Remove();
				partNames.Remove(part);
				parts.Remove(part);
				// The dropped part's content type override goes with it, so no entry names a
				// missing part.
				types.Root.Elements(ContentTypes + "Override").Where(o => (string)o.Attribute("PartName") == "/" + part).Remove();
			}
			// The edited XDocuments are serialized last, after the sheets and the calcChain
			// removal have changed them.
			Put(bookPart, Save(book));
			Put(RelationsPart(bookPart), Save(bookRelations));
			Put("[Content_Types].xml", Save(types));
			// Every part is written in partNames order, new parts at the end.
			Write(path, partNames.Select(n => new KeyValuePair<string, byte[]>(n, parts[n])));
		}

		internal void CellChanged(Cell cell)
		{
			// changedCells exists only after Recalculate(true); until then changes are not
			// recorded.
			if (changedCells != null)
				changedCells.Add(cell);
		}

		/// <summary>
		/// Writes an empty workbook (no sheets) with one cell style.
		/// </summary>
		internal static void WriteBlank(string file)
		{
			string main = Main.NamespaceName, rel = Relationships.NamespaceName;
			Dictionary<string, string> blank = new Dictionary<string, string>();
			blank["[Content_Types].xml"] = "<Types xmlns=\"" + ContentTypes.NamespaceName + "\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>";
			blank["_rels/.rels"] = "<Relationships xmlns=\"" + rel + "\"><Relationship Id=\"rId1\" Type=\"" + DocumentRelationships + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>";
			blank["xl/workbook.xml"] = "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + DocumentRelationships + "\"><sheets/></workbook>";
			// The workbook's sole relationship points at the styles part as rId0.
			blank["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"" + rel + "\"><Relationship Id=\"rId0\" Type=\"" + DocumentRelationships + "/styles\" Target=\"styles.xml\"/></Relationships>";
			blank["xl/styles.xml"] = "<styleSheet xmlns=\"" + main + "\"><fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts><fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills><borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders><cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/></cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";
			// Each part gets an XML declaration; Encoding.UTF8.GetBytes writes no byte order mark.
			Write(file, blank.Select(p => new KeyValuePair<string, byte[]>(p.Key, Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + p.Value))));
		}

		private static void Write(string file, IEnumerable<KeyValuePair<string, byte[]>> entries)
		{
			// The archive is built in file + ".tmp" and only then copied over the target, so a
			// failure in Compress leaves the target as it was.
			string temp = file + ".tmp";
			ArchiveFile zip = new ArchiveFile(null, new object());
			zip.SetArchivePath(temp);
			foreach (KeyValuePair<string, byte[]> entry in entries)
				zip.GetEntries().Add(new ArchiveEntry(entry.Key, new PassThroughStream(new MemoryStream(entry.Value))));
			zip.Compress();
			File.Copy(temp, file, true);
			File.Delete(temp);
		}

		private void Put(string part, byte[] data)
		{
			// A new part name is appended, so it is written after all existing parts.
			if (!parts.ContainsKey(part))
				partNames.Add(part);
			parts[part] = data;
		}

		private XDocument Load(string part)
		{
			byte[] data;
			if (!parts.TryGetValue(part, out data))
				throw new WorksheetException(ErrorCode.General, "The workbook has no part " + part + ".");
			return XDocument.Load(new MemoryStream(data));
		}

		private static byte[] Save(XDocument document)
		{
			MemoryStream data = new MemoryStream();
			// No byte order mark; disposing the writer flushes it, which must happen before
			// ToArray or the output would be cut short.
			using (XmlWriter writer = XmlWriter.Create(data, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				document.Save(writer);
			return data.ToArray();
		}

		private static IEnumerable<XElement> Relations(XDocument document)
		{
			return document.Root.Elements(Relationships + "Relationship");
		}

		private static string RelationsPart(string part)
		{
			// A part with no folder, such as "a.xml", gives "_rels/a.xml.rels".
			int slash = part.LastIndexOf('/');
			return part.Substring(0, slash + 1) + "_rels/" + part.Substring(slash + 1) + ".rels";
		}

		/// <summary>
		/// A relationship target as a part name: absolute (/xl/..) or relative to the source part.
		/// </summary>
		private static string Resolve(string source, string target)
		{
			// "/xl/styles.xml" becomes "xl/styles.xml"; from "xl/workbook.xml",
			// "../docProps/app.xml" drops "workbook.xml", then "xl" for "..", giving
			// "docProps/app.xml".
			if (target.StartsWith("/"))
				return target.Substring(1);
			List<string> segments = new List<string>(source.Split('/'));
			segments.RemoveAt(segments.Count - 1);
			foreach (string segment in target.Split('/'))
			{
				if (segment == "..")
					segments.RemoveAt(segments.Count - 1);
				else if (segment != ".")
					segments.Add(segment);
			}
			return string.Join("/", segments);
		}

		/// <summary>
		/// Gathers each extracted entry's bytes by name; the other callbacks do nothing, so
		/// clashes, errors and password requests get no answer.
		/// </summary>
		private sealed class Collector : IArchiveOwner
		{
			internal readonly Dictionary<string, MemoryStream> Data = new Dictionary<string, MemoryStream>();

			public void OnProgress(byte[] data, string name, long done, int percent)
			{
				// Calls without data are ignored; a name with no stream prepared in Data throws
				// KeyNotFoundException.
				if (data != null)
					Data[name].Write(data, 0, data.Length);
			}

			public void OnNameClash(string[] names, bool[] overwrite) { }

			public void OnError(string message, int code, int index, string file, bool[] ignore) { }

			public void OnBeforeItem(int index, bool[] skip) { }

			public void OnItemDone(int index) { }

			public void RequestPassword(int index, string[] values) { }
		}
	}

	internal sealed class DefinedName
	{
		public string Name;
		public string Value;

		public DefinedName(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}

	/// <summary>
	/// IsDate1904(): dates count from 1904. TrackRowsWhenRecalculating is a setting the row source
	/// reads; it is never set here.
	/// </summary>
	internal sealed class WorkbookOptions
	{
		/// <summary>
		/// Set by Open from workbookPr.
		/// </summary>
		internal bool date1904;
		public bool TrackRowsWhenRecalculating;

		public bool IsDate1904() { return date1904; }
	}

	/// <summary>
	/// The cell formats of styles.xml (cellXfs) with their number formats.
	/// </summary>
	internal sealed class Styles
	{
		private List<CellFormat> formats = new List<CellFormat>();

		/// <summary>
		/// Number format codes come from numFmts; each cellXfs xf then adds one CellFormat, so a
		/// format's position matches its xf position.
		/// </summary>
		internal void Load(XElement root)
		{
			XNamespace main = root.Name.Namespace;
			Dictionary<int, string> codes = new Dictionary<int, string>();
			XElement numFmts = root.Element(main + "numFmts"), cellXfs = root.Element(main + "cellXfs");
			if (numFmts != null)
				foreach (XElement numFmt in numFmts.Elements(main + "numFmt"))
					codes[(int)numFmt.Attribute("numFmtId")] = (string)numFmt.Attribute("formatCode");
			if (cellXfs != null)
				foreach (XElement xf in cellXfs.Elements(main + "xf"))
				{
					// An xf without numFmtId uses 0, which marks the format as having no number
					// format.
					int id = (int?)xf.Attribute("numFmtId") ?? 0;
					string code;
					// Built-in ids usually have no numFmt entry, so their code stays null and
					// IsDateFormat falls back to the id ranges.
					codes.TryGetValue(id, out code);
					formats.Add(new CellFormat(id != 0, new NumberFormat(id, code)));
				}
		}

		public CellFormat GetCellFormat(int index)
		{
			// An index outside the list yields null instead of throwing.
			return index >= 0 && index < formats.Count ? formats[index] : null;
		}
	}

	/// <summary>
	/// HasNumberFormat: the format has a number format; NumberFormat: that number format.
	/// </summary>
	internal sealed class CellFormat
	{
		public bool HasNumberFormat;
		public NumberFormat NumberFormat;

		public CellFormat(bool hasNumberFormat, NumberFormat format)
		{
			HasNumberFormat = hasNumberFormat;
			NumberFormat = format;
		}
	}

	internal sealed class NumberFormat
	{
		private int id;
		private string code;

		public NumberFormat(int id, string code)
		{
			this.id = id;
			this.code = code;
		}

		/// <summary>
		/// A date or time format: a built-in one (14-22, 27-36, 45-47, 50-58) or a code with d, m,
		/// y, h or s outside quotes, escapes and [..] sections.
		/// </summary>
		public bool IsDateFormat()
		{
			if (code == null)
				return (id >= 14 && id <= 22) || (id >= 27 && id <= 36) || (id >= 45 && id <= 47) || (id >= 50 && id <= 58);
			// Quoted literals, backslash escapes, bracketed sections, _x spacers and *x fills are
			// removed first: "[Red]0\"d\"" keeps only "0" and is not a date, while "[h]:mm" keeps
			// ":mm" and is.
			string plain = Regex.Replace(code, "\"[^\"]*\"|\\\\.|\\[[^\\]]*\\]|_.|\\*.", "");
			return !StringUtil.EqualsIgnoreCase(plain, "General") && Regex.IsMatch(plain, "[dmyhsDMYHS]");
		}
	}

	internal sealed class WorksheetException : Exception
	{
		public int Code;

		public WorksheetException(int code, string message) : base(message)
		{
			Code = code;
		}
	}

	/// <summary>
	/// Appends calculation errors, one a line, to a log file.
	/// </summary>
	internal sealed class DefaultLogger
	{
		private string file;

		public DefaultLogger(MIRORELContext context, string file)
		{
			// The path is mapped through the context once, when the logger is created.
			this.file = context.MapPath(file);
		}

		public void Log(string message)
		{
			// Each line starts with the local time in the sortable "s" form, such as
			// 2000-01-31T13:05:00.
			File.AppendAllText(file, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
		}
	}
}
