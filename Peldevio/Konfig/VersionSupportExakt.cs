/*
 * Names the family for a one-based version number.
 */
using System.Globalization;

namespace Peldevio.Konfig
{
    public class VersionSupportExakt
    {
        private static readonly string[] kFamilyNames = { "Apple", "Blueberry" };
        private static readonly string kFamilyUnknown = "Unknown";

        public static string Family(string aVersion)
        {
            // "1" gives index 0 and "Apple"; "0" or "3" fall outside and give "Unknown";
            // non-numeric text makes int.Parse throw.
            int versionIn = int.Parse(aVersion, CultureInfo.InvariantCulture) - 1;
            if (versionIn >= 0 && versionIn < kFamilyNames.Length)
            {
                return kFamilyNames[versionIn];
            }
            return kFamilyUnknown;
        }
    }

}
