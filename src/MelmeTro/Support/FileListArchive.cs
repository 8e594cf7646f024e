/*
 * Keeps a list of archive items, picks which of them to process, and runs the per-item work that
 * subclasses supply. An extract starts in RunOperation. It checks the busy state, calls Initialize
 * if needed and then Prepare, marks items in SelectedItems whose archive names match the given
 * patterns but not ExcludedFiles, and sums TotalBytes. ProcessItems then asks the callback about
 * each item, drops items with excluded attribute bits, and calls PrepareItem and WriteItem before
 * CompleteOperation. ValidateOutput fills missing archive names and sets SelectedItems from
 * ShouldSkipItem. WriteEntry keeps each written path inside BaseDirectory before passing it to the
 * base. Pattern lists are split on '|', and case sensitivity follows SlashIsSeparator.
 */
using System;
namespace MelmeTro.Support {

    /// <summary>
    /// Archive component over a list of ArchiveItem entries. It handles filters, excluded
    /// attributes and per-item skip flags.
    /// </summary>
    internal abstract class FileListArchive : ArchiveBase {
        /// <summary>
        /// ProcessItems calls this for each item that passes the callback and attribute checks,
        /// right after PrepareItem. If it throws an ArchiveException, the error is reported through
        /// ReportError for that index and the loop goes on to the next item.
        /// </summary>
        protected internal abstract void WriteItem(int index);
        public abstract void Compress();
        /// <summary>
        /// RunOperation calls Initialize only when OperationState is not 1, but it calls Prepare on
        /// every run.
        /// </summary>
        public abstract void Initialize();
        protected internal abstract void Prepare();
        /// <summary>
        /// Called after ProcessItems returns, with OperationState at 1. Any exception it throws
        /// makes RunOperation clear Items and reset the state.
        /// </summary>
        protected internal abstract void CompleteOperation();

        public FileListArchive(object owner)
            : base(owner) {
            OverwriteFiles = true;
            // RecurseSubdirectories has no field initializer, so without this line it would start
            // false. Reset also sets it back to true.
            RecurseSubdirectories = true;
        }
        public override void SetArchivePath(string path) {
            bool notBusy = !base.IsBusy();
            if (!notBusy) {
                ThrowError(125, "Component is busy.");
            }
            try {
                // This resets both stored values of every item to -1 before the path changes.
                this.ResetItemCrcAndSize();
                // ResetOperation releases resources held for the previous archive and sets
                // OperationState to 0, so the next RunOperation calls Initialize again.
                base.ResetOperation();
                base.SetArchivePath(path);
            }
            catch (System.IO.IOException error) {
                HandleException(error);
            }
        }
        protected internal void ResetItemCrcAndSize() {
            int index = 0;
            while (index < Items.Count) {
                Items.Get(index).SetCompressedSize(-1L);
                Items.Get(index).SetCrc(-1L);
                index++;
            }
        }
        /// <summary>
        /// patterns is a '|' separated list. ShouldSkipItem checks it against resolved file paths,
        /// and RunOperation checks it against archive names.
        /// </summary>
        public void SetExcludedFiles(string patterns) {
            bool notBusy = !base.IsBusy();
            if (!notBusy) {
                ThrowError(125, "Component is busy.");
            }
            ExcludedFiles = patterns;
        }

        /// <summary>
        /// The bits match those from ComputeAttributeFlags. An item whose flags share any bit with
        /// this value is skipped in ValidateOutput and in ProcessItems, and 0 excludes nothing.
        /// </summary>
        void SetExcludedAttributes(int flags) {
            bool notBusy = !base.IsBusy();
            if (!notBusy) {
                ThrowError(125, "Component is busy.");
            }
            ExcludedAttributes = flags;
        }
        /// <summary>
        /// A numeric value is tried first. Otherwise letters H, S, A and R set bits 2, 4, 32 and 1,
        /// so "hr" gives 3.
        /// </summary>
        void ParseExcludedAttributes(string value) { // used for convenience converting a string to a number
            int number;
            // Any parse failure, such as a non-numeric string or an overflow, is swallowed, and
            // the letter form is used instead. Letters other than H, S, A and R are ignored, so
            // "xyz" gives 0.
            try {
                number = int.Parse(value);
                SetExcludedAttributes(number);
                return;
            }
            catch (System.Exception) { }
            int flags = 0;

            value = value.ToUpper();
            bool missing = value.IndexOf('H') == -1;
            if (!missing) {
                flags |= 2;
            }
            missing = value.IndexOf('S') == -1;
            if (!missing) {
                flags |= 4;
            }
            missing = value.IndexOf('A') == -1;
            if (!missing) {
                flags |= 32;
            }
            missing = value.IndexOf('R') == -1;
            if (!missing) {
                flags |= 1;
            }

            SetExcludedAttributes(flags);
        }
        /// <summary>
        /// Gives the letter form back in the order H, S, A, R. Bits with no letter, such as 16, are
        /// dropped, so 19 (16|2|1) gives "HR".
        /// </summary>
        public string GetAttributeString() {
            string letters = "";
            bool missing = !((ExcludedAttributes & 2) == 2);
            if (!missing) {
                letters += "H";
            }
            missing = !((ExcludedAttributes & 4) == 4);
            if (!missing) {
                letters += "S";
            }
            missing = !((ExcludedAttributes & 32) == 32);
            if (!missing) {
                letters += "A";
            }
            missing = !((ExcludedAttributes & 1) == 1);
            if (!missing) {
                letters += "R";
            }
            return letters;
        }

        /// <summary>
        /// Reports the ExtractFilesOnly setting.
        /// </summary>
        public bool IsExtractFilesOnly() {
            return extractFilesOnly;
        }
        /// <summary>
        /// There is no busy check here. When set, ProcessItems replaces each processed item's file
        /// path with its file-name part before WriteItem.
        /// </summary>
        public void SetExtractFilesOnly(bool value) {
            extractFilesOnly = value;
        }
        /// <summary>
        /// This is the default PrepareOutputFile uses when a target already exists. The name-clash
        /// callback can still change it for each file.
        /// </summary>
        public void SetOverwriteFiles(bool value) {
            OverwriteFiles = value;
        }
        /// <summary>
        /// This only affects the wildcard subdirectory test in MatchesPatternList.
        /// </summary>
        public void SetRecurseSubdirectories(bool value) {
            bool notBusy = !base.IsBusy();
            if (!notBusy) {
                ThrowError(125, "Component is busy.");
            }
            RecurseSubdirectories = value;
        }
        /// <summary>
        /// Reports the RecurseSubdirectories setting.
        /// </summary>
        public bool GetRecurseSubdirectories() {
            return RecurseSubdirectories;
        }
        public virtual void SetBaseDirectory(string path) {
            // ToNativePath turns '/' into the native separator. An empty path leaves BaseDirectory
            // empty, and IsWithinBaseDirectory then measures against the current directory.
            this.BaseDirectory = ToNativePath(path);
            // A trailing separator is added so that plain concatenation with entry names works.
            // For example, "out" becomes "out/".
            bool condition = path.Equals("") || EndsWithSeparator(path);
            if (!condition) {
                this.BaseDirectory = this.BaseDirectory + ArchiveBase.DirectorySeparator;
            }
        }
        protected internal override string HandleProperty(PropertySet property) {
            string result;
            // excludedattributes is always queried in letter form, even when it was set as a
            // number. For example, setting "3" and then querying gives "HR".
            bool condition = !property.Matches("excludedattributes");
            if (!condition) {
                condition = !property.IsQuery();
                if (!condition) {
                    result = GetAttributeString() ?? "";
                }
                else {
                    ParseExcludedAttributes(property.GetString());
                    result = "";
                }
            }
            else {
                condition = !property.Matches("GuiAvailable");
                if (!condition) {
                    condition = !property.IsQuery();
                    if (!condition) {
                        result = "" + IsGuiAvailable();
                    }
                    else {
                        SetGuiAvailable(property.GetBool());
                        result = "";
                    }
                }
                else {
                    condition = !property.Matches("ExtractFilesOnly");
                    if (!condition) {
                        condition = !property.IsQuery();
                        if (!condition) {
                            result = "" + (IsExtractFilesOnly());
                        }
                        else {
                            SetExtractFilesOnly(property.GetBool());
                            result = "";
                        }
                    }
                    else {
                        result = base.HandleProperty(property);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// This hides the base WriteEntry rather than overriding it, so these checks run only when
        /// it is called through a FileListArchive reference. When WriteToFile is off or the name is
        /// empty, no path is joined, and the base handles streaming alone.
        /// </summary>
        protected internal new bool WriteEntry(string file, string name, DataStream input, long modified, int index) {
            // extracts a file to the target
            bool dateSet;
            bool condition = file.Equals("") || !this.WriteToFile;

            if (!condition) {

                // The entry name is joined to BaseDirectory, and the result must stay inside it.
                // This blocks names such as "../x".
                file = this.BaseDirectory + file;

                condition = IsWithinBaseDirectory(file);
                if (!condition) {
                    throw new ArchiveException(112, "Can't write file " + file + ": the path lies outside the target directory.");
                }

                // Missing parent directories are created before the directory check. If they
                // cannot be created, EnsureDirectory throws code 113.
                EnsureDirectory(file);

                //  Ensure we're not trying to write over a directory
                condition = !IsDirectory(file);
                if (!condition) {
                    // A name ending in '/' is a directory entry. It needs no data and may match an
                    // existing directory. Any other name that clashes with a directory is refused
                    // with code 112.
                    condition = name.EndsWith("/");
                    if (!condition) {
                        throw new ArchiveException(112, "Can't write file " + file + ": a directory of that name already exists.");
                    }
                    else {
                        // Just set the date and be done.
                        dateSet = new FilePath(file).SetLastModified(modified);
                        return true;
                    }
                }
            }

            try {
                // An IOException from the base, including its refusal to overwrite the archive
                // itself, goes to HandleException. That method always throws, so the return false
                // below is never reached.
                return base.WriteEntry(file, name, input, modified, index);
            }
            catch (System.IO.IOException error) {
                this.HandleException(error);
                return false;
            }
        }

        // Checks to see if file that is to be compressed/encrypted actually
        // needs to be compressed or encrypted
        protected internal bool ShouldSkipItem(int index) {
            bool condition;
            // The checks run in this order: an empty file path (such as a stream item) is never
            // skipped; any shared excluded attribute bit skips the item (for example, 2 & 3 = 2);
            // the archive file itself is skipped; last comes the ExcludedFiles test.
            condition = !Items.Get(index).GetFilePath().Equals("");
            if (!condition) {
                return false;
            }
            condition = (ExcludedAttributes & Items.Get(index).GetAttributeFlags()) == 0;
            if (!condition) {
                return true;
            }
            condition = ArchivePath.Equals("");
            if (!condition) {
                string itemPath = (new FilePath(Items.Get(index).GetFilePath())).GetFullPath();
                string archivePath = (new FilePath(ArchivePath)).GetFullPath();
                // This compares the full paths with exact string equality, so it is case-sensitive
                // even where EqualsPath is not.
                condition = !itemPath.Equals(archivePath);
                if (!condition) {
                    return true;
                }
            }

            // With resolvePaths true, relative directories in both the item path and each pattern
            // become full paths before any comparison.
            return this.MatchesPatternList(Items.Get(index).GetFilePath(), this.ExcludedFiles, true);
        }

        // Checks to see if file is valid to open
        protected internal bool CheckInputFile(string file, int index) {
            // Returns false for a stream item that has an archive name, for a directory, or for a
            // file that opens for reading. Returns true for an empty path, or for an unreadable
            // file once ReportError returns because the callback ignored the error.
            bool condition = Items.Get(index).GetStream() == null;
            if (!condition) {
                condition = !(Items.Get(index).GetArchiveName().Length == 0);
                if (!condition) {
                    throw new ArchiveException(124, "Must specify a compressed name when using the InputStream functionality.");
                }
                return false;
            }

            condition = !file.Equals("");
            if (!condition) {
                return true;
            }
            condition = !(new FilePath(file)).IsDirectory();
            if (!condition) {
                return false;
            }

            try {
                string path = file;

                // The file is opened and closed at once only to show it can be read; its data is
                // read later.
                new FileReader(path).Close();
            }
            catch (System.IO.IOException) {
                ReportError("Could not open file for read.", 111, index, file);
                return true;
            }
            return false;

        }

        // Called before compress, decompress, and extract.
        protected internal override bool ValidateOutput() {
            // Unlike the base, this resets the state first. Then every item gets a default archive
            // name, a selection flag and, if selected, a share of TotalBytes.
            bool condition;
            condition = !base.IsBusy();
            if (!condition) {
                ThrowError(125, "Component is busy.");
            }
            // After this, OperationState is 0, so the busy check inside the base ValidateOutput
            // that follows always passes.
            base.ResetOperation();
            TotalBytes = 0;
            // The array is rebuilt, all false, only when it is too short. It is never shrunk, so
            // it may be longer than Items. For example, with 3 items and length 0 it becomes
            // bool[3].
            condition = SelectedItems.Length >= Items.Count;
            if (!condition) {
                SelectedItems = new bool[Items.Count];
            }
            condition = base.ValidateOutput();
            if (!condition) {
                return false;
            }

            int index = 0;
            while (index < Items.Count) {
                condition = !Items.Get(index).GetArchiveName().Equals("");
                if (!condition) {
                    // For example, a file path "docs/a.txt" gives the archive name "a.txt".
                    Items.Get(index).SetArchiveName(GetFileNamePart(Items.Get(index).GetFilePath()));
                }
                // Files to be added
                bool skip = ShouldSkipItem(index);
                // SelectedItems holds the opposite of ShouldSkipItem, so true means the item is
                // processed. Only processed items add to TotalBytes.
                SelectedItems[index] = !skip;
                condition = skip;
                if (!condition) {
                    condition = Items.Get(index).GetStream() == null;
                    if (!condition) {
                        // Stream items count their stream length, and other items count their
                        // stored size.
                        TotalBytes += Items.Get(index).GetStream().GetIntLength();
                    }
                    else {
                        TotalBytes += Items.Get(index).GetSize();
                    }
                }
                index++;
            }
            return true;
        }
        void ProcessItems(bool filtered) {

            // With state 3, IsBusy is true for the whole loop, so setters that check it throw 125
            // if a callback calls them.
            OperationState = 3; // ADD operation

            int index = 0;
            // An abort stops the loop before the next item starts, and the items left get no
            // callbacks.
            while (index < Items.Count && !AbortRequested) {
                bool[] skip;
                skip = new bool[1];
                bool[] skipFlags = skip;
                int first = 0;
                // The callback may change the default. Without filtering, the default is false and
                // the item is processed.
                skipFlags[first] = filtered ? !SelectedItems[index] : false;
                this.QueryItemAction(index, skip);
                bool condition = !skip[0];
                if (!condition) {
                    index++;
                    continue;
                }

                // Items skipped here or by the callback get no NotifyItemCompleted call.
                condition = (Items.Get(index).GetAttributeFlags() & ExcludedAttributes) == 0;
                if (!condition) {
                    index++;
                    continue;
                }

                PrepareItem(index);
                try {
                    condition = !IsExtractFilesOnly();
                    if (!condition) {
                        // This overwrites the item's stored file path, so the shortened path stays
                        // after the operation.
                        Items.Get(index).SetFilePath(GetFileNamePart(Items.Get(index).GetFilePath()));
                    }
                    WriteItem(index);
                }
                catch (ArchiveException error) {
                    // The state is set to ready while the error is reported, so the callback can
                    // query state. It is then set back to adding.
                    OperationState = 1;
                    // ReportError throws unless the callback ignores the error. In that case
                    // ProcessItems exits with state 1, and RunOperation's catch clears Items and
                    // resets the state.
                    ReportError(error.Message, error.GetCode(), index, Items.Get(index).GetFilePath());
                    OperationState = 3;
                }

                NotifyItemCompleted(index);

                index = index + 1;
            }
            OperationState = 1; // Ready
        }

        protected internal virtual void PrepareItem(int index) {
        }

        /// <summary>
        /// An item is skipped when it matches the pattern list patterns and does not match the
        /// ExcludedFiles list.
        /// TotalBytes counts only the items that are kept. A busy component is refused with its
        /// running operation left as it is; on any other failure the list is cleared and the state
        /// reset before the error is thrown.
        /// </summary>
        void RunOperation(bool filtered, string patterns) { // Setup
            bool condition = !base.IsBusy();
            if (!condition) {
                ThrowError(125, "Component is busy.");
            }
            try {
                AbortRequested = false;
                int index;

                // ProcessItems leaves the state at 1, so a second run on the same component skips
                // Initialize unless ResetOperation, for example through SetArchivePath, came in
                // between.
                condition = OperationState == 1;
                if (!condition) {
                    Initialize();
                }
                Prepare();

                BytesDone = 0L;
                TotalBytes = 0L;

                condition = !filtered;
                if (!condition) {
                    condition = SelectedItems.Length >= Items.Count;
                    if (!condition) {
                        SelectedItems = new bool[Items.Count];
                    }
                    index = 0;
                    while (index < Items.Count) {
                        bool[] selected = SelectedItems;
                        int slot = index;
                        bool match;
                        // Archive names are matched without path resolution. For example, with
                        // patterns "*.txt" and ExcludedFiles "b.txt", "a.txt" is selected and
                        // "b.txt" is not.
                        if (this.MatchesPatternList(Items.Get(index).GetArchiveName(), patterns, false)) {
                            match = !this.MatchesPatternList(Items.Get(index).GetArchiveName(), this.ExcludedFiles, false);
                        }
                        else {
                            match = false;
                        }
                        selected[slot] = match;
                        condition = !SelectedItems[index];
                        if (!condition) {
                            TotalBytes = TotalBytes + Items.Get(index).GetSize();
                        }
                        index = index + 1;
                    }
                }
                else {
                    index = 0;
                    while (index < Items.Count) {
                        // Without filtering, every item's size is counted, including items that
                        // the callback or attribute checks later skip.
                        TotalBytes = TotalBytes + Items.Get(index).GetSize();
                        index = index + 1;
                    }
                }

                ProcessItems(filtered);
                CompleteOperation();
            }
            catch (System.Exception error) {
                // Any failure, including an error the callback did not ignore, empties the item
                // list before the exception is thrown again.
                Items.Clear();
                base.ResetOperation();
                HandleException(error);
            }
        }
        public virtual void ExtractAll() {
            // The pattern string is not read when filtering is off.
            RunOperation(false, "");
        }
        public virtual void Extract(string patterns) {
            // patterns is a '|' separated list, such as "*.txt|docs/".
            RunOperation(true, patterns);
        }
        protected internal virtual void AddItem() {
            Items.Add(new ArchiveItem());
        }
        public virtual void Reset() {
            // SetArchivePath comes first, so a busy component throws 125 before anything is
            // cleared. Item values are reset before Items itself is emptied. ExtractFilesOnly and
            // the base flags such as DeleteOnAbort are not touched here.
            SetArchivePath("");

            Items.Clear();
            SetExcludedAttributes(0);
            SetIgnoreErrors(false);
            SetStreamOutput(false);

            SetExcludedFiles("");
            SetBaseDirectory("");
            SetOverwriteFiles(true);
            SetRecurseSubdirectories(true);

            SetEncodingName("");
            AbortRequested = false;
        }
        public override void Dispose(bool disposing) {
            // Reset clears the items and settings before the base releases resources.
            Reset();
            base.Dispose(disposing);
        }
        // returns true if the inclusion test(s) are satisfied
        protected internal bool MatchesPatternList(string name, string patterns, bool resolvePaths) {
            // Returns true as soon as any pattern passes one of three tests: identical path, a
            // directory pattern containing the name, or a matching file name in the right
            // directory.
            bool matched = false;
            // Tokens are trimmed and empty ones are skipped, so an empty list matches nothing.
            StringTokenizer tokenizer = new StringTokenizer(patterns, "|");
            while (tokenizer.HasMoreTokens()) {
                string pattern = tokenizer.NextToken().Trim(); // Eliminate whitespace
                string directory;
                System.IO.IOException ignoredError;
                string patternFile, nameFile;
                if (pattern.Length == 0) {
                    continue;
                }

                // Directory parts are turned into full paths ending in a separator. If this raises
                // an IOException, only that pattern is skipped.
                if (resolvePaths) {
                    if (!GetDirectoryPart(pattern).Equals("")) {
                        try {
                            directory = new FilePath(GetDirectoryPart(pattern)).GetFullPath();
                            if (!this.EndsWithSeparator(directory)) {
                                directory += ArchiveBase.DirectorySeparator;
                            }
                            pattern = directory + GetFileNamePart(pattern);
                        }
                        catch (System.IO.IOException ex) {
                            ignoredError = ex;
                            continue;
                        }
                    }
                    if (!GetDirectoryPart(name).Equals("")) {
                        try {
                            directory = new FilePath(GetDirectoryPart(name)).GetFullPath();
                            if (!this.EndsWithSeparator(directory)) {
                                directory += ArchiveBase.DirectorySeparator;
                            }
                            name = directory + GetFileNamePart(name);
                        }
                        catch (System.IO.IOException ex) {
                            ignoredError = ex;
                            continue;
                        }
                    }
                }

                // Test Option I: Identical paths
                if (this.EqualsPath(name, pattern)) {
                    matched = true;
                    break;
                }

                // Test Option II: Path is entire directory, and name is a file within the directory
                // test if the input path is a directory's name
                if (this.EndsWithSeparator(pattern)) {

                    // test if file is within the directory path?
                    if (pattern.Length <= name.Length) {
                        if (this.EqualsPath(StringUtil.Substring(name, 0, pattern.Length), pattern)) {
                            matched = true;
                            break;
                        }
                    }
                    else {
                        // A pattern longer than the name can still match when the name is the
                        // directory itself. For example, "docs" plus '/' equals "docs/".
                        if (!this.EndsWithSeparator(name)) {
                            if (this.EqualsPath(name + "\\", pattern) || this.EqualsPath(name + "/", pattern)) {
                                matched = true;
                                break;
                            }
                        }
                    }
                }

                // Test Option III: File names match, and the file is within directory
                patternFile = this.GetFileNamePart(pattern);

                if (!patternFile.Equals(pattern)) {
                    if (this.EqualsPath(GetDirectoryPart(pattern), GetDirectoryPart(name)) ||
                    (RecurseSubdirectories && this.StartsWithPath(GetDirectoryPart(name), GetDirectoryPart(pattern)) && this.HasWildcards(pattern))) {

                        nameFile = GetFileNamePart(name);
                        if (nameFile.Length > 0) {
                            if (this.MatchesWildcard(nameFile, patternFile)) {
                                matched = true;
                                break;
                            }
                        }
                    }
                }
                else {
                    // A pattern with no directory matches the file-name part in any directory, but
                    // only if it has wildcards. For example, "*.txt" matches "a/b.txt", while a
                    // plain name must pass the identical-path test.
                    if (this.HasWildcards(pattern) && this.MatchesWildcard(GetFileNamePart(name), pattern)) {
                        matched = true;
                        break;
                    }
                }
            }
            return matched;
        }

        protected internal bool EqualsPath(string first, string second) {
            // Only the native separator is mapped to '/'. Case is folded only where '/' is not the
            // separator, so on such systems "A\\b" equals "a/B".
            first = first.Replace(ArchiveBase.DirectorySeparator, '/');
            second = second.Replace(ArchiveBase.DirectorySeparator, '/');
            bool result;
            bool caseSensitive = ArchiveBase.SlashIsSeparator;
            if (!caseSensitive) { // case insensitive
                first = first.ToUpper();
                second = second.ToUpper();
            }
            result = first.Equals(second);
            return result;
        }
        protected internal bool StartsWithPath(string path, string prefix) {

            // Unlike EqualsPath, this does not normalize separators before comparing.
            bool result;
            bool caseSensitive = ArchiveBase.SlashIsSeparator;
            if (!caseSensitive) { // case insensitive
                path = path.ToUpper();
                prefix = prefix.ToUpper();
            }
            result = path.StartsWith(prefix);
            return result;
        }
        protected internal bool MatchesWildcard(string name, string pattern) {
            bool result;
            // Both sides are upper-cased because WildcardMatcher compares characters exactly.
            bool caseSensitive = ArchiveBase.SlashIsSeparator;
            if (!caseSensitive) { // case insensitive
                name = name.ToUpper();
                pattern = pattern.ToUpper();
            }
            result = WildcardMatcher.MatchesPattern(name, pattern);
            return result;
        }
        protected internal bool HasWildcards(string pattern) {
            // '<' counts as a wildcard because it opens a character class in WildcardMatcher.
            int index = 0;
            while (index < pattern.Length) {
                char c = pattern[index];
                // Returns true when the string contains a wildcard character.
                bool plain = c != '?' && c != '*' && c != '<';
                if (!plain) {
                    return true;
                }
                index++;
            }
            return false;
        }

        protected internal bool IsDirectory(string path) {
            return new FilePath(path).IsDirectory();
        }

        private bool IsWithinBaseDirectory(string path) {
            // Path.GetFullPath resolves ".." segments first. For example, with base "out/", the
            // path "out/../x" resolves outside it and is refused.
            string basePath = System.IO.Path.GetFullPath(this.BaseDirectory.Length == 0 ? "." : this.BaseDirectory);
            if (!EndsWithSeparator(basePath)) {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            // The base path ends with a separator so that "out2" does not count as inside "out".
            return fullPath.StartsWith(basePath, ArchiveBase.SlashIsSeparator ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both '/' and '\\' count on every platform, and an empty string gives false.
        /// </summary>
        protected internal bool EndsWithSeparator(string path) {
            char last;
            bool notEmpty = !(path.Length == 0);
            if (!notEmpty) {
                return false;
            }
            last = path[path.Length - 1];
            return (last == '/' || last == '\\');
        }

        // I N S T A N C E   V A R I A B L E S

        protected internal string BaseDirectory = "";
        protected internal ArchiveItemList Items = new ArchiveItemList();

        /// <summary>
        /// Indexed like Items, and true means the item is processed. Only the first Items.Count
        /// entries are used.
        /// </summary>
        protected internal bool[] SelectedItems = new bool[0]; // array of flags, one per item

        protected internal string ExcludedFiles = ""; // pattern list
        protected internal int ExcludedAttributes = 0; // This attribute exclude flag based on Windows attributes

        protected internal static int ChunkSize = 256;     // default filereadsize

        private bool extractFilesOnly = false;
        /// <summary>
        /// Set true by the constructor and by Reset.
        /// </summary>
        protected internal bool RecurseSubdirectories;
    }
}
