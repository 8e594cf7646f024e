namespace MelmeTro.Support
{
    /// <summary>
    /// Where a cache driver writes its log messages.
    /// </summary>
    public abstract class CacheLogger
    {
        public abstract void Log(string message, int level);
    }
}
