/*
 * Formats an int as a culture-independent decimal string, e.g. -42 → "-42".
 */
using System.Globalization;

namespace Manager
{
    public static class Utilities
    {
        public static string IntToString(int i)
        {
            return i.ToString(CultureInfo.InvariantCulture);
        }
    }
}
