namespace MelmeTro.Support
{
	/// <summary>
	/// Events of an archive component: OnProgress (data is set only when streaming output),
	/// OnNameClash (change names[0] or set overwrite[0]), OnError (set ignore[0] to go on),
	/// OnBeforeItem (set skip[0] to skip it) and OnItemDone after an item.
	/// </summary>
	internal interface ArchiveCallback
	{
		void OnProgress(byte[] data, string name, long done, int percent);

		void OnNameClash(string[] names, bool[] overwrite);

		void OnError(string message, int code, int index, string file, bool[] ignore);

		void OnBeforeItem(int index, bool[] skip);

		void OnItemDone(int index);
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
