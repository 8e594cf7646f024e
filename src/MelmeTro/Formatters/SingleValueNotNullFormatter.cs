using System;

namespace MelmeTro.Formatters
{
	/// <summary>
	/// A formatter whose Info() declares only the parameters that follow the value it formats; the
	/// value is required, and a null value gives null, as SQL functions do.
	/// </summary>
	public abstract class SingleValueNotNullFormatter: function
	{
		private string name;
		private int min;
		private int max;

		/// <summary>min and max count the parameters after the value.</summary>
		protected SingleValueNotNullFormatter(string name, int min, int max)
		{
			this.name = name;
			this.min = min;
			this.max = max;
		}

		public override string Format(string[] param)
		{
			NumericArguments.Count(name, param, min + 1, max + 1);
			if(param[0] == null)
				return null;
			string[] rest = new string[param.Length - 1];
			Array.Copy(param, 1, rest, 0, rest.Length);
			return FormatValue(param[0], rest);
		}

		protected abstract string FormatValue(string value, string[] param);
	}
}
