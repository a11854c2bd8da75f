using System.Globalization;

namespace ElneLix
{
    /// <summary>The UI language: Vietnamese or English, every user-facing string in both.</summary>
    public static class L
    {
        /// <summary>English unless Windows itself runs in Vietnamese; the language link flips it.</summary>
        public static bool En { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "vi";

        /// <summary>Sent to the server as x-lang, so its messages come back in the same language.</summary>
        public static string Code { get { return En ? "en" : "vi"; } }

        public static string T(string vi, string en) { return En ? en : vi; }
    }
}
