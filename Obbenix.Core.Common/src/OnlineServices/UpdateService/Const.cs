/*
 * Holds the application name as a compile-time constant string.
 */
namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    public static class Const
    {
        public const string APPLICATION_NAME = "Obbenix Financials";
    }
}
