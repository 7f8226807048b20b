using System.Globalization;

namespace MiriTec
{
    static class Lang
    {
        /// <summary>Romanian text for a Romanian UI culture, English otherwise.</summary>
        public static string T(string ro, string en)
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ro" ? ro : en;
        }
    }
}
