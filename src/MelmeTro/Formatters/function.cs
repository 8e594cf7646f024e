using MelmeTro.Support;

namespace MelmeTro.Formatters
{ 
	public abstract class function
	{
		public static string FSQLSTRING = "<ns prefix=SqlString         name=http://formatters.example/formatters/string />";
		public static string FSQLDATE = "<ns prefix=SqlDate         name=http://formatters.example/formatters/string />";
		public static string FSQLMATH = "<ns prefix=SqlMath        name=http://formatters.example/formatters/string />";
		public abstract string Format(string[] param);

		/// <summary>
		/// The values come before the param values in the combined argument list; values may be
		/// null, but param must not be.
		/// </summary>
		public string Format(string[] values, string[] param)
		{			
			ItemList<string> args = new ItemList<string>();
			if(values!=null && values.Length>0)
			{
				foreach(string s in values)
					args.Add(s);
			}
			if(param.Length > 0)
			{
				foreach(string s in param)
					args.Add(s);
			}
			string[] arguments = new string[0];			
			arguments = (string[]) args.ToArray(typeof(string));
			return Format(arguments);
		}
	}
}
