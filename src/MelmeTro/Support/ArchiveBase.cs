using System;
namespace MelmeTro.Support {

    /// <summary>
    /// Base for archive components. It tracks one operation at a time through OperationState, where
    /// 2 and 3 count as busy and 0 means nothing is held. It writes extracted entries to disk and
    /// sends progress, name queries and errors to the Callback.
    /// </summary>
    internal abstract class ArchiveBase : ComponentBase {
        protected internal abstract void ReleaseResources();

        public ArchiveBase(object l)
            : base(l) {
            Me(0);
        }

        /// <summary>
        /// Setters that would change an operation's inputs call this and throw error 125 while it
        /// returns true.
        /// </summary>
        protected internal bool IsBusy() {
            bool y = OperationState == 2 || OperationState == 3;
            return y;
        }

        protected internal int GetAttributeFlags(FilePath l, bool P) { return ComputeAttributeFlags(l, P, true); }
        /// <summary>
        /// Maps file-system attributes onto archive attribute bits: 1 read-only, 2 hidden, 4
        /// system, 16 directory, 32 archive. With M false, the directory flag is read from the file
        /// and P is ignored. For example, a hidden read-only file gives 2|1 = 3.
        /// </summary>
        protected internal int ComputeAttributeFlags(FilePath l, bool P, bool M) {
            int y = 0;
            bool by = M;
            if (!by) { P = l.fx(); }

            by = !P;
            if (!by) { y |= 16; }

            System.IO.FileAttributes z = (new System.IO.FileInfo(l.ff())).
            Attributes;
            by = !((z & System.IO.FileAttributes.Hidden) ==
            System.IO.FileAttributes.Hidden);
            if (!by) { y |= 2; }
            by = !((z & System.IO.FileAttributes.ReadOnly) ==
            System.IO.FileAttributes.ReadOnly);
            if (!by) { y |= 1; }
            by = !((z & System.IO.FileAttributes.Archive) ==
            System.IO.FileAttributes.Archive);
            if (!by) { y |= 32; }
            by = !((z & System.IO.FileAttributes.System) ==
            System.IO.FileAttributes.System);
            if (!by) { y |= 4; }

            int @as = y;
            return @as;
        }

        /// <summary>
        /// The int is cast directly to FileAttributes. The archive bits 1, 2, 4, 16 and 32 have the
        /// same values as ReadOnly, Hidden, System, Directory and Archive, so a value from
        /// ComputeAttributeFlags can be written back unchanged.
        /// </summary>
        protected internal void SetFileAttributes(FilePath l, int P) {
            new System.IO.FileInfo(l.ff()).Attributes =
            (System.IO.FileAttributes)P;
        }

        /// <summary>
        /// Always throws. Code after a call to it never runs.
        /// </summary>
        protected internal void ThrowError(int l, string P) {
            CleanUp();
            throw new ArchiveException(l, P);
        }
        /// <summary>
        /// Always throws. An ArchiveException is rethrown as it is, so its code is kept. Any other
        /// exception is wrapped.
        /// </summary>
        protected internal void HandleException(System.Exception l) {
            CleanUp();
            bool y = !(l is ArchiveException);
            if (!y) {
                throw (ArchiveException)l;
            }

            throw new ArchiveException(l);
        }

        /// <summary>
        /// The callback may flip the one-element array to decide whether the error is ignored. It
        /// starts as IgnoreErrors. If it ends false, the error is thrown with code P.
        /// </summary>
        protected internal void ReportError(string l, int P, int M, string f) {
            bool[] y = new bool[1];
            y[0] = IgnoreErrors;
            NotifyError(l, P, M, f, y);
            bool z = y[0];
            if (!z) {
                throw new ArchiveException(P, l);
            }
        }

        void CleanUp() { // This function handles any operation clean-up.
        }

        //*************************** TERMINATE HANDLING **********************

        protected internal void ResetOperation() { // Called to clean up
            // Resources are released only when an operation state is set. IOException from release
            // is ignored so the state still returns to 0.
            bool z = OperationState == 0;
            if (!z) {
                try {
                    ReleaseResources();
                }
                catch (System.IO.IOException) { /* ignore */
                }
            }
            OperationState = 0;
        }
        public override void Dispose(bool l) { // Called to abort any operation in progress and clean up.
            // Resources are released only on explicit disposal (l true) and only when dfc is
            // false. Any exception is swallowed so the base disposal still runs.
            bool z = !l || dfc;
            if (!z) {
                try {
                    ReleaseResources();
                }
                catch (System.Exception) { }
            }
            base.Dispose(l);
        }
        //*********************************************************

        public void SetCompressionLevel(int l) {
            // The level is clamped to 0..6. For example, 9 becomes 6 and -1 becomes 0.
            CompressionLevel = l;
            bool y = CompressionLevel >= 0;
            if (!y) { CompressionLevel = 0; }

            y = CompressionLevel <= 6;
            if (!y) { CompressionLevel = 6; }
        }
        public void SetIgnoreErrors(bool l) {
            IgnoreErrors = l;
        }
        public void SetStreamOutput(bool l) {
            bool y = !IsBusy();
            if (!y) {
                ThrowError(125, "Component is busy.");
            }
            StreamOutput = l;
        }
        public bool IsStreamOutput() {
            bool y = StreamOutput;
            return y;
        }
        protected internal void SetEncodingName(string l) {
            TextEncodingName = l;
        }
        public virtual void SetArchivePath(string l) {
            bool y = !IsBusy();
            if (!y) {
                ThrowError(125, "Component is busy.");
            }

            ArchivePath = l;
        }
        public string GetArchivePath() {
            string y = ArchivePath;
            return y;
        }
        public virtual void Abort() {
            AbortRequested = true;
        }

        // resolves overwrites etc - tests to see that operation can proceed
        internal bool PrepareOutputFile(string[] l, int P) {
            bool y = false;
            string z = l[0];
            FilePath @as = new FilePath(l[0]);
            bool dh = @as.Exists();
            if (!dh) {
                // file doesn't currently exist
                y = true;
            }
            else {
                bool[] by = new bool[1];
                by[0] = PreserveNames;
                // The callback may replace l[0] with a new name or set by[0] to allow the
                // overwrite. Writing goes ahead if the name changed or overwriting was allowed.
                this.QueryFileNames(l, by);
                y = !z.Equals(l[0]) || by[0];
            }

            // The path is checked again because the name may have been changed above.
            @as = new FilePath(l[0]);
            dh = !@as.Exists() || !y;
            if (!dh) {
                System.IO.FileInfo cb = new System.IO.FileInfo(l[0]);
                dh = !((cb.Attributes & System.IO.FileAttributes.ReadOnly) ==
                System.IO.FileAttributes.ReadOnly);
                if (!dh) {
                    dh = !this.OverwriteReadOnlyFiles;
                    if (!dh) {
                        // The read-only bit is cleared before the delete, because deleting a
                        // read-only file would fail.
                        cb.Attributes &= ~System.IO.FileAttributes.ReadOnly;
                        @as.Delete();
                    }
                    else {
                        // y is set false before ReportError so that, if the callback ignores the
                        // error, the file is skipped rather than written.
                        y = false;
                        this.ReportError("File " + l[0] + " exists and is readonly.", 112,
                        P, l[0]);
                    }
                }
            }

            dh = !y;
            if (!dh) {
                try {
                    // The file is opened and closed once to prove it can be written before any
                    // data is streamed to it.
                    FileWriter dc = new FileWriter(l[0]);
                    dc.Close();
                }
                catch (System.IO.IOException dd) {
                    this.ReportError("Unable to write file: " + ArchiveException.MT(dd),
                    112, P, l[0]);
                    return false;
                }
            }

            return y;
        }

        // Called before an operation starts; checks that output can be produced
        // and prepares the archive file.
        protected internal virtual bool ValidateOutput() {
            bool y = !IsBusy();
            if (!y) {
                ThrowError(125, "Component is busy.");
            }
            BytesDone = 0;
            AbortRequested = false;

            y = !ArchivePath.Equals("");
            if (!y) {
                y = !(OutputStream == null);
                if (!y) {
                    y = StreamOutput;
                    if (!y) {
                        ThrowError(119, "No output would be produced. Specify an archive or enable streaming.");
                    }
                }

                return true;
            }

            try {
                string[] by;
                bool cb;
                by = new string[1];
                by[0] = ArchivePath;
                cb = PrepareOutputFile(by, 0);
                ArchivePath = by[0];

                y = !cb;
                if (!y) {
                    EnsureDirectory(ArchivePath);
                }

                return cb;
            }
            catch (System.IO.IOException dc) {
                HandleException(dc);
                return false;
            }
        }

        protected internal void EnsureDirectory(string l) { // Checks and creates target directory.

            string y = GetDirectoryPart(l);

            // if the path is local its ok:
            if (y == null || y.Length == 0) {
                return;
            }
            FilePath z = new FilePath(y);

            bool @as = z.Exists();

            if (!@as) { // Directory doesn't exist
                bool by = CreateDirectories(y); // attempt once
                if (!by) {
                    ThrowError(113, "Failed to create necessary directories.");
                }
            }
        }

        bool CreateDirectories(string l) {
            try {
                string y = new FilePath(l).ff();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetFullPath(y));
            }
            catch (System.Exception) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one entry's data from M to file l and reports progress under name P. f is the
        /// date applied to the file afterwards and B is the item index used in error reports.
        /// Returns false when nothing was written or the target was refused. An empty l with
        /// streaming on only feeds the callback.
        /// </summary>
        internal bool WriteEntry(string l, string P, DataStream M, long f, int B) {
            // extracts a file to the target

            bool @do = !l.Equals("") || StreamOutput;
            if (!@do) {
                return false;
            }
            FileWriter y = null;

            // open the file for writing:
            @do = l.Equals("") || !WriteToFile;
            if (!@do) {
                @do = ArchivePath.Equals("");
                if (!@do) {
                    // do not write to the archive file!
                    @do = !new FilePath(l).ff().Equals(new FilePath(ArchivePath).ff());
                    if (!@do) {
                        // An entry whose full path equals the archive's path is refused, because
                        // writing it would destroy the archive being read.
                        throw new System.IO.IOException("Archive may not be overwritten when decompressing.");
                    }
                }

                string[] z = new string[1];
                z[0] = l;
                @do = PrepareOutputFile(z, B);
                if (!@do) {
                    return false;
                }
                // PrepareOutputFile may have renamed the target.
                l = z[0];
                y = new FileWriter(l);
            }

            try {
                byte[] @as = new byte[BufferSize];
                int cb = 0, dc = 0;

                // Check known size...
                @do = !VerifySize;
                if (!@do) {
                    dc = M.MA();
                }

                int by = 0;
                while ((by = M.Read(@as, 0, @as.Length)) > 0) {
                    // cancel
                    @do = !AbortRequested;
                    if (!@do) {
                        // On abort the remaining input is still read, but nothing is counted,
                        // reported or written, so M is left at its end.
                        continue;
                    }

                    // A PositionStream reports its absolute position, so progress follows the
                    // compressed input rather than a running sum.
                    @do = !(M is PositionStream);
                    if (!@do) {
                        BytesDone = ((PositionStream)M).fl();
                    }
                    else {
                        BytesDone += by;
                    }

                    // Callback
                    @do = !StreamOutput;
                    if (!@do) {
                        // Data bytes reach the callback only in streaming mode. Otherwise the
                        // callback gets progress only.
                        ReportProgress(@as, by, P, BytesDone);
                    }
                    else {
                        ReportProgress(null, 0, P, BytesDone);
                    }

                    cb += by;
                    @do = y == null;
                    if (!@do) {
                        y.Write(@as, 0, by);
                    }
                    UpdateProgress(0);
                }

                // With no known total the percentage can never advance, so a single 100% is sent
                // at the end.
                @do = !(TotalBytes == 0);
                if (!@do) {
                    NotifyCallback(null, P, 0, 100);
                }
                // test uncompressed size
                @do = !VerifySize || cb == dc || AbortRequested;
                if (!@do) {
                    bool[] dq = new bool[1];
                    bool[] dd = dq;
                    string dg = "Unexpected EOF in archive.";
                    NotifyError(dg, 156, B, l, dd);
                    @do = dd[0];
                    if (!@do) {
                        ThrowError(156, dg);
                    }
                }
            }
            catch (System.Exception dh) { // Handle the exception.  Close the files and then examine the exception.
                System.Exception di;
                try {
                    @do = y == null;
                    if (!@do) {
                        y.Close();
                    }
                }
                catch (System.Exception dz) {
                    di = dz;
                }
                HandleException(dh);
            }

            try {
                // These stream types are not closed here. For other streams a close may raise a
                // CRC error, code 127, which is reported unless the run was aborted.
                @do = (M is PassThroughStream) || (M is CrcCheckedStream);
                if (!@do) {
                    M.Close();
                }
            }
            catch (ArchiveException dj) { // Handle the exception.  Close the files and then examine the exception.
                System.Exception di;
                try {
                    @do = y == null;
                    if (!@do) {
                        y.Close();
                    }
                }
                catch (System.Exception gg) {
                    di = gg;
                }
                @do = !(dj.GetCode() == 127);
                if (!@do) {
                    @do = AbortRequested;
                    if (!@do) {
                        ReportError("The CRC checksum is incorrect.", 127, B, l);
                    }
                }
                else {
                    throw dj;
                }
            }

            @do = l.Equals("") || !WriteToFile;
            if (!@do) {
                y.Close();

                // Aborted output is deleted only when DeleteOnAbort is set. Delete failures are
                // ignored. Otherwise the entry date f is applied.
                @do = !AbortRequested || !DeleteOnAbort;

                if (!@do) {
                    try {
                        new FilePath(l).Delete();
                    }
                    catch (System.Exception) {
                    }
                }
                else {
                    try {
                        bool dl = new FilePath(l).ff(f);
                        @do = dl;
                        if (!@do) {
                            ReportError("Unable to set file date.", 128, B, l);
                        }
                    }
                    catch (System.Exception) {
                        ReportError("Unable to set file date.", 128, B, l);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Property names are matched in this order, and anything not matched is passed to the
        /// base. A query returns the value as text, and a set returns "".
        /// </summary>
        protected internal override string HandleProperty(PropertySet l) {
            string y;
            bool z = !l.Matches("encoding");
            if (!z) {
                z = !l.IsQuery();
                if (!z) {
                    y = TextEncodingName;
                }
                else {
                    SetEncodingName(l.GetString());
                    y = "";
                }
            }
            else {
                z = !l.Matches("overwritereadonlyfiles");
                if (!z) {
                    z = !l.IsQuery();
                    if (!z) {
                        y = "" + (OverwriteReadOnlyFiles);
                    }
                    else {
                        OverwriteReadOnlyFiles = l.GetBool();
                        y = "";
                    }
                }
                else {
                    z = !l.Matches("DeleteOnAbort");
                    if (!z) {
                        z = !l.IsQuery();
                        if (!z) {
                            y = "" + (DeleteOnAbort);
                        }
                        else {
                            DeleteOnAbort = l.GetBool();
                            y = "";
                        }
                    }
                    else {
                        z = !l.Matches("CloseStreamAfterCompress");
                        if (!z) {
                            z = !l.IsQuery();
                            if (!z) {
                                y = "" + (CloseStreamAfterCompress);
                            }
                            else {
                                CloseStreamAfterCompress = l.GetBool();
                                y = "";
                            }
                        }
                        else {
                            z = !l.Matches("WriteToFile");
                            if (!z) {
                                z = !l.IsQuery();
                                if (!z) {
                                    y = "" + (WriteToFile);
                                }
                                else {
                                    WriteToFile = l.GetBool();
                                    y = "";
                                }
                            }
                            else {
                                y = base.HandleProperty(l);
                            }
                        }
                    }
                }
            }
            return y;
        }

        public void ReportProgress(byte[] l, int P, string M, long f) {
            long y = 0L;
            bool @as = TotalBytes == 0L;
            if (!@as) {
                // Percentage of TotalBytes. For example, 1024 of 4096 gives 25. A zero total gives
                // 0.
                y = (100 * f) / TotalBytes;
            }
            // The chunk is copied only when P bytes are fewer than the buffer length, so the
            // callback never sees stale tail bytes. A full buffer is passed as it is.
            @as = P == 0 || !(P < l.Length);
            if (!@as) {
                byte[] z = new byte[P];
                // make a copy of the data array that's exactly the right size
                Array.Copy(l, 0, z, 0, P);
                NotifyCallback(z, M, f, (int)y);
            }
            else {
                NotifyCallback(l, M, f, (int)y);
            }
        }

        protected internal virtual void NotifyCallback(
        byte[] l, string P, long M, int f) {
            bool y = Callback == null;
            if (!y) {
                Callback.i(l, P, M, f);
            }
            return;
        }

        public void QueryFileNames(string[] l, bool[] P) {
            bool y = Callback == null;
            if (!y) {
                Callback.Mf(l, P);
            }
            return;
        }
        public void NotifyError(string l, int P, int M, string f, bool[] B) {
            bool y = Callback == null;
            if (!y) {
                Callback.x(l, P, M, f, B);
            }
            return;
        }
        public void QueryItemAction(int l, bool[] P) {
            bool y = Callback == null;
            if (!y) {
                Callback.MB(l, P);
            }
            return;
        }
        public void NotifyItemCompleted(int l) {
            bool y = Callback == null;
            if (!y) {
                Callback.fn(l);
            }
            return;
        }
        protected internal string ToNativePath(string l) {
            string y = l.Replace('/', DirectorySeparator);
            return y;
        }

        /// <summary>
        /// Text up to the last ':' is dropped, and native separators become '/'.
        /// </summary>
        protected internal string ToArchiveName(string l) {
            int y = l.LastIndexOf(':');
            bool @as = y == -1;
            if (!@as) {
                l = StringUtil.Substring(l, y + 1);
            }
            string z = l.Replace(DirectorySeparator, '/');
            return z;
        }
        /// <summary>
        /// The root separator is kept. "/x" gives "/" and "C:\\x" gives "C:\\", so a drive root is
        /// never cut to "C:". No separator gives "".
        /// </summary>
        protected internal string GetDirectoryPart(string l) {
            int y = FindLastSeparator(l);
            if (y == 0) {
                string by = StringUtil.Substring(l, 0, 1);
                return by;
            }

            if (y == -1) {
                string by = "";
                return by;
            }
            if (y > 1 && l[y - 1] == ':') {
                string by = StringUtil.Substring(l, 0, y + 1);
                return by;
            }

            string @do = StringUtil.Substring(l, 0, y);
            return @do;
        }

        protected internal string GetFileNamePart(string l) {
            int y = FindLastSeparator(l);
            if (y == -1) {
                string by = l;
                return by;
            }

            string @do = StringUtil.Substring(l, y + 1);
            return @do;
        }

        /// <summary>
        /// Returns the later of '\\' and '/', or -1 if there is neither.
        /// </summary>
        protected internal int FindLastSeparator(string l) {
            int y = l.LastIndexOf('\\');
            int z = l.LastIndexOf('/');

            int @as;
            bool by = y <= z;
            if (!by) {
                z = y;
            }

            @as = z;
            return @as;
        }

        // I N S T A N C E   V A R I A B L E S

        // The callback
        internal ArchiveCallback Callback = null;

        protected internal bool PreserveNames = true;         // whether to overwrite existing files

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
        protected internal static char DirectorySeparator = FilePath.fG();     // default filesystem delimiter
        /// <summary>
        /// Unix-style file systems are treated as case-sensitive for path matching.
        /// </summary>
        protected internal static bool SlashIsSeparator = ('/' == DirectorySeparator);    // Case sensitive on Unix systems
    }
}
