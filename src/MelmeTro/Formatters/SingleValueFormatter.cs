using System;

namespace MelmeTro.Formatters
{
	/// <summary>
	/// A formatter whose Info() declares only the parameters that follow the value it formats; the
	/// value itself is optional and may be null.
	/// </summary>
	public abstract class SingleValueFormatter: function
	{
		private string name;
		private int max;

		/// <summary>max counts the parameters after the value.</summary>
		protected SingleValueFormatter(string name, int max)
		{
			this.name = name;
			this.max = max;
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count(name, param, 0, max + 1);
			string[] rest = new string[Math.Max(param.Length - 1, 0)];
			Array.Copy(param, param.Length - rest.Length, rest, 0, rest.Length);
			return FormatValue(param.Length > 0 ? param[0] : null, rest);
		}

		protected abstract string FormatValue(string value, string[] param);
	}
}
