/*
 * Implements RAND over one shared Random. Without a seed a call continues the current sequence.
 * With a seed the call replaces the generator, so later unseeded calls continue that seed's
 * repeatable sequence.
 */
using System;

namespace MelmeTro.Formatters
{
	public class rand2: SingleValueFormatter, MIRORELFormatter
	{
		public string Info()
		{
			return "<mirorel:info title='RAND ( [ seed ] )' desc='Returns a pseudo-random float value from 0 through 1, exclusive; the optional integer seed starts a repeatable sequence.'>"
				+ FSQLMATH
				+ "<output desc='A value from 0 up to but not including 1.' xs:type='double'/>"
				+ "</mirorel:info>";
		}

		/// <summary>
		/// The field is static, so every rand2 instance draws from and reseeds the same generator.
		/// </summary>
		private static Random random = new Random();

		public rand2() : base("RAND", 0)
		{
		}

		protected override string FormatValue(string value, string[] param)
		{
			if(value != null)
				random = new Random(NumericArguments.Int("RAND", value));
			return random.NextDouble().ToString();
		}
	}
}
