/*
 * Reads the resource language code and parses it as an integer.
 */
using System;

namespace Utils
{
    public static class Common
    {
        public static int GetCurrentLanguageId()
        {
            return Convert.ToInt32(Properties.Resources.LanguageCode);
        }
    }
}
