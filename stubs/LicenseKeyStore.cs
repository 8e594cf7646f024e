// Stand-in for the vendor's licence key store, which is not shipped. It finds no key (Y returns
// null) and refuses every key it is given (J throws a LicenseException).
using System;
using System.ComponentModel;

namespace MelmeTro.Support
{
    public static class LicenseKeyStore
    {
        public static void J(int product, Type type, string key, ref int state)
        {
            throw new LicenseException(type, null, "The licence key is not valid.");
        }

        public static string Y(int product, Type type, ref int state)
        {
            return null;
        }
    }
}
