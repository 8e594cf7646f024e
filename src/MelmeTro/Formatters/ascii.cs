
/*
 * Returns the character code of the first character of the first argument, as decimal text.
 */
namespace MelmeTro.Formatters
{
	public class ascii: function, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='ASCII(character_expression)' desc='Returns the ASCII code value of the leftmost character of a character expression.'>"
				+ FSQLSTRING
				+ "<input name='character_expression' desc='A character expression.' req='true' />"
				+ "<output desc='The ASCII code value of the leftmost character of a character expression.' xs:type='int'/>"
				+ "</mirorel:info>";
		}

		public override string Format(string[] param)
		{
			string s;
			// A missing, null or empty first argument yields "0". Otherwise "Abc" gives "65", the
			// UTF-16 code of 'A'. Any further arguments are ignored.
			if(param.Length == 0 || param[0] == null || param[0].Length == 0)
				s = 0.ToString();
			else
			{
				char ch = param[0][0];
				s = ((int)ch).ToString();
			}
			return s;
		}
	}
}
