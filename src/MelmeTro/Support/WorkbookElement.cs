/*
 * An XmlElement that knows the fixed order of a workbook's child elements and reports a tag's
 * position in it, so elements can be placed by that order, with factories for its text-only and
 * attribute forms.
 */
namespace MelmeTro.Support
{
	using System;

	internal sealed class WorkbookElement : XmlElement, IXmlNode
	{
		private static string[] elementOrder = new string[]{"fileVersion", "fileSharing", "workbookPr", "workbookProtection", "bookViews", "sheets", "functionGroups", "externalReferences", "definedNames", "calcPr", "oleSize", "customWorkbookViews", "pivotCaches", "smartTagPr", "smartTagTypes", "webPublishing", "fileRecoveryPr", "webPublishObjects", "extLst"};

		public int GetOrder()
		{
			return GetOrder(Tag);
		}

		/// <summary>
		/// The position of tag in elementOrder, or -1 for an unknown tag.
		/// </summary>
		public static int GetOrder(string tag)
		{
			for (int i = 0; i < WorkbookElement.elementOrder.Length; i++)
			{
				if (WorkbookElement.elementOrder[i].Equals(tag))
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Declared with new to hide the base factory, so the result is a WorkbookElement and keeps
		/// GetOrder.
		/// </summary>
		public static new WorkbookElement CreateWithText(string tag, string text)
		{
			WorkbookElement element = new WorkbookElement();
			element.Tag = tag;
			element.Text = text;
			return element;
		}

		/// <summary>
		/// A non-null attribute list makes ToXml write a tag from Tag and the attributes instead of
		/// returning Text.
		/// </summary>
		public static WorkbookElement CreateEmptyElement(string tag)
		{
			WorkbookElement element = new WorkbookElement();
			element.Tag = tag;
			element.Attributes = new ItemList<XmlAttribute>();
			return element;
		}
	}
}
