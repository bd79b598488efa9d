/*
 * Replaces a null string with the given default, which is empty unless supplied; other strings
 * pass through unchanged.
 */
namespace WeltaDor
{
    public static class NullableValueToolscs
    {
        public static string NullDefault(this string val, string defaultValue = "")
        {
            if (val == null)
                return defaultValue;
            else return val;
        }
    }
}
