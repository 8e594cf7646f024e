using System;
namespace MelmeTro.Support {

    /// <summary>
    /// Base for archive components. It tracks one operation at a time through OperationState, where
    /// 2 and 3 count as busy and 0 means nothing is held. It writes extracted entries to disk and
    /// sends progress, name queries and errors to the Callback.
    /// </summary>
    internal abstract class ArchiveBase : ComponentBase {
        protected internal abstract void ReleaseResources();

        public ArchiveBase(object owner)
            : base(owner) {
            OnStartup(0);
        }

        /// <summary>
        /// Setters that would change an operation's inputs call this and throw error 125 while it
        /// returns true.
        /// </summary>
        protected internal bool IsBusy() {
            return OperationState == 2 || OperationState == 3;
        }

        protected internal int GetAttributeFlags(FilePath path, bool isDirectory) { return ComputeAttributeFlags(path, isDirectory, true); }
        /// <summary>
        /// Maps file-system attributes onto archive attribute bits: 1 read-only, 2 hidden, 4
        /// system, 16 directory, 32 archive. With directoryGiven false, the directory flag is read from
        /// the file and isDirectory is ignored. For example, a hidden read-only file gives 2|1 = 3.
        /// </summary>
        protected internal int ComputeAttributeFlags(FilePath path, bool isDirectory, bool directoryGiven) {
            int flags = 0;
            bool skip = directoryGiven;
            if (!skip) { isDirectory = path.IsDirectory(); }

            skip = !isDirectory;
            if (!skip) { flags |= 16; }

            System.IO.FileAttributes attributes = (new System.IO.FileInfo(path.GetFullPath())).
            Attributes;
            skip = !((attributes & System.IO.FileAttributes.Hidden) ==
            System.IO.FileAttributes.Hidden);
            if (!skip) { flags |= 2; }
            skip = !((attributes & System.IO.FileAttributes.ReadOnly) ==
            System.IO.FileAttributes.ReadOnly);
            if (!skip) { flags |= 1; }
            skip = !((attributes & System.IO.FileAttributes.Archive) ==
            System.IO.FileAttributes.Archive);
            if (!skip) { flags |= 32; }
            skip = !((attributes & System.IO.FileAttributes.System) ==
            System.IO.FileAttributes.System);
            if (!skip) { flags |= 4; }

            return flags;
        }

        /// <summary>
        /// The int is cast directly to FileAttributes. The archive bits 1, 2, 4, 16 and 32 have the
        /// same values as ReadOnly, Hidden, System, Directory and Archive, so a value from
        /// ComputeAttributeFlags can be written back unchanged.
        /// </summary>
        protected internal void SetFileAttributes(FilePath path, int flags) {
            new System.IO.FileInfo(path.GetFullPath()).Attributes =
            (System.IO.FileAttributes)flags;
        }

        /// <summary>
        /// Always throws. Code after a call to it never runs.
        /// </summary>
        protected internal void ThrowError(int code, string message) {
            CleanUp();
            throw new ArchiveException(code, message);
        }
        /// <summary>
        /// Always throws. An ArchiveException is rethrown as it is, so its code is kept. Any other
        /// exception is wrapped.
        /// </summary>
        protected internal void HandleException(System.Exception error) {
            CleanUp();
            bool wrap = !(error is ArchiveException);
            if (!wrap) {
                throw (ArchiveException)error;
            }

            throw new ArchiveException(error);
        }

        /// <summary>
        /// The callback may flip the one-element array to decide whether the error is ignored. It
        /// starts as IgnoreErrors. If it ends false, the error is thrown with its code.
        /// </summary>
        protected internal void ReportError(string message, int code, int index, string file) {
            bool[] ignore = new bool[1];
            ignore[0] = IgnoreErrors;
            NotifyError(message, code, index, file, ignore);
            bool ignored = ignore[0];
            if (!ignored) {
                throw new ArchiveException(code, message);
            }
        }

        void CleanUp() { // This function handles any operation clean-up.
        }

        //*************************** TERMINATE HANDLING **********************

        protected internal void ResetOperation() { // Called to clean up
            // Resources are released only when an operation state is set. IOException from release
            // is ignored so the state still returns to 0.
            bool idle = OperationState == 0;
            if (!idle) {
                try {
                    ReleaseResources();
                }
                catch (System.IO.IOException) { /* ignore */
                }
            }
            OperationState = 0;
        }
        public override void Dispose(bool disposing) { // Called to abort any operation in progress and clean up.
            // Resources are released only on explicit disposal (disposing true) and only when the
            // component is not yet disposed. Any exception is swallowed so the base disposal still runs.
            bool skip = !disposing || Disposed;
            if (!skip) {
                try {
                    ReleaseResources();
                }
                catch (System.Exception) { }
            }
            base.Dispose(disposing);
        }
        //*********************************************************

        public void SetCompressionLevel(int level) {
            // The level is clamped to 0..6. For example, 9 becomes 6 and -1 becomes 0.
            CompressionLevel = level;
            bool inRange = CompressionLevel >= 0;
            if (!inRange) { CompressionLevel = 0; }

            inRange = CompressionLevel <= 6;
            if (!inRange) { CompressionLevel = 6; }
        }
        public void SetIgnoreErrors(bool value) {
            IgnoreErrors = value;
        }
        public void SetStreamOutput(bool value) {
            bool notBusy = !IsBusy();
            if (!notBusy) {
                ThrowError(125, "Component is busy.");
            }
            StreamOutput = value;
        }
        public bool IsStreamOutput() {
            return StreamOutput;
        }
        protected internal void SetEncodingName(string name) {
            TextEncodingName = name;
        }
        public virtual void SetArchivePath(string path) {
            bool notBusy = !IsBusy();
            if (!notBusy) {
                ThrowError(125, "Component is busy.");
            }

            ArchivePath = path;
        }
        public string GetArchivePath() {
            return ArchivePath;
        }
        public virtual void Abort() {
            AbortRequested = true;
        }

        // resolves overwrites etc - tests to see that operation can proceed
        internal bool PrepareOutputFile(string[] names, int index) {
            bool write = false;
            string originalName = names[0];
            FilePath file = new FilePath(names[0]);
            bool condition = file.Exists();
            if (!condition) {
                // file doesn't currently exist
                write = true;
            }
            else {
                bool[] overwrite = new bool[1];
                overwrite[0] = OverwriteFiles;
                // The callback may replace names[0] with a new name or set overwrite[0] to allow the
                // overwrite. Writing goes ahead if the name changed or overwriting was allowed.
                this.QueryFileNames(names, overwrite);
                write = !originalName.Equals(names[0]) || overwrite[0];
            }

            // The path is checked again because the name may have been changed above.
            file = new FilePath(names[0]);
            condition = !file.Exists() || !write;
            if (!condition) {
                System.IO.FileInfo info = new System.IO.FileInfo(names[0]);
                condition = !((info.Attributes & System.IO.FileAttributes.ReadOnly) ==
                System.IO.FileAttributes.ReadOnly);
                if (!condition) {
                    condition = !this.OverwriteReadOnlyFiles;
                    if (!condition) {
                        // The read-only bit is cleared before the delete, because deleting a
                        // read-only file would fail.
                        info.Attributes &= ~System.IO.FileAttributes.ReadOnly;
                        file.Delete();
                    }
                    else {
                        // write is set false before ReportError so that, if the callback ignores the
                        // error, the file is skipped rather than written.
                        write = false;
                        this.ReportError("File " + names[0] + " exists and is readonly.", 112,
                        index, names[0]);
                    }
                }
            }

            condition = !write;
            if (!condition) {
                try {
                    // The file is opened and closed once to prove it can be written before any
                    // data is streamed to it.
                    FileWriter probe = new FileWriter(names[0]);
                    probe.Close();
                }
                catch (System.IO.IOException error) {
                    this.ReportError("Unable to write file: " + ArchiveException.Describe(error),
                    112, index, names[0]);
                    return false;
                }
            }

            return write;
        }

        // Called before an operation starts; checks that output can be produced
        // and prepares the archive file.
        protected internal virtual bool ValidateOutput() {
            bool condition = !IsBusy();
            if (!condition) {
                ThrowError(125, "Component is busy.");
            }
            BytesDone = 0;
            AbortRequested = false;

            condition = !ArchivePath.Equals("");
            if (!condition) {
                condition = !(OutputStream == null);
                if (!condition) {
                    condition = StreamOutput;
                    if (!condition) {
                        ThrowError(119, "No output would be produced. Specify an archive or enable streaming.");
                    }
                }

                return true;
            }

            try {
                string[] names;
                bool ready;
                names = new string[1];
                names[0] = ArchivePath;
                ready = PrepareOutputFile(names, 0);
                ArchivePath = names[0];

                condition = !ready;
                if (!condition) {
                    EnsureDirectory(ArchivePath);
                }

                return ready;
            }
            catch (System.IO.IOException error) {
                HandleException(error);
                return false;
            }
        }

        protected internal void EnsureDirectory(string path) { // Checks and creates target directory.

            string directory = GetDirectoryPart(path);

            // if the path is local its ok:
            if (directory == null || directory.Length == 0) {
                return;
            }
            FilePath directoryPath = new FilePath(directory);

            bool exists = directoryPath.Exists();

            if (!exists) { // Directory doesn't exist
                bool created = CreateDirectories(directory); // attempt once
                if (!created) {
                    ThrowError(113, "Failed to create necessary directories.");
                }
            }
        }

        bool CreateDirectories(string path) {
            try {
                string fullPath = new FilePath(path).GetFullPath();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetFullPath(fullPath));
            }
            catch (System.Exception) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one entry's data from input to file and reports progress under name. modified is
        /// the date applied to the file afterwards and index is the item index used in error reports.
        /// Returns false when nothing was written or the target was refused. An empty file with
        /// streaming on only feeds the callback.
        /// </summary>
        internal bool WriteEntry(string file, string name, DataStream input, long modified, int index) {
            // extracts a file to the target

            bool condition = !file.Equals("") || StreamOutput;
            if (!condition) {
                return false;
            }
            FileWriter output = null;

            // open the file for writing:
            condition = file.Equals("") || !WriteToFile;
            if (!condition) {
                condition = ArchivePath.Equals("");
                if (!condition) {
                    // do not write to the archive file!
                    condition = !new FilePath(file).GetFullPath().Equals(new FilePath(ArchivePath).GetFullPath());
                    if (!condition) {
                        // An entry whose full path equals the archive's path is refused, because
                        // writing it would destroy the archive being read.
                        throw new System.IO.IOException("Archive may not be overwritten when decompressing.");
                    }
                }

                string[] names = new string[1];
                names[0] = file;
                condition = PrepareOutputFile(names, index);
                if (!condition) {
                    return false;
                }
                // PrepareOutputFile may have renamed the target.
                file = names[0];
                output = new FileWriter(file);
            }

            try {
                byte[] buffer = new byte[BufferSize];
                int total = 0, expected = 0;

                // Check known size...
                condition = !VerifySize;
                if (!condition) {
                    expected = input.GetIntLength();
                }

                int read = 0;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // cancel
                    condition = !AbortRequested;
                    if (!condition) {
                        // On abort the remaining input is still read, but nothing is counted,
                        // reported or written, so input is left at its end.
                        continue;
                    }

                    // A PositionStream reports its absolute position, so progress follows the
                    // compressed input rather than a running sum.
                    condition = !(input is PositionStream);
                    if (!condition) {
                        BytesDone = ((PositionStream)input).GetPosition();
                    }
                    else {
                        BytesDone += read;
                    }

                    // Callback
                    condition = !StreamOutput;
                    if (!condition) {
                        // Data bytes reach the callback only in streaming mode. Otherwise the
                        // callback gets progress only.
                        ReportProgress(buffer, read, name, BytesDone);
                    }
                    else {
                        ReportProgress(null, 0, name, BytesDone);
                    }

                    total += read;
                    condition = output == null;
                    if (!condition) {
                        output.Write(buffer, 0, read);
                    }
                    UpdateProgress(0);
                }

                // With no known total the percentage can never advance, so a single 100% is sent
                // at the end.
                condition = !(TotalBytes == 0);
                if (!condition) {
                    NotifyCallback(null, name, 0, 100);
                }
                // test uncompressed size
                condition = !VerifySize || total == expected || AbortRequested;
                if (!condition) {
                    bool[] ignoreFlags = new bool[1];
                    bool[] ignore = ignoreFlags;
                    string message = "Unexpected EOF in archive.";
                    NotifyError(message, 156, index, file, ignore);
                    condition = ignore[0];
                    if (!condition) {
                        ThrowError(156, message);
                    }
                }
            }
            catch (System.Exception error) { // Handle the exception.  Close the files and then examine the exception.
                System.Exception closeError;
                try {
                    condition = output == null;
                    if (!condition) {
                        output.Close();
                    }
                }
                catch (System.Exception ex) {
                    closeError = ex;
                }
                HandleException(error);
            }

            try {
                // These stream types are not closed here. For other streams a close may raise a
                // CRC error, code 127, which is reported unless the run was aborted.
                condition = (input is PassThroughStream) || (input is CrcCheckedStream);
                if (!condition) {
                    input.Close();
                }
            }
            catch (ArchiveException error) { // Handle the exception.  Close the files and then examine the exception.
                System.Exception closeError;
                try {
                    condition = output == null;
                    if (!condition) {
                        output.Close();
                    }
                }
                catch (System.Exception ex) {
                    closeError = ex;
                }
                condition = !(error.GetCode() == 127);
                if (!condition) {
                    condition = AbortRequested;
                    if (!condition) {
                        ReportError("The CRC checksum is incorrect.", 127, index, file);
                    }
                }
                else {
                    throw error;
                }
            }

            condition = file.Equals("") || !WriteToFile;
            if (!condition) {
                output.Close();

                // Aborted output is deleted only when DeleteOnAbort is set. Delete failures are
                // ignored. Otherwise the entry date is applied.
                condition = !AbortRequested || !DeleteOnAbort;

                if (!condition) {
                    try {
                        new FilePath(file).Delete();
                    }
                    catch (System.Exception) {
                    }
                }
                else {
                    try {
                        bool dateSet = new FilePath(file).SetLastModified(modified);
                        condition = dateSet;
                        if (!condition) {
                            ReportError("Unable to set file date.", 128, index, file);
                        }
                    }
                    catch (System.Exception) {
                        ReportError("Unable to set file date.", 128, index, file);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Property names are matched in this order, and anything not matched is passed to the
        /// base. A query returns the value as text, and a set returns "".
        /// </summary>
        protected internal override string HandleProperty(PropertySet property) {
            string result;
            bool condition = !property.Matches("encoding");
            if (!condition) {
                condition = !property.IsQuery();
                if (!condition) {
                    result = TextEncodingName;
                }
                else {
                    SetEncodingName(property.GetString());
                    result = "";
                }
            }
            else {
                condition = !property.Matches("overwritereadonlyfiles");
                if (!condition) {
                    condition = !property.IsQuery();
                    if (!condition) {
                        result = "" + (OverwriteReadOnlyFiles);
                    }
                    else {
                        OverwriteReadOnlyFiles = property.GetBool();
                        result = "";
                    }
                }
                else {
                    condition = !property.Matches("DeleteOnAbort");
                    if (!condition) {
                        condition = !property.IsQuery();
                        if (!condition) {
                            result = "" + (DeleteOnAbort);
                        }
                        else {
                            DeleteOnAbort = property.GetBool();
                            result = "";
                        }
                    }
                    else {
                        condition = !property.Matches("CloseStreamAfterCompress");
                        if (!condition) {
                            condition = !property.IsQuery();
                            if (!condition) {
                                result = "" + (CloseStreamAfterCompress);
                            }
                            else {
                                CloseStreamAfterCompress = property.GetBool();
                                result = "";
                            }
                        }
                        else {
                            condition = !property.Matches("WriteToFile");
                            if (!condition) {
                                condition = !property.IsQuery();
                                if (!condition) {
                                    result = "" + (WriteToFile);
                                }
                                else {
                                    WriteToFile = property.GetBool();
                                    result = "";
                                }
                            }
                            else {
                                result = base.HandleProperty(property);
                            }
                        }
                    }
                }
            }
            return result;
        }

        public void ReportProgress(byte[] data, int count, string name, long done) {
            long percent = 0L;
            bool condition = TotalBytes == 0L;
            if (!condition) {
                // Percentage of TotalBytes. For example, 1024 of 4096 gives 25. A zero total gives
                // 0.
                percent = (100 * done) / TotalBytes;
            }
            // The chunk is copied only when count bytes are fewer than the buffer length, so the
            // callback never sees stale tail bytes. A full buffer is passed as it is.
            condition = count == 0 || !(count < data.Length);
            if (!condition) {
                byte[] chunk = new byte[count];
                // make a copy of the data array that's exactly the right size
                Array.Copy(data, 0, chunk, 0, count);
                NotifyCallback(chunk, name, done, (int)percent);
            }
            else {
                NotifyCallback(data, name, done, (int)percent);
            }
        }

        protected internal virtual void NotifyCallback(
        byte[] data, string name, long done, int percent) {
            bool noCallback = Callback == null;
            if (!noCallback) {
                Callback.OnProgress(data, name, done, percent);
            }
            return;
        }

        public void QueryFileNames(string[] names, bool[] overwrite) {
            bool noCallback = Callback == null;
            if (!noCallback) {
                Callback.OnNameClash(names, overwrite);
            }
            return;
        }
        public void NotifyError(string message, int code, int index, string file, bool[] ignore) {
            bool noCallback = Callback == null;
            if (!noCallback) {
                Callback.OnError(message, code, index, file, ignore);
            }
            return;
        }
        public void QueryItemAction(int index, bool[] skip) {
            bool noCallback = Callback == null;
            if (!noCallback) {
                Callback.OnBeforeItem(index, skip);
            }
            return;
        }
        public void NotifyItemCompleted(int index) {
            bool noCallback = Callback == null;
            if (!noCallback) {
                Callback.OnItemDone(index);
            }
            return;
        }
        protected internal string ToNativePath(string name) {
            return name.Replace('/', DirectorySeparator);
        }

        /// <summary>
        /// Text up to the last ':' is dropped, and native separators become '/'.
        /// </summary>
        protected internal string ToArchiveName(string path) {
            int colon = path.LastIndexOf(':');
            bool noColon = colon == -1;
            if (!noColon) {
                path = StringUtil.Substring(path, colon + 1);
            }
            return path.Replace(DirectorySeparator, '/');
        }
        /// <summary>
        /// The root separator is kept. "/x" gives "/" and "C:\\x" gives "C:\\", so a drive root is
        /// never cut to "C:". No separator gives "".
        /// </summary>
        protected internal string GetDirectoryPart(string path) {
            int separator = FindLastSeparator(path);
            if (separator == 0) {
                return StringUtil.Substring(path, 0, 1);
            }

            if (separator == -1) {
                return "";
            }
            if (separator > 1 && path[separator - 1] == ':') {
                return StringUtil.Substring(path, 0, separator + 1);
            }

            return StringUtil.Substring(path, 0, separator);
        }

        protected internal string GetFileNamePart(string path) {
            int separator = FindLastSeparator(path);
            if (separator == -1) {
                return path;
            }

            return StringUtil.Substring(path, separator + 1);
        }

        /// <summary>
        /// Returns the later of '\\' and '/', or -1 if there is neither.
        /// </summary>
        protected internal int FindLastSeparator(string path) {
            int backslash = path.LastIndexOf('\\');
            int slash = path.LastIndexOf('/');

            int result;
            bool condition = backslash <= slash;
            if (!condition) {
                slash = backslash;
            }

            result = slash;
            return result;
        }

        // I N S T A N C E   V A R I A B L E S

        // The callback
        internal ArchiveCallback Callback = null;

        protected internal bool OverwriteFiles = true;         // whether to overwrite existing files

        protected internal int CompressionLevel = 4;          // Active compression level.
        protected internal long ByteCounter = 0L;

        protected internal int OperationState = 0;           // Operation state
        protected internal string TextEncodingName = "";

        protected internal bool AbortRequested = false;         // Cancel flag
        protected internal bool DeleteOnAbort = true;           // Delete written files on abort
        protected internal bool CloseStreamAfterCompress = true;           // Close stream after archiving
        protected internal bool WriteToFile = true;           // write out to files
        protected internal DataStream OutputStream = null;            // Output stream
        protected internal DataStream FallbackStream = null;
        protected internal bool VerifySize = false;          // Verify the uncompressed size

        protected internal bool IgnoreErrors = false;          // Ignore errors

        protected internal bool OverwriteReadOnlyFiles = false;         // Overwrite read-only files
        protected internal bool StreamOutput = false;          // Stream Callback

        protected internal long BytesDone = 0L;          // progress
        protected internal long TotalBytes = 0L;          // progress total
        protected internal string ArchivePath = "";        // archive name
        protected internal static int BufferSize = 4096;       // default buffersize
        protected internal static char DirectorySeparator = FilePath.GetSeparator();     // default filesystem delimiter
        /// <summary>
        /// Unix-style file systems are treated as case-sensitive for path matching.
        /// </summary>
        protected internal static bool SlashIsSeparator = ('/' == DirectorySeparator);    // Case sensitive on Unix systems
    }
}
