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
		/// The aval values come before the param values in the combined argument list; aval may be
		/// null, but param must not be.
		/// </summary>
		public string Format(string[] aval, string[] param)
		{			
			ItemList<string> args = new ItemList<string>();
			if(aval!=null && aval.Length>0)
			{
				foreach(string s in aval)
					args.Add(s);
			}
			if(param.Length > 0)
			{
				foreach(string s in param)
					args.Add(s);
			}
			string[] stringArray = new string[0];			
			stringArray = (string[]) args.ToArray(typeof(string));
			string res = Format(stringArray);
			return res;
		}
	}
}
