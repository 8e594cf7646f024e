using System;
namespace MelmeTro.Support {

    /// <summary>
    /// Archive component over a list of ArchiveItem entries. It handles filters, excluded
    /// attributes and per-item skip flags.
    /// </summary>
    internal abstract class FileListArchive : ArchiveBase {
        protected internal abstract void WriteItem(int l);
        public abstract void Close();
        public abstract void Initialize();
        protected internal abstract void Prepare();
        protected internal abstract void CompleteOperation();

        public FileListArchive(object l)
            : base(l) {
            PreserveNames = true;
            AllowUpdate = true;
        }
        public override void SetArchivePath(string l) {
            bool z = !base.IsBusy();
            if (!z) {
                ThrowError(125, "Component is busy.");
            }
            try {
                // This calls the new IsBusy, which resets both stored values of every item to -1
                // before the path changes.
                this.IsBusy();
                base.ResetOperation();
                base.SetArchivePath(l);
            }
            catch (System.IO.IOException y) {
                HandleException(y);
            }
        }
        protected internal new void IsBusy() {
            int y = 0;
            while (y < Items.Count) {
                ((ArchiveItem)Items.fW(y)).fi(-1L);
                ((ArchiveItem)Items.fW(y)).fc(-1L);
                y++;
            }
        }
        public void SetPassword(string l) {
            bool y = !base.IsBusy();
            if (!y) {
                ThrowError(125, "Component is busy.");
            }
            Password = l;
        }

        void SetExcludedAttributes(int l) {
            bool y = !base.IsBusy();
            if (!y) {
                ThrowError(125, "Component is busy.");
            }
            AttributeFlags = l;
        }
        /// <summary>
        /// A numeric value is tried first. Otherwise letters H, S, A and R set bits 2, 4, 32 and 1,
        /// so "hr" gives 3.
        /// </summary>
        void ParseExcludedAttributes(string l) { // used for convenience converting a string to a number
            int y;
            try {
                y = int.Parse(l);
                SetExcludedAttributes(y);
                return;
            }
            catch (System.Exception) { }
            int @as = 0;

            l = l.ToUpper();
            bool by = l.IndexOf('H') == -1;
            if (!by) {
                @as |= 2;
            }
            by = l.IndexOf('S') == -1;
            if (!by) {
                @as |= 4;
            }
            by = l.IndexOf('A') == -1;
            if (!by) {
                @as |= 32;
            }
            by = l.IndexOf('R') == -1;
            if (!by) {
                @as |= 1;
            }

            SetExcludedAttributes(@as);
        }
        public string GetAttributeString() {
            string y = "";
            bool @as = !((AttributeFlags & 2) == 2);
            if (!@as) {
                y += "H";
            }
            @as = !((AttributeFlags & 4) == 4);
            if (!@as) {
                y += "S";
            }
            @as = !((AttributeFlags & 32) == 32);
            if (!@as) {
                y += "A";
            }
            @as = !((AttributeFlags & 1) == 1);
            if (!@as) {
                y += "R";
            }
            string cb = y;
            return cb;
        }

        /// <summary>
        /// This hides the base ResetOperation and only reports the ExtractFilesOnly setting.
        /// </summary>
        public new bool ResetOperation() {
            bool y = extractFilesOnly;
            return y;
        }
        public void SetModified(bool l) {
            extractFilesOnly = l;
        }
        public void SetPreserveNames(bool l) {
            PreserveNames = l;
        }
        public void SetAllowUpdate(bool l) {
            bool y = !base.IsBusy();
            if (!y) {
                ThrowError(125, "Component is busy.");
            }
            AllowUpdate = l;
        }
        /// <summary>
        /// This hides the base IsStreamOutput and returns AllowUpdate.
        /// </summary>
        public new bool IsStreamOutput() {
            bool y = AllowUpdate;
            return y;
        }
        public virtual void SetBaseDirectory(string l) {
            this.BaseDirectory = ToNativePath(l);
            // A trailing separator is added so that plain concatenation with entry names works.
            // For example, "out" becomes "out/".
            bool y = l.Equals("") || EndsWithSeparator(l);
            if (!y) {
                this.BaseDirectory = this.BaseDirectory + ArchiveBase.DirectorySeparator;
            }
        }
        protected internal override string HandleProperty(PropertySet l) {
            string y;
            bool z = !l.Matches("excludedattributes");
            if (!z) {
                z = !l.IsQuery();
                if (!z) {
                    y = GetAttributeString() ?? "";
                }
                else {
                    ParseExcludedAttributes(l.GetString());
                    y = "";
                }
            }
            else {
                z = !l.Matches("GuiAvailable");
                if (!z) {
                    z = !l.IsQuery();
                    if (!z) {
                        y = "" + (((ComponentBase)this).fo());
                    }
                    else {
                        MA(l.GetBool());
                        y = "";
                    }
                }
                else {
                    z = !l.Matches("ExtractFilesOnly");
                    if (!z) {
                        z = !l.IsQuery();
                        if (!z) {
                            y = "" + (ResetOperation());
                        }
                        else {
                            SetModified(l.GetBool());
                            y = "";
                        }
                    }
                    else {
                        y = base.HandleProperty(l);
                    }
                }
            }
            return y;
        }

        protected internal new bool WriteEntry(string l, string P, DataStream M, long f, int B) {
            // extracts a file to the target
            bool y;
            bool by = l.Equals("") || !this.WriteToFile;

            if (!by) {

                // The entry name is joined to BaseDirectory, and the result must stay inside it.
                // This blocks names such as "../x".
                l = this.BaseDirectory + l;

                by = IsWithinBaseDirectory(l);
                if (!by) {
                    throw new ArchiveException(112, "Can't write file " + l + ": the path lies outside the target directory.");
                }

                EnsureDirectory(l);

                //  Ensure we're not trying to write over a directory
                by = !IsDirectory(l);
                if (!by) {
                    by = P.EndsWith("/");
                    if (!by) {
                        throw new ArchiveException(112, "Can't write file " + l + ": a directory of that name already exists.");
                    }
                    else {
                        // Just set the date and be done.
                        y = new FilePath(l).ff(f);
                        return true;
                    }
                }
            }

            try {
                return base.WriteEntry(l, P, M, f, B);
            }
            catch (System.IO.IOException dd) {
                this.HandleException(dd);
                return false;
            }
        }

        // Checks to see if file that is to be compressed/encrypted actually
        // needs to be compressed or encrypted
        protected internal bool ShouldSkipItem(int l) {
            bool by;
            by = !((ArchiveItem)Items.fW(l)).fQ().Equals("");
            if (!by) {
                return false;
            }
            by = (AttributeFlags & ((ArchiveItem)Items.fW(l)).fU()) == 0;
            if (!by) {
                return true;
            }
            by = ArchivePath.Equals("");
            if (!by) {
                string y = (new FilePath(((ArchiveItem)Items.fW(l)).fQ())).ff();
                string z = (new FilePath(ArchivePath)).ff();
                by = !y.Equals(z);
                if (!by) {
                    return true;
                }
            }

            return this.MatchesPatternList(((ArchiveItem)Items.fW(l)).fQ(), this.Password, true);
        }

        // Checks to see if file is valid to open
        protected internal bool CheckInputFile(string l, int P) {
            bool by = ((ArchiveItem)Items.fW(P)).fA() == null;
            if (!by) {
                by = !(((ArchiveItem)Items.fW(P)).fi().Length == 0);
                if (!by) {
                    throw new ArchiveException(124, "Must specify a compressed name when using the InputStream functionality.");
                }
                return false;
            }

            by = !l.Equals("");
            if (!by) {
                return true;
            }
            by = !(new FilePath(l)).fx();
            if (!by) {
                return false;
            }

            try {
                string y = l;

                new FileReader(y).Close();
            }
            catch (System.IO.IOException) {
                ReportError("Could not open file for read.", 111, P, l);
                return true;
            }
            return false;

        }

        // Called before compress, decompress, and extract.
        protected internal override bool ValidateOutput() {
            bool by;
            by = !base.IsBusy();
            if (!by) {
                ThrowError(125, "Component is busy.");
            }
            base.ResetOperation();
            TotalBytes = 0;
            by = SkippedItems.Length >= Items.Count;
            if (!by) {
                SkippedItems = new bool[Items.Count];
            }
            by = base.ValidateOutput();
            if (!by) {
                return false;
            }

            int y = 0;
            while (y < Items.Count) {
                by = !((ArchiveItem)Items.fW(y)).fi().Equals("");
                if (!by) {
                    ((ArchiveItem)Items.fW(y)).fK(GetFileNamePart(((ArchiveItem)Items.fW(y)).fQ()));
                }
                // Files to be added
                bool z = ShouldSkipItem(y);
                // SkippedItems holds the opposite of ShouldSkipItem, so true means the item is
                // processed. Only processed items add to TotalBytes.
                SkippedItems[y] = !z;
                by = z;
                if (!by) {
                    by = ((ArchiveItem)Items.fW(y)).fA() == null;
                    if (!by) {
                        TotalBytes += ((ArchiveItem)Items.fW(y)).fA().MA();
                    }
                    else {
                        TotalBytes += ((ArchiveItem)Items.fW(y)).fs();
                    }
                }
                y++;
            }
            return true;
        }
        void ProcessItems(bool l) {

            OperationState = 3; // ADD operation

            int y = 0;
            while (y < Items.Count && !AbortRequested) {
                bool[] z;
                z = new bool[1];
                bool[] cb = z;
                int dc = 0;
                // The callback may change the default. Without filtering, the default is false and
                // the item is processed.
                cb[dc] = l ? !SkippedItems[y] : false;
                this.QueryItemAction(y, z);
                bool by = !z[0];
                if (!by) {
                    y++;
                    continue;
                }

                by = (((ArchiveItem)Items.fW(y)).fU() & AttributeFlags) == 0;
                if (!by) {
                    y++;
                    continue;
                }

                PrepareItem(y);
                try {
                    by = !ResetOperation();
                    if (!by) {
                        ((ArchiveItem)Items.fW(y)).fs(GetFileNamePart(((ArchiveItem)Items.fW(y)).fQ()));
                    }
                    WriteItem(y);
                }
                catch (ArchiveException @as) {
                    // The state is set to ready while the error is reported, so the callback can
                    // query state. It is then set back to adding.
                    OperationState = 1;
                    ReportError(@as.Message, @as.GetCode(), y, ((ArchiveItem)Items.fW(y)).fQ());
                    OperationState = 3;
                }

                NotifyItemCompleted(y);

                y = y + 1;
            }
            OperationState = 1; // Ready
        }

        protected internal virtual void PrepareItem(int l) {
        }

        /// <summary>
        /// An item is skipped when it matches pattern list P and does not match the Password list.
        /// TotalBytes counts only the items that are kept. A busy component is refused with its
        /// running operation left as it is; on any other failure the list is cleared and the state
        /// reset before the error is thrown.
        /// </summary>
        void RunOperation(bool l, string P) { // Setup
            bool @as = !base.IsBusy();
            if (!@as) {
                ThrowError(125, "Component is busy.");
            }
            try {
                AbortRequested = false;
                int y;

                @as = OperationState == 1;
                if (!@as) {
                    Initialize();
                }
                Prepare();

                BytesDone = 0L;
                TotalBytes = 0L;

                @as = !l;
                if (!@as) {
                    @as = SkippedItems.Length >= Items.Count;
                    if (!@as) {
                        SkippedItems = new bool[Items.Count];
                    }
                    y = 0;
                    while (y < Items.Count) {
                        bool[] by = SkippedItems;
                        int cb = y;
                        bool dc;
                        if (this.MatchesPatternList(((ArchiveItem)Items.fW(y)).fi(), P, false)) {
                            dc = !this.MatchesPatternList(((ArchiveItem)Items.fW(y)).fi(), this.Password, false);
                        }
                        else {
                            dc = false;
                        }
                        by[cb] = dc;
                        @as = !SkippedItems[y];
                        if (!@as) {
                            TotalBytes = TotalBytes + ((ArchiveItem)Items.fW(y)).fs();
                        }
                        y = y + 1;
                    }
                }
                else {
                    y = 0;
                    while (y < Items.Count) {
                        TotalBytes = TotalBytes + ((ArchiveItem)Items.fW(y)).fs();
                        y = y + 1;
                    }
                }

                ProcessItems(l);
                CompleteOperation();
            }
            catch (System.Exception z) {
                Items.Clear();
                base.ResetOperation();
                HandleException(z);
            }
        }
        public new virtual void GetArchivePath() {
            RunOperation(false, "");
        }
        public virtual void CompressWithExclusions(string l) {
            RunOperation(true, l);
        }
        protected internal virtual void AddItem() {
            Items.Add(new ArchiveItem());
        }
        public virtual void Reset() {
            SetArchivePath("");

            Items.Clear();
            SetExcludedAttributes(0);
            SetIgnoreErrors(false);
            SetStreamOutput(false);

            SetPassword("");
            SetBaseDirectory("");
            SetPreserveNames(true);
            SetAllowUpdate(true);

            SetEncodingName("");
            AbortRequested = false;
        }
        public override void Dispose(bool l) {
            Reset();
            base.Dispose(l);
        }
        // returns true if the inclusion test(s) are satisfied
        protected internal bool MatchesPatternList(string k, string i, bool l) {
            bool dd = false;
            StringTokenizer y = new StringTokenizer(i, "|");
            while (y.fP()) {
                string z = y.fM().Trim(); // Eliminate whitespace
                string @as;
                System.IO.IOException by;
                string cb, dc;
                if (z.Length == 0) {
                    continue;
                }

                if (l) {
                    if (!GetDirectoryPart(z).Equals("")) {
                        try {
                            @as = new FilePath(GetDirectoryPart(z)).ff();
                            if (!this.EndsWithSeparator(@as)) {
                                @as += ArchiveBase.DirectorySeparator;
                            }
                            z = @as + GetFileNamePart(z);
                        }
                        catch (System.IO.IOException dh) {
                            by = dh;
                            continue;
                        }
                    }
                    if (!GetDirectoryPart(k).Equals("")) {
                        try {
                            @as = new FilePath(GetDirectoryPart(k)).ff();
                            if (!this.EndsWithSeparator(@as)) {
                                @as += ArchiveBase.DirectorySeparator;
                            }
                            k = @as + GetFileNamePart(k);
                        }
                        catch (System.IO.IOException di) {
                            by = di;
                            continue;
                        }
                    }
                }

                // Test Option I: Identical paths
                if (this.EqualsPath(k, z)) {
                    dd = true;
                    break;
                }

                // Test Option II: Path is entire directory, and name is a file within the directory
                // test if the input path is a directory's name
                if (this.EndsWithSeparator(z)) {

                    // test if file is within the directory path?
                    if (z.Length <= k.Length) {
                        if (this.EqualsPath(StringUtil.Substring(k, 0, z.Length), z)) {
                            dd = true;
                            break;
                        }
                    }
                    else {
                        if (!this.EndsWithSeparator(k)) {
                            if (this.EqualsPath(k + "\\", z) || this.EqualsPath(k + "/", z)) {
                                dd = true;
                                break;
                            }
                        }
                    }
                }

                // Test Option III: File names match, and the file is within directory
                cb = this.GetFileNamePart(z);

                if (!cb.Equals(z)) {
                    if (this.EqualsPath(GetDirectoryPart(z), GetDirectoryPart(k)) ||
                    (AllowUpdate && this.StartsWithPath(GetDirectoryPart(k), GetDirectoryPart(z)) && this.HasNoWildcards(z))) {

                        dc = GetFileNamePart(k);
                        if (dc.Length > 0) {
                            if (this.MatchesWildcard(dc, cb)) {
                                dd = true;
                                break;
                            }
                        }
                    }
                }
                else {
                    if (this.HasNoWildcards(z) && this.MatchesWildcard(GetFileNamePart(k), z)) {
                        dd = true;
                        break;
                    }
                }
            }
            return dd;
        }

        protected internal bool EqualsPath(string l, string P) {
            l = l.Replace(ArchiveBase.DirectorySeparator, '/');
            P = P.Replace(ArchiveBase.DirectorySeparator, '/');
            bool y;
            bool z = ArchiveBase.SlashIsSeparator;
            if (!z) { // case insensitive
                l = l.ToUpper();
                P = P.ToUpper();
            }
            y = l.Equals(P);
            return y;
        }
        protected internal bool StartsWithPath(string l, string P) {

            bool y;
            bool z = ArchiveBase.SlashIsSeparator;
            if (!z) { // case insensitive
                l = l.ToUpper();
                P = P.ToUpper();
            }
            y = l.StartsWith(P);
            return y;
        }
        protected internal bool MatchesWildcard(string l, string P) {
            bool y;
            bool z = ArchiveBase.SlashIsSeparator;
            if (!z) { // case insensitive
                l = l.ToUpper();
                P = P.ToUpper();
            }
            y = WildcardMatcher.MatchesPattern(l, P);
            return y;
        }
        protected internal bool HasNoWildcards(string l) {
            int y = 0;
            while (y < l.Length) {
                char z = l[y];
                // Returns true when the string contains a wildcard character, the reverse of what
                // the name says.
                bool by = z != '?' && z != '*' && z != '<';
                if (!by) {
                    return true;
                }
                y++;
            }
            return false;
        }

        protected internal bool IsDirectory(string l) {
            bool y = new FilePath(l).fx();
            return y;
        }

        private bool IsWithinBaseDirectory(string l) {
            string y = System.IO.Path.GetFullPath(this.BaseDirectory.Length == 0 ? "." : this.BaseDirectory);
            if (!EndsWithSeparator(y)) {
                y += System.IO.Path.DirectorySeparatorChar;
            }
            string z = System.IO.Path.GetFullPath(l);
            // The base path ends with a separator so that "out2" does not count as inside "out".
            return z.StartsWith(y, ArchiveBase.SlashIsSeparator ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        protected internal bool EndsWithSeparator(string l) {
            char y;
            bool @as = !(l.Length == 0);
            if (!@as) {
                return false;
            }
            y = l[l.Length - 1];
            return (y == '/' || y == '\\');
        }

        // I N S T A N C E   V A R I A B L E S

        protected internal string BaseDirectory = "";
        protected internal ItemList2 Items = new ItemList2();

        protected internal bool[] SkippedItems = new bool[0]; // array of flags, one per item

        protected internal string Password = ""; // pattern list
        protected internal int AttributeFlags = 0; // This attribute exclude flag based on Windows attributes

        protected internal static int ChunkSize = 256;     // default filereadsize

        private bool extractFilesOnly = false;
        protected internal bool AllowUpdate;
    }
}
