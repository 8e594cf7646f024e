/*
 * Loads, extracts, builds, appends to and prunes a zip-style archive on top of FileListArchive.
 * Initialize reads the archive from FallbackStream, in-memory bytes or ArchivePath into Items
 * through PopulateItems, so item i matches entry i of archiveReader; Prepare, PrepareItem,
 * WriteItem and CompleteOperation then drive extraction against that reader. Compress writes the
 * selected items through UpdateEntry and CreateEntry into a newly built EntryWriter. Save appends
 * items to an existing file through a StreamingArchiveWriter, and DeleteEntries has the reader
 * drop matching entries. OperationState is set to 2 while writing and returned to 1 or 0
 * afterwards, and busy checks guard the public operations.
 */
using System;
using System.IO;

namespace MelmeTro.Support
{

	/// <summary>
	/// Items, ArchivePath, Callback, BytesDone and OperationState come from the base class; this
	/// class adds the archive-wide options below and the reader/writer that acts on the archive.
	/// </summary>
	internal sealed class ArchiveFile : FileListArchive, IDataSink
	{
		/// <summary>
		/// Current reader/writer over the archive. Initialize replaces it, Save swaps in a
		/// StreamingArchiveWriter, and CloseReader, Prepare and CompleteOperation act on whichever
		/// instance is held here.
		/// </summary>
		protected internal ArchiveWriter archiveReader;

		protected internal string Comment = "";

		/// <summary>
		/// In-memory archive bytes. When they are non-empty, Initialize reads from them instead of
		/// ArchivePath, and Save and DeleteEntries refuse to run; SetArchivePath clears them.
		/// </summary>
		private byte[] archiveData = null;
		internal bool textMode = false;

		/// <summary>
		/// Lets Compress encrypt while writing to a stream or to the progress event; without it, a
		/// password combined with stream output raises error 106.
		/// </summary>
		internal bool streamingEncryption = false;

		internal bool uniqueAesKeys = false;

		/// <summary>
		/// Passed to every ArchiveWriter that Initialize creates.
		/// </summary>
		private bool ignoreVersion = false;
		/// <summary>
		/// When set, encrypted entries with key strength 0 are flagged with SetUseModifiedByte
		/// instead of getting a CRC computed up front.
		/// </summary>
		private bool useFileModifiedByte = false;
		private bool inheritPermissions = false;

		/// <summary>
		/// Archive-wide password. When it is non-empty it overrides each item's password,
		/// unique-key flag and key strength in CreateEntry; SetArchivePassword maps null to an
		/// empty string.
		/// </summary>
		private string password = "";

		/// <summary>
		/// Used only together with the archive-wide password; 0 selects the CRC path in
		/// CreateEntry.
		/// </summary>
		private int keyStrength = 0;

		private long startingOffset = 0;

		/// <summary>
		/// Values 0, 1 and 2 select both the encoder in CreateEncoder and the header method in
		/// CreateEntry (0 gives 8, 1 gives 98, 2 gives 12). Any other value gets a stored encoder
		/// and no SetMethod call.
		/// </summary>
		private int compressionMethod = 0;

		/// <summary>
		/// This and the model order below are passed only to the encoder for method 1.
		/// </summary>
		private int subAllocSize = 64;

		private int maxModelOrder = 16;

		/// <summary>
		/// Passed to ModelEncoder for method 2; it can be read and set only through the BlockSize
		/// property.
		/// </summary>
		private int blockSize = 9;

		/// <summary>
		/// An owner that isn't an IArchiveOwner is ignored and Callback keeps the base class's
		/// value.
		/// </summary>
		public ArchiveFile(object owner, object options) : base(options)
		{
			if(owner is IArchiveOwner)
			{
				Callback = (IArchiveOwner)owner;
			}
		}

		/// <summary>
		/// Progress hook for the EncryptedStream that Compress builds when output goes to the
		/// progress event. Each written chunk is forwarded along with the archive path and the
		/// running BytesDone.
		/// </summary>
		public void OnDataWritten(byte[] buffer, int offset, int count)
		{
			ReportProgress(buffer, count, ArchivePath, BytesDone);
		}

		// start offset
		public void SetStreamOffset(long value)
		{
			startingOffset = value;
		}

		public long GetStreamOffset()
		{
			return startingOffset;
		}

		public bool GetInheritPermissions()
		{
			return inheritPermissions;
		}

		public void SetInheritPermissions(bool value)
		{
			inheritPermissions = value;
		}

		internal bool IsAbortRequested()
		{
			return AbortRequested;
		}

		public void SetArchivePassword(string value)
		{
			password = value;
			if(password == null)
			{
				password = EmptyStrings.Empty;
			}
			// Only items already in the list get the password. Items added later keep their own,
			// but CreateEntry still lets a non-empty archive password win.
			int index = 0;
			while(index < Items.Size())
			{
				Items.Get(index).SetPassword(password);
				index++;
			}
		}

		public int GetCompressionMethod()
		{
			return compressionMethod;
		}

		public void SetCompressionMethod(int value)
		{
			compressionMethod = value;
		}

		public int GetSubAllocSize()
		{
			return subAllocSize;
		}

		public void SetSubAllocSize(int value)
		{
			subAllocSize = value;
		}

		public int GetMaxModelOrder()
		{
			return maxModelOrder;
		}

		public void SetMaxModelOrder(int value)
		{
			maxModelOrder = value;
		}

		public void SetKeyStrength(int value)
		{
			keyStrength = value;
		}

		public string GetComment()
		{
			return Comment;
		}

		public void SetComment(string value)
		{
			if(value == null)
			{
				value = "";
			}
			Comment = value;
		}

		public ArchiveItemList GetEntries()
		{
			return Items;
		}

		protected internal override void AddItem()
		{
			Items.Add(new ArchiveEntry());
		}

		/// <summary>
		/// Converts a password to bytes for the reader. An empty password gives a zero-length
		/// array, and TextEncodingName, when set, picks the encoding.
		/// </summary>
		private byte[] GetPasswordBytes(string value)
		{
			if(value.Equals(""))
			{
				return new byte[0];
			}
			else
			{
				if(TextEncodingName.Equals(""))
				{
					return PasswordUtil.ToBytes(value);
				}
				else
				{
					return PasswordUtil.ToBytes(value, TextEncodingName);
				}
			}
		}

		public void SetTextMode(bool value)
		{
			textMode = value;
		}

		public bool GetTextMode()
		{
			return textMode;
		}

		public void SetStreamingEncryption(bool value)
		{
			streamingEncryption = value;
		}

		public bool GetStreamingEncryption()
		{
			return streamingEncryption;
		}

		/// <summary>
		/// Like SetArchivePassword, this copies the flag only onto items that already exist.
		/// </summary>
		public void SetUniqueAesKeys(bool value)
		{
			uniqueAesKeys = value;
			int index = 0;
			while(index < Items.Size())
			{
				Items.Get(index).SetUniqueAesKeys(value);
				index++;
			}
		}

		public bool GetUniqueAesKeys()
		{
			return uniqueAesKeys;
		}

		public override void SetArchivePath(string value)
		{
			base.SetArchivePath(value);
			// Dropping the in-memory bytes makes the next Initialize read from the new path.
			archiveData = null;
		}

		/// <summary>
		/// Named-property dispatcher. For a query, each recognised name returns its current value
		/// as text; for a set, it applies the value and falls through to return an empty string.
		/// Unrecognised names go to the base class. Example: querying "BlockSize" with the default
		/// value returns "9".
		/// </summary>
		protected internal override string HandleProperty(PropertySet property)
		{
			if(property.Matches("StartingOffset"))
			{
				if(property.IsQuery())
				{
					return GetStreamOffset().ToString();
				}
				else
				{
					SetStreamOffset(property.GetLong());
				}
			}
			else
			{
				if(property.Matches("markastext"))
				{
					if(property.IsQuery())
					{
						return GetTextMode().ToString();
					}
					else
					{
						SetTextMode(property.GetBool());
					}
				}
				else
				{
					// This name reads and writes the base class's stream-output flag, which makes
					// Compress route output through OnDataWritten.
					if(property.Matches("writetoprogressevent"))
					{
						if(property.IsQuery())
						{
							return IsStreamOutput().ToString();
						}
						else
						{
							SetStreamOutput(property.GetBool());
						}
					}
					else
					{
						if(property.Matches("enablestreamingencryption"))
						{
							if(property.IsQuery())
							{
								return GetStreamingEncryption().ToString();
							}
							else
							{
								SetStreamingEncryption(property.GetBool());
							}
						}
						else
						{
							if(property.Matches("aesgenerateuniquekeys"))
							{
								if(property.IsQuery())
								{
									return GetUniqueAesKeys().ToString();
								}
								else
								{
									SetUniqueAesKeys(property.GetBool());
								}
							}
							else
							{
								if(property.Matches("ignoreversion"))
								{
									if(property.IsQuery())
									{
										return ignoreVersion.ToString();
									}
									else
									{
										ignoreVersion = property.GetBool();
									}
								}
								else
								{
									if(property.Matches("Files.CompressionLevel"))
									{
										// Per-item options check the index only for queries (one past
										// the item count gives ""); a set with an index past the item
										// count reaches Get unchecked.
										if(property.IsQuery() && property.GetIndex() < Items.Size())
										{
											return ((ArchiveEntry)Items.Get(property.GetIndex())).GetCompressionLevel().ToString();
										}
										else if(!property.IsQuery())
										{
											((ArchiveEntry)Items.Get(property.GetIndex())).SetCompressionLevel(property.GetInt());
										}
									}
									else
									{
										// A query returns at most the first 8 salt bytes as hex. A
										// set parses the hex and pads it to 8 bytes, so "A1B2"
										// becomes an 8-byte custom salt.
										if(property.Matches("Files.Salt"))
										{
											if(property.IsQuery() && property.GetIndex() < Items.Size())
											{
												byte[] salt = ((ArchiveEntry)Items.Get(property.GetIndex())).GetSalt();
												return PasswordUtil.ToHex(PasswordUtil.Truncate(8, salt));
											}
											else if(!property.IsQuery())
											{
												byte[] salt = PasswordUtil.PadTo(8, PasswordUtil.FromHex(property.GetString()));
												((ArchiveEntry)Items.Get(property.GetIndex())).SetCustomSalt(salt);
											}
										}
										else
										{
											if(property.Matches("UseFileModifiedByte"))
											{
												if(property.IsQuery())
												{
													return useFileModifiedByte.ToString();
												}
												else
												{
													useFileModifiedByte = property.GetBool();
												}
											}
											else
											{
												if(property.Matches("InheritPermissions"))
												{
													if(property.IsQuery())
													{
														return inheritPermissions.ToString();
													}
													else
													{
														inheritPermissions = property.GetBool();
													}
												}
												else
												{
													if(property.Matches("CompressionMethod"))
													{
														if(property.IsQuery())
														{
															return GetCompressionMethod().ToString();
														}
														else
														{
															SetCompressionMethod(property.GetInt());
														}
													}
													else
													{
														if(property.Matches("SubAllocSize"))
														{
															if(property.IsQuery())
															{
																return GetSubAllocSize().ToString();
															}
															else
															{
																SetSubAllocSize(property.GetInt());
															}
														}
														else
														{
															if(property.Matches("MaximumModelOrder"))
															{
																if(property.IsQuery())
																{
																	return GetMaxModelOrder().ToString();
																}
																else
																{
																	SetMaxModelOrder(property.GetInt());
																}
															}
															else
															{
																if(property.Matches("BlockSize"))
																{
																	if(property.IsQuery())
																	{
																		return blockSize.ToString();
																	}
																	else
																	{
																		blockSize = property.GetInt();
																	}
																}
																else
																{
																	return base.HandleProperty(property);
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// Reached after every successful set; queries have already returned.
			return EmptyStrings.Empty;
		}

		/// <summary>
		/// Returns the CRC-32 of the whole input, read in BufferSize chunks until Read returns -1.
		/// A file path is opened and closed here. A supplied stream is read to its end and then
		/// given to Seek with the negated total, for example -10,000 after 10,000 bytes, and a
		/// stream that reports it cannot seek raises error 106.
		/// </summary>
		private long ComputeCrc(string filePath, DataStream stream)
		{
			if (stream == null)
			{
				FileReader reader = new FileReader(filePath);

				byte[] buffer = new byte[ArchiveBase.BufferSize];
				int read = 0;
				Crc32 crc = new Crc32();
				while ((read = reader.Read(buffer, 0, ArchiveBase.BufferSize)) != -1)
				{
					crc.Update(buffer, 0, read);
				}

				reader.Close();

				return crc.GetValue();
			}
			else
			{
				long total = 0;
				byte[] buffer = new byte[ArchiveBase.BufferSize];
				int read = 0;
				Crc32 crc = new Crc32();
				while ((read = stream.Read(buffer, 0, ArchiveBase.BufferSize)) != -1)
				{
					total += read;
					crc.Update(buffer, 0, read);
				}

				long position = stream.Seek(-total);
				if (stream.CanSeek() == false)
				{
					throw new ArchiveException(106, "The input stream does not support seeking. Please use a stream that supports seeking.");
				}

				return crc.GetValue();
			}
		}

		/// <summary>
		/// Writes one entry header and its data to output and returns the header, or returns null
		/// if an abort stopped the copy. Directories become stored, zero-size entries with no data.
		/// For files, the level, method, encryption and Zip64 flag are all set before BeginEntry
		/// receives the header; data is then copied in BufferSize chunks and closed with EndEntry.
		/// </summary>
		public EntryHeader CreateEntry(string archiveName, string filePath, int attributes, string comment, DataStream stream, long modified, EntryWriter output, int strength, string itemPassword, bool uniqueKeys, int level, byte[] salt)
		{
			// Per-chunk progress is reported here only for PlainStream and StreamingArchiveWriter
			// outputs, which are Compress's non-stream file output and Save's writer.
			bool reportProgress = (output is PlainStream || output is StreamingArchiveWriter);
			EntryHeader header = new EntryHeader(archiveName);
			byte[] buffer;
			int read;
			// Streamed input carries its own modified time, while file input takes the file's own
			// time.
			if(stream != null)
			{
				header.SetLastModified(modified);
			}
			else
			{
				header.SetLastModified(new FilePath(filePath).LastModified());
			}
			header.SetExternalAttributes(attributes);
			header.SetComment(comment);

			header.SetTextMode(GetTextMode());
			if(IsDirectory(filePath))
			{
				// special case for directory entries
				header.SetMethod(0);
				header.SetVersionNeeded(10);
				header.SetCompressedSize(0);
				header.SetSize(0);
				output.BeginEntry(header);
			}
			else
			{
				// A negative per-item level means the component-wide CompressionLevel is used.
				// Level 0 always stores the data (method 0, version 10), whatever
				// compressionMethod says.
				if(level < 0)
				{
					level = CompressionLevel;
				}
				header.SetCompressionLevel(level);
				if(level == 0)
				{
					header.SetMethod(0);
					header.SetVersionNeeded(10);
				}
				else
				{
					// Only method 8 passes the level to output; the other methods record just
					// their number. Example: level 6 with compressionMethod 0 gives method 8 and
					// output.SetLevel(6).
					switch(compressionMethod)
					{
						case 0 :
							header.SetMethod(8);
							output.SetLevel(level);
							break;
						case 1 :
							header.SetMethod(98);
							break;
						case 2 :
							header.SetMethod(12);
							break;
						default :
							break;
					}
				}

				// Either password turns encryption on. When the archive password is set, it wins
				// for the password, the unique-key flag and the key strength; otherwise the item's
				// values are used. Example: archive password "" and item password "pw" with
				// strength 0 encrypts with "pw" and, unless useFileModifiedByte is set, computes
				// the CRC first.
				if(!password.Equals("") || !itemPassword.Equals(""))
				{
					header.SetTextEncoding(TextEncodingName);

					header.SetPassword(password.Equals("") ? itemPassword : password);

					header.SetEncrypted(true);
					header.SetUniqueAesKeys(password.Equals("")? uniqueKeys : uniqueAesKeys);
					header.SetSalt(salt);

					strength = password.Equals("")? strength : keyStrength;
					// With strength 0, the header gets either the input's CRC, found by a full
					// extra read before BeginEntry, or the modified-byte flag. A non-zero strength
					// is stored instead.
					if(strength == 0)
					{
						if(!useFileModifiedByte)
						{
							header.SetCrc(ComputeCrc(filePath, stream));
						}
						else
						{
							header.SetUseModifiedByte(true);
						}
					}
					else
					{
						header.SetKeyStrength(strength);
					}
				}

				// Zip64 is set when a supplied stream's length exceeds Zip64Limits.MaxSize;
				// otherwise the size of the file at filePath is checked.
				if(stream != null && stream.GetLength() > Zip64Limits.MaxSize)
				{
					header.SetZip64(true);
				}
				else
				{
					if(new FilePath(filePath).Length() > Zip64Limits.MaxSize)
					{
						header.SetZip64(true);
					}
				}

				output.BeginEntry(header);

				// File input is opened only now, after the header has been written.
				if(stream == null)
				{
					stream = new FileReader(filePath);
				}
				buffer = new byte[ArchiveBase.BufferSize];
				read = 0;
				try
				{
					// The loop stops at end of input or as soon as AbortRequested is set. The
					// input is closed in either case, even if a write throws.
					while ((read = stream.Read(buffer, 0, ArchiveBase.BufferSize)) != -1 && AbortRequested == false)
					{
						BytesDone += read;
						if(reportProgress)
						{
							ReportProgress(null, 0, ArchivePath, BytesDone);
						}

						output.Write(buffer, 0, read);
						UpdateProgress(0);
					}
				}
				finally
				{
					stream.Close();
				}

				// An aborted entry gets no EndEntry and the caller receives null; UpdateEntry
				// checks AbortRequested before it uses the header.
				if(AbortRequested == true)
				{
					return null;
				}

				output.EndEntry();
			}

			return header;
		}

		/// <summary>
		/// Writes item index during Compress. The skip flag starts from CheckInputFile, and the
		/// owner may change it through QueryItemAction, with a one-element array carrying it back.
		/// After writing, the header's CRC and sizes are copied onto the item.
		/// </summary>
		protected internal void UpdateEntry(int index, EntryWriter output)
		{
			bool[] skip = new bool[1];
			skip[0] = CheckInputFile(Items.Get(index).GetFilePath(), index);
			QueryItemAction(index, skip);

			if(skip[0])
			{
				return;
			}

			// Directory attributes are refreshed from the file system only for path-based items;
			// stream items keep the attributes they already have.
			if(Items.Get(index).GetStream() == null && IsDirectory(Items.Get(index).GetFilePath()))
			{
				int flags = GetAttributeFlags(new FilePath(Items.Get(index).GetFilePath()), true);

				Items.Get(index).SetAttributeFlags(flags);
			}

			int attributes = Items.Get(index).GetExternalAttributes();
			// The DOS-time value is used only for stream items, because CreateEntry takes a file
			// item's time from the file.
			EntryHeader header = CreateEntry(Items.Get(index).GetArchiveName(), Items.Get(index).GetFilePath(), attributes, Items.Get(index).GetComment(), Items.Get(index).GetStream(), DateTimeConverter.ToDosTime(Items.Get(index).GetModified()), output, Items.Get(index).GetKeyStrength(), Items.Get(index).GetPassword(), Items.Get(index).GetUniqueAesKeys(), Items.Get(index).GetCompressionLevel(), Items.Get(index).GetSalt());

			// Returning here, before the copy-back, avoids using the null header that CreateEntry
			// returns on abort.
			if(AbortRequested == true)
			{
				return;
			}

			Items.Get(index).SetCrc(header.GetCrc());
			Items.Get(index).SetCompressedSize(header.GetCompressedSize());
			Items.Get(index).SetSize(header.GetSize());

			NotifyItemCompleted(index);
		}

		/// <summary>
		/// Returns true when an item already has exactly this archive name.
		/// </summary>
		public bool HasEntry(string name)
		{
			// Linear, case-sensitive search over the item list. Save calls it on a temporary
			// instance loaded with the archive's current entries.
			int index = 0;
			while(index < Items.Size())
			{
				if(Items.Get(index).GetArchiveName().Equals(name))
				{
					return true;
				}
				index++;
			}
			return false;
		}

		/// <summary>
		/// Appends the items to the existing archive file named by ArchivePath. It requires that
		/// the component is not busy, that there are no in-memory bytes and no FallbackStream, and
		/// that the path is non-empty and the file exists; each failure raises through ThrowError.
		/// A temporary ArchiveFile loaded from the file supplies the names already present,
		/// QueryFileNames settles name clashes, and replaced entries are removed first. The
		/// selected items are then written, and the archive is finished or discarded.
		/// </summary>
		public void Save()
		{
			if(IsBusy())
			{
				ThrowError(125, "Component is busy.");
			}

			if(archiveData != null && archiveData.Length != 0)
			{
				ThrowError(121, "Append not supported for in-memory archives.");
			}
			else
			{
				if(FallbackStream != null)
				{
					ThrowError(121, "Append not supported for streamed archives.");
				}
				else
				{
					if(ArchivePath.Equals(""))
					{
						ThrowError(121, "Append not supported for in-memory archives.");
					}
					else
					{
						if(new FilePath(ArchivePath).Exists() == false)
						{
							ThrowError(119, "A valid archive filename must be specified.");
						}
					}
				}
			}

			bool completed = false;
			try
			{
				// The temporary instance mirrors the on-disk entries for HasEntry and is passed to
				// RemoveEntries; it shares Callback with this instance.
				ArchiveFile temp = new ArchiveFile(Callback, new object());
				temp.SetInheritPermissions(GetInheritPermissions());
				temp.SetRecurseSubdirectories(base.GetRecurseSubdirectories());
				temp.SetArchivePath(GetArchivePath());

				if(IsBusy())
				{
					ThrowError(125, "Component is busy.");
				}

				// Both branches open a StreamingArchiveWriter on the path and load the temporary
				// item list from it; only the second branch also sets OperationState to 1.
				if(OperationState == 1 && archiveReader.CanAppend() == false)
				{
					archiveReader = new StreamingArchiveWriter(ArchivePath, CreateEncoder(), TextEncodingName, Callback);
					temp.PopulateItems(archiveReader);
				}
				else
				{
					OperationState = 1;

					archiveReader = new StreamingArchiveWriter(ArchivePath, CreateEncoder(), TextEncodingName, Callback);
					temp.PopulateItems(archiveReader);
				}

				// selected is indexed by item and replaced by archive entry, so RemoveEntries can
				// be told which existing entries to drop.
				bool[] selected = new bool[Items.Size()];
				bool[] replaced = new bool[archiveReader.EntryCount];
				bool hasReplaced = false;
				int selectedCount = 0;

				for (int index = 0; index < Items.Size(); index++)
				{
					selected[index] = false;

					if(ShouldSkipItem(index))
					{
						continue;
					}

					ArchiveItem item = Items.Get(index);

					// Items whose input fails CheckInputFile are skipped without an error report.
					if(CheckInputFile(item.GetFilePath(), index))
					{
						continue;
					}

					bool add = false;

					if(temp.HasEntry(item.GetArchiveName()) == false)
					{
						// file does not exist in the archive (we are checking the temp archive here)
						add = true;
					}
					else
					{
						string name = item.GetArchiveName();
						string[] names = new string[1];
						names[0] = name;

						bool[] overwrite = new bool[1];
						overwrite[0] = OverwriteFiles;

						// The owner can rename the item or change the overwrite flag, which starts
						// from OverwriteFiles. Example: if "a.txt" is already archived, with
						// overwrite false and no rename it is rejected with error 133; renamed to
						// "a2.txt" it is added under the new name; with overwrite true, the
						// archive entry named "a.txt" is marked for removal.
						QueryFileNames(names, overwrite);

						bool renamed = !name.Equals(names[0]);
						bool overwriteEntry = overwrite[0];

						if (!overwriteEntry && !renamed)
						{
							add = false;
						}
						else
						{
							if(renamed)
							{
								add = true;
								item.SetArchiveName(names[0]);
							}
							else
							{
								// overwrite target entry (in archive)
								add = true;

								// Only the first entry with that name is marked, because the loop
								// breaks on a match.
								for(int entry = 0; entry < archiveReader.EntryCount; ++entry)
								{
									if( name.Equals(archiveReader.GetEntry(entry).GetName()))
									{
										replaced[entry] = true;
										break;
									}
								}

								hasReplaced = true;
							}
						}
					}

					if(add == false)
					{
						// file already exists
						ReportError("File already exists in the archive.", 133, index, item.GetArchiveName());
						continue;
					}

					selected[index] = true;

					selectedCount++;
				}

				// Replaced entries are removed in a separate pass, and the writer is then closed
				// and reopened so the append works on the rewritten file.
				if(hasReplaced == true)
				{
					OperationState = 2;

					archiveReader.RemoveEntries(replaced, temp);

					CloseReader();

					archiveReader = new StreamingArchiveWriter(ArchivePath, CreateEncoder(), TextEncodingName, Callback);
					OperationState = 1;
				}

				if(selectedCount > 0)
				{
					// add archived files

					((StreamingArchiveWriter)archiveReader).SetComment(GetComment());

					// Zip64 is switched on when the existing file size plus TotalBytes would
					// exceed Zip64Limits.MaxSize, or when there are many items.
					if(new FilePath(ArchivePath).Length() + TotalBytes > Zip64Limits.MaxSize)
					{
						((StreamingArchiveWriter)archiveReader).SetZip64(true);
					}

					if(Items.Size() + Items.Size() > 65534)
					{
						((StreamingArchiveWriter)archiveReader).SetZip64(true);
					}

					OperationState = 2;

					for (int index = 0; index < Items.Size(); index++)
					{
						if(selected[index] == false)
						{
							continue;
						}

						bool[] skip = new bool[1];

						// The owner gets a last chance to skip each selected item before it is
						// written.
						QueryItemAction(index, skip);
						if(skip[0])
						{
							continue;
						}

						ArchiveItem item = Items.Get(index);
						int attributes = item.GetExternalAttributes();

						// Appended entries get an empty entry comment, while Compress passes each
						// item's own comment.
						CreateEntry(item.GetArchiveName(), item.GetFilePath(), attributes, "", item.GetStream(), DateTimeConverter.ToDosTime(item.GetModified()), (StreamingArchiveWriter)archiveReader, item.GetKeyStrength(), item.GetPassword(), item.GetUniqueAesKeys(), item.GetCompressionLevel(), item.GetSalt());

						if(AbortRequested == false)
						{
							NotifyItemCompleted(index);
						}
					}

					// An abort discards the partial append instead of finishing the archive.
					if(AbortRequested)
					{
						((StreamingArchiveWriter)archiveReader).Discard();
					}
					else
					{
						((StreamingArchiveWriter)archiveReader).Finish();
					}
				}

				CloseReader();

				// Marks success, so the finally block does not close the reader a second time.
				completed = true;

				OperationState = 0;

				// After a successful append, the item list is reloaded from the file.
				if(AbortRequested == false)
				{
					Initialize();
				}

				AbortRequested = false;
			}
			catch (System.IO.IOException error)
			{
				HandleException(error);
			}
			finally
			{
				// A state of 1, which Initialize leaves after a reload, stays in place; any other
				// state returns to 0.
				if(OperationState != 1)
				{
					OperationState = 0;
				}

				// On failure, including exceptions that are not IOExceptions and still propagate,
				// the reader is closed here, and a close error goes to HandleException.
				if(!completed)
				{
					try
					{
						CloseReader();
					}
					catch(System.IO.IOException closeError)
					{
						HandleException(closeError);
					}
				}
			}
		}

		/// <summary>
		/// Removes entries matching pattern, except those that also match the ExcludedFiles pattern
		/// list, and then reloads the items.
		/// </summary>
		public void DeleteEntries(string pattern)
		{
			if(IsBusy())
			{
				ThrowError(125, "Component is busy.");
			}

			if(archiveData != null && archiveData.Length != 0)
			{
				ThrowError(122, "Delete not supported for in-memory archives.");
			}

			try
			{
				// Items are reloaded first so that marked[i] lines up with entry i of the freshly
				// loaded reader.
				Initialize();

				archiveReader.OpenRead();

				OperationState = 2;
				bool[] marked = new bool[Items.Size()];
				for (int index = 0; index < Items.Size(); index++)
				{
					// An item is removed only when its name matches pattern and does not match
					// ExcludedFiles, so a name that matches both is kept.
					marked[index] = MatchesPatternList(Items.Get(index).GetArchiveName(), pattern, false) && !MatchesPatternList(Items.Get(index).GetArchiveName(), ExcludedFiles, false);
				}

				archiveReader.RemoveEntries(marked, this);

				OperationState = 1;

				// Reloading afterwards makes Items reflect the archive after the removal.
				if(AbortRequested == false)
				{
					Initialize();
				}

				AbortRequested = false;
			}
			catch(System.IO.IOException error)
			{
				// On failure, the operation state is reset before the error is handled.
				ResetOperation();
				HandleException(error);
			}
		}

		/// <summary>
		/// Encoder for appended data; it passes the model order and suballocation size to
		/// DeflateEncoder.
		/// </summary>
		public StreamCodec CreateEncoder()
		{
			// A new encoder is built on each call. Method 2 gets a ModelEncoder with blockSize (9
			// by default), and unknown method values fall back to StoredEncoder.
			switch(compressionMethod)
			{
				case 0 :
					return new StoredEncoder();
				case 1 :
					return new DeflateEncoder(GetMaxModelOrder(), GetSubAllocSize());
				case 2 :
					return new ModelEncoder(blockSize);
				default :
					return new StoredEncoder();
			}
		}

		/// <summary>
		/// Builds an archive from the selected items. The output is chosen in this order: a
		/// caller's OutputStream, with OnDataWritten attached when StreamOutput is on; then a
		/// null-stream EncryptedStream when StreamOutput is on and there is no path; then a
		/// FileWriter on the path for StreamOutput; otherwise a read-write PlainStream on the path.
		/// After an abort, the archive file is deleted and the component reset.
		/// </summary>
		public override void Compress()
		{
			EntryWriter output = null;
			FilePath archiveFile = null;
			StreamCodec encoder;

			try
			{
				// When ValidateOutput returns false, the call ends without changing state.
				if(ValidateOutput())
				{
					OperationState = 2;
					if(ArchivePath.Equals(""))
					{
						archiveFile = null;
					}
					else
					{
						archiveFile = new FilePath(ArchivePath);
					}

					encoder = CreateEncoder();
					if(StreamOutput && OutputStream != null)
					{
						output = new EncryptedStream(OutputStream, encoder, TextEncodingName, (IDataSink)this);
					}
					else
					{
						if(OutputStream != null)
						{
							output = new EncryptedStream(OutputStream, encoder, TextEncodingName, null);
						}
						else
						{
							if(StreamOutput && archiveFile == null)
							{
								output = new EncryptedStream(null, encoder, TextEncodingName, (IDataSink)this);
							}
							else
							{
								if(StreamOutput)
								{
									output = new EncryptedStream(new FileWriter(archiveFile), encoder, TextEncodingName, (IDataSink)this);
								}
								else
								{
									output = new PlainStream(new RandomAccessFile(archiveFile, "rw"), encoder, TextEncodingName);
								}
							}
						}
					}

					// These settings are applied before the first UpdateEntry call, so they are in
					// effect for every entry.
					output.SetStartOffset(GetStreamOffset());
					output.SetWriteHeaders(true);
					output.SetComment(Comment);

					if(TotalBytes > Zip64Limits.MaxSize)
					{
						output.SetZip64(true);
					}

					if(Items.Size() >= 65534)
					{
						output.SetZip64(true);
					}

					// Encrypting into a stream or the progress event requires streamingEncryption;
					// otherwise error 106 is raised before any entry is written.
					if(password.Equals("") == false && (StreamOutput || OutputStream != null))
					{
						if(streamingEncryption == false)
						{
							ThrowError(106, "Streaming not supported while encrypting zip files.");
						}
					}

					for (int index = 0; index < Items.Size(); index++)
					{
						// Only items flagged in SelectedItems are written, and none after an abort.
						if(SelectedItems[index] && !AbortRequested)
						{
							UpdateEntry(index, output);
						}
					}

					if(!AbortRequested)
					{
						output.Finish();
					}

					// A caller-supplied stream stays open unless CloseStreamAfterCompress is set,
					// while an output opened by this method is closed.
					if(OutputStream == null || CloseStreamAfterCompress)
					{
						output.Close();
					}
				}
				else
				{
					return;
				}
			}
			catch(System.Exception error)
			{
				// Closing here is best effort: a failure while closing is swallowed, so the
				// original error is the one handled.
				try
				{
					if ((OutputStream == null || CloseStreamAfterCompress) && output != null)
					{
						output.Close();
					}
				}
				catch(System.Exception)
				{
				}

				OperationState = 0;
				if(error is System.IO.IOException)
				{
					HandleException((System.IO.IOException)error);
				}
				else
				{
					if(error is ArchiveException)
					{
						throw (ArchiveException)error;
					}
					else
					{
						// Any other exception type is wrapped as error 700, with its type name in
						// the message.
						string typeName = error.GetType().Name;
						string message = "Unknown exception type (" + typeName + "): " + ArchiveException.Describe(error);
						throw new ArchiveException(700, message);
					}
				}
			}

			OperationState = 0;

			// An aborted compress deletes the partly written archive file, ignoring any failure to
			// do so, and then resets the options.
			if(AbortRequested)
			{
				try
				{
					new FilePath(ArchivePath).Delete();
				}
				catch(System.Exception)
				{
				}
				Reset();
			}
		}

		/// <summary>
		/// Rebuilds Items from archive, one item per entry in entry order, so item index i refers
		/// to entry i, which WriteItem depends on. Each item gets the archive-wide password, and
		/// key strength is kept only for AES entries (0 otherwise). The archive's comment replaces
		/// Comment.
		/// </summary>
		private void PopulateItems(ArchiveWriter archive)
		{
			Items.Clear();
			int index = 0;
			while(index < archive.EntryCount)
			{
				EntryHeader header = archive.GetEntry(index);
				AddItem();
				Items.Get(index).SetModified(DateTimeConverter.FromDosTime(header.GetLastModified()));
				// Names are converted to archive and native forms, and any U+00A0 character in
				// them is replaced with 'á'.
				Items.Get(index).SetArchiveName(ToArchiveName(header.GetName()).Replace('\u00A0', 'á'));
				Items.Get(index).SetFilePath(ToNativePath(header.GetName()).Replace('\u00A0', 'á'));
				Items.Get(index).SetCompressedSize(header.GetCompressedSize());
				Items.Get(index).SetSize(header.GetSize());
				Items.Get(index).SetAttributeFlags(header.GetAttributeFlags());
				Items.Get(index).SetExternalAttributes(header.GetExternalAttributes());
				Items.Get(index).SetPassword(password);
				Items.Get(index).SetSalt(header.GetSalt());
				Items.Get(index).SetCrc(header.GetCrc());
				Items.Get(index).SetKeyStrength((header.IsAes()? header.GetKeyStrength() : 0));
				index++;
			}
			Comment = archive.Comment;
		}

		/// <summary>
		/// Opens the archive and loads its entries into Items. The source is FallbackStream if set,
		/// else non-empty archiveData, else ArchivePath, and an empty path raises error 119. The
		/// read side is closed once the items are loaded, and Prepare reopens it for extraction. On
		/// any failure, Items is emptied and the operation reset before HandleException runs.
		/// </summary>
		public override void Initialize()
		{
			if(IsBusy())
			{
				ThrowError(125, "Component is busy.");
			}

			OperationState = 1;

			try
			{
				// Any previous reader is closed before it is replaced.
				if(archiveReader != null)
				{
					CloseReader();
				}

				if(FallbackStream != null)
				{
					archiveReader = new ArchiveWriter(FallbackStream, TextEncodingName, Callback, ignoreVersion);
				}
				else
				{
					if(archiveData == null || archiveData.Length == 0)
					{
						if(ArchivePath.Equals(""))
						{
							ThrowError(119, "A valid archive filename must be specified.");
						}

						archiveReader = new ArchiveWriter(ArchivePath, TextEncodingName, Callback, ignoreVersion);
					}
					else
					{
						archiveReader = new ArchiveWriter(archiveData, TextEncodingName, Callback, ignoreVersion);
					}
				}

				PopulateItems(archiveReader);

				archiveReader.CloseRead();
			}
			catch (System.Exception error)
			{
				Items.Clear();
				ResetOperation();

				HandleException(error);
			}
		}

		/// <summary>
		/// Only a non-empty item password is handed to the reader; an empty one leaves the reader's
		/// current password as it is.
		/// </summary>
		protected internal override void PrepareItem(int index)
		{
			string itemPassword = Items.Get(index).GetPassword();
			if(!itemPassword.Equals(""))
			{
				archiveReader.SetPassword(GetPasswordBytes(itemPassword));
			}
		}

		protected internal override void Prepare()
		{
			archiveReader.OpenRead();
		}

		protected internal override void CompleteOperation()
		{
			archiveReader.CloseRead();
		}

		protected internal void CloseReader()
		{
			archiveReader.Close();
		}
		/// <summary>
		/// Extracts item index using the reader's entry with the same index. Entries with attribute
		/// flag 16 are treated as directories and, when writing to files, created under
		/// BaseDirectory. Other entries go through WriteEntry and then get their external
		/// attributes applied. When writing to files, a path with a parent segment raises error 113
		/// before anything is created.
		/// </summary>
		protected internal override void WriteItem(int index)
		{
			try
			{
				EntryHeader header = archiveReader.GetEntry(index);

				if((header.GetAttributeFlags() & 16) != 0)
				{
					/*
					handle directory
					*/
					if (Items.Get(index).GetFilePath().Length > 0 && WriteToFile)
					{
						if (HasParentSegment(Items.Get(index).GetFilePath()))
						{
							ThrowError(113, "Entry path points outside the extraction directory.");
						}
						string directory = BaseDirectory + Items.Get(index).GetFilePath();
						if (new FilePath(directory).Exists() == false)
						{
							// Failure to create the directory tree also raises error 113.
							bool created = new FilePath(directory).CreateDirectories();
							if(created == false)
							{
								ThrowError(113, "Failed to create necessary directories.");
							}
						}
					}
				}
				else
				{
					/*
					handle file
					*/
					if (WriteToFile && HasParentSegment(Items.Get(index).GetFilePath()))
					{
						ThrowError(113, "Entry path points outside the extraction directory.");
					}
					bool written = WriteEntry(Items.Get(index).GetFilePath(), Items.Get(index).GetArchiveName(), archiveReader.GetEntryStream(index), archiveReader.GetEntry(index).GetLastModified(), index);

					// Attributes are applied only after a complete, non-aborted write to a file
					// with a non-empty path.
					if(written == true && AbortRequested == false)
					{
						if(WriteToFile && !Items.Get(index).GetFilePath().Equals(""))
						{
							SetFileAttributes(new FilePath(BaseDirectory + Items.Get(index).GetFilePath()), Items.Get(index).GetExternalAttributes());
						}
					}
				}
			}
			catch(System.IO.IOException error)
			{
				HandleException(error);
			}
			catch(ArchiveException error)
			{
				// Error 105 asks the owner for a password through RequestPassword. An empty answer
				// rethrows the error. A non-empty answer is stored on the item, passed to the
				// reader, and the extraction is retried recursively, so the owner is asked again
				// each time the new password also fails.
				if(error.GetCode() == 105)
				{
					string[] values = new string[1];
					values[0] = EmptyStrings.Empty;
					RequestPassword(index, values);
					if(values[0].Length == 0)
					{
						// Ignore / Abort
						throw error;
					}
					else
					{
						// Retry
						Items.Get(index).SetPassword(values[0]);
						PrepareItem(index);
						WriteItem(index);
					}
				}
				else
				{
					throw error;
				}
			}
		}

		/// <summary>
		/// True when any segment split on '/' or '\' contains ".." and consists only of dots and
		/// spaces. Examples: "a/../b" and a segment " .. " give true, while "a..b/c" and "...x"
		/// give false.
		/// </summary>
		private static bool HasParentSegment(string path)
		{
			foreach (string part in path.Split('/', '\\'))
			{
				if (part.IndexOf("..") >= 0 && part.Trim(' ', '.').Length == 0)
				{
					return true;
				}
			}
			return false;
		}

		protected internal override void ReleaseResources()
		{
			// The reader is closed only if one was ever created.
			bool open = archiveReader == null? false : true;
			if(open)
			{
				CloseReader();
			}
		}

		/// <summary>
		/// Besides the base reset, this clears the password on every existing item, the comment,
		/// text mode and the start offset.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			SetArchivePassword("");
			SetComment("");
			SetTextMode(false);
			startingOffset = 0;
		}

		/// <summary>
		/// With no IArchiveOwner callback, values is left unchanged, so WriteItem sees the empty
		/// answer it set and rethrows.
		/// </summary>
		public void RequestPassword(int index, string[] values)
		{
			if(Callback != null && (Callback is IArchiveOwner))
			{
				((IArchiveOwner)Callback).RequestPassword(index, values);
			}
		}
	}
}
