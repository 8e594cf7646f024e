/*
 * Wraps a formatter object as a column formatter. The wrapped formatter does all formatting. At
 * construction, its self-description string is parsed once to set the output type and the allowed
 * argument counts.
 */
using System;
using SNUtils = MelmeTro.MIRORELUtils;

namespace MelmeTro.Support
{
    /// <summary>
    /// Used to handle expression-formatted output columns.
    /// </summary>
	internal class ColumnFormatter : BaseFormatter
	{
        protected internal MelmeTro.MIRORELFormatter Formatter;
		public ColumnFormatter(string name, MelmeTro.MIRORELFormatter formatter) : base(name)
		{
			this.Formatter = formatter;
			base.Name = name;
			this.LoadDescriptor();
		}

		public override string Format(MelmeTro.MIRORELItem item, IdentityFunction function, string[] values, string[] parameters)
		{
            return this.Formatter.Format(values, parameters);
		}

		private void LoadDescriptor()
		{
            OperationDescriptor descriptor = new OperationDescriptor(NameValidator.GetName(this.Formatter));
            descriptor.Parse(this.Formatter.Info());
			// Type defaults to "string" unless the first declared output gives a non-empty type.
			this._type = "string";
            StringList outputs = descriptor.GetOutputs();
            if (outputs.Size() > 0)
			{
            	ParamInfo output = (ParamInfo) outputs.Get(0);
				if (output.Type != null && output.Type.Length > 0)
				{
					this._type = output.Type;
				}
			}


			StringList inputs = descriptor.GetInputs();
			// _maxOccurs starts as the number of declared inputs and _minOccurs counts the
			// required ones; for example, three inputs with one required give 3 and 1.
			this._maxOccurs = inputs.Size();
			_minOccurs = 0;
			bool acceptsAny = false;
			for (int k = 0; k < inputs.Size(); k++)
			{
				ParamInfo input = (ParamInfo) inputs.Get(k);
				if (input.Required)
				{
					this._minOccurs++;
				}

				if (input.Name.Equals("*"))
				{
					acceptsAny = true;
				}
			}

			// Single-value formatters take one more argument than they declare, and the not-null
			// variant also makes it required, so 3 and 1 become 4 and 2.
			if (this.Formatter is MelmeTro.Formatters.SingleValueFormatter)
			{
				this._maxOccurs++;
			}
			else if (this.Formatter is MelmeTro.Formatters.SingleValueNotNullFormatter)
			{
				this._maxOccurs++;
				this._minOccurs++;
			}

			// A "*" input means any count, so the cap becomes 255, overriding the adjustments
			// above.
			if (acceptsAny)
			{
				this._maxOccurs = 255;
			}
		}
	}
}
