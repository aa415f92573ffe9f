using System.Collections.Generic;

namespace IxtaVik
{
    /// <summary>
    /// Texts by number and by key. A text not in the tables keeps its default (or its key).
    /// </summary>
    public static class TzLocalization
    {
        public static readonly Dictionary<int, string> Texts = new Dictionary<int, string>();
        public static readonly Dictionary<string, string> KeyTexts = new Dictionary<string, string>();

        public static string Localize(string key)
        {
            string text;
            return KeyTexts.TryGetValue(key, out text) ? text : key;
        }

        public static string GetText(int id, string defaultText)
        {
            string text;
            return Texts.TryGetValue(id, out text) ? text : defaultText;
        }

        public static string CreateText(int id, string defaultText, params object[] args)
        {
            return string.Format(GetText(id, defaultText), args);
        }
    }
}
