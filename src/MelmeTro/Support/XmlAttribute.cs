/*
 * Holds one attribute and renders it as Name="Value", with Value written as given.
 */
namespace MelmeTro.Support
{
	using MelmeTro.ExcelOps.calc;

	internal sealed class XmlAttribute
	{
		internal string Name;
		internal string Value;

		public override string ToString()
		{
			return this.Name + "=\"" + this.Value + "\"";
		}
	}
}
