namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    /// The outcome of IUpdateProvider.GetUpdates.
    /// </summary>
    public class CheckForUpdateResult
    {
    }
}
