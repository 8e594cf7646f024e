namespace MelmeTro.oputils
{
    /// <summary>
    /// A run's global settings; NullStateProvider hands out the null handle, meaning none.
    /// </summary>
    public class StateHandle
    {
    }
}
