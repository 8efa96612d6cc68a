/*
 * Truncates a registry string at its first NUL character, so "abc\0def" becomes "abc"; other
 * strings return unchanged.
 */
using System;

namespace DetectActiveGraphicsCardMOHAA.Classes.Helpers
{
    public class GenericHelper
    {
        public static String stripInvalidCharsFromRegistryStr(string str)
        {
            if (str.Contains(Convert.ToChar(0).ToString()))
            {
                str = str.Substring(0, str.IndexOf(Convert.ToChar(0).ToString()));
            }
            return str;
        }
    }
}
