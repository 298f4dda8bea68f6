using System;

namespace Com.HP.App.HPTools
{
    /// <summary>
    /// Decodes form-urlencoded values.
    /// </summary>
    public static class URLDecoder
    {
        /// <summary>
        /// Returns the value with '+' as a space and %XX escapes decoded.
        /// </summary>
        public static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
