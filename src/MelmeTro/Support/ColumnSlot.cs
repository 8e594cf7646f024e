/*
 * Declares an empty internal class with no members or behavior.
 */
namespace MelmeTro.Support
{
    internal class ColumnSlot
    {
    }
}
