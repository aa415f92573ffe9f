namespace IxtaVik
{
    /// <summary>
    /// Texts by number and by key. No text tables ship with the library, so each text keeps its
    /// default (or its key).
    /// </summary>
    public static class TzLocalization
    {
        public static string Localize(string key)
        {
            return key;
        }

        public static string GetText(int id, string defaultText)
        {
            return defaultText;
        }

        public static string CreateText(int id, string defaultText, params object[] args)
        {
            return string.Format(GetText(id, defaultText), args);
        }
    }
}
