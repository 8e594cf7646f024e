namespace MelmeTro
{
    /// <summary>
    /// A formatter plug-in: Info() describes it in the mirorel:info dialect, Format applies it.
    /// </summary>
    public interface MIRORELFormatter
    {
        string Info();

        string Format(string[] values, string[] parameters);
    }
}
