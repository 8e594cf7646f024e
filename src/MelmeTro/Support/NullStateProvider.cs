/*
 * Supplies a StateHandle lookup whose result is always null.
 */
using MelmeTro.oputils;
using MelmeTro.oputils.xmlutils;
using MelmeTro;

namespace MelmeTro.Support
{
    static class NullStateProvider
    {
        public static StateHandle GetNullState()
        {
            return null;
        }
    }
}
