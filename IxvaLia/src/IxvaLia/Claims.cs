/*
 * Constant claim type names for the session ID, server and localization code claims.
 */
namespace IxvaLia
{
    public static class Claims
    {
        public const string SessionID = "Obbenix.Claims.SessionID";
        public const string Server = "Obbenix.Claims.ServerIP";
        public const string Localization = "Obbenix.Claims.LocalizationCode";
    }
}
