namespace BelviTor
{
    public static class ScanServiceHelper
    {
        public static string GetTordaVoMutex(string id)
        {
            // An empty or null id gives the bare name; any other id is appended after an
            // underscore, e.g. "7" gives "TordaVoMutex_7".
            return "TordaVoMutex" + (string.IsNullOrEmpty(id) ? "" : "_" + id);
        }
    }
}
