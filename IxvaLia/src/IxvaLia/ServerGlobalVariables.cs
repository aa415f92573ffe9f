/*
 * Holds the key naming the OWIN challenge flag, shared across the server.
 */
namespace IxvaLia
{
    public static class ServerGlobalVariables
    {
        public const string OwinChallengeFlag = "X-Challenge";
    }
}
