namespace MelmeTro.Support
{
	/// <summary>
	/// Events of an archive component: i progress (data is set only when streaming output), Mf
	/// a name clash (change names[0] or set overwrite[0]), x an error (set ignore[0] to go on), MB
	/// before an item (set skip[0] to skip it) and fn after an item.
	/// </summary>
	internal interface ArchiveCallback
	{
		void i(byte[] data, string name, long done, int percent);

		void Mf(string[] names, bool[] overwrite);

		void x(string message, int code, int index, string file, bool[] ignore);

		void MB(int index, bool[] skip);

		void fn(int index);
	}

	/// <summary>
	/// An owner that can be asked for a password: an empty values[0] gives up.
	/// </summary>
	internal interface IArchiveOwner : ArchiveCallback
	{
		void RequestPassword(int index, string[] values);
	}

	internal interface IDataSink
	{
		void OnDataWritten(byte[] buffer, int offset, int count);
	}

	internal interface IStreamSink
	{
		void SetSink(IDataSink value);
	}
}
