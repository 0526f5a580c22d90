// Stand-in for the ElviLor licence manager, which can't be had here: it refuses every key.
using System;

namespace FG
{
    public static class LicenseManager
    {
        public enum LType
        {
            TYPE_0,
            TYPE_1,
            TYPE_2
        }

        public static bool CheckLicense(string key, out LType type)
        {
            type = LType.TYPE_0;
            return false;
        }

        public static void IsLicenseKeyActive(string key, Action<bool, bool> callback)
        {
            callback(false, false);
        }
    }
}
