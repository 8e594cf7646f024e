namespace MelmeTro
{
    /// <summary>
    /// What an operation sees of the engine: its inputs, its output item, and calls to other feeds.
    /// </summary>
    public interface MIRORELContext
    {
        string GetInput(string name);

        string GetInput(string name, int index);

        int GetInputCount(string name);

        void SetOutput(string name, string value);

        void SetOutput(string name, string value, int index);

        void PushItem();

        void PushItem(string title, string description);

        MIRORELItem GetInputItem();

        MIRORELItem GetOutputItem();

        MIRORELItem GetMetaItem();

        MIRORELItem CreateItem();

        string MapPath(string path);

        void Call(string feed, MIRORELItem input, MIRORELCallback callback);

        void Call(string feed, MIRORELItem input, MIRORELCallback callback, MIRORELItem meta);

        void Call(string feed, MIRORELItem input, MIRORELCallback callback, MIRORELItem output, MIRORELItem meta);

        MIRORELItem[] GetFeed(string feed, MIRORELItem input);
    }

    /// <summary>
    /// An operation plug-in: Info() describes it in the mirorel:info dialect, Exec runs it.
    /// </summary>
    public interface MIRORELOperation
    {
        string Info();

        void Exec(MIRORELContext ctx);
    }

    public interface MIRORELCallback
    {
        void FireItem(MIRORELItem item);
    }

    public interface MIRORELFileService
    {
        System.IO.Stream Open(string fileName, string mode, bool safe);

        System.IO.Stream OpenWrite(string fileName, string mode, bool safe);

        void Move(string from, string to);

        void Delete(string fileName);

        void CreateDir(string dir);

        string GetFileName(string fullPath);

        long GetLastModified(string fileName);
    }
}
