namespace MelmeTro.Support {

	/// <summary>
	/// What VCardLineReader reports for each line: the property with its value, then each of its
	/// parameters.
	/// </summary>
	internal interface IVCardConsumer {

		void ParseProperty(string name, string value);

		void SetIndexedOutput(string name, string value);
	}
}
