/*
 * Defines the enums for broadcast types, error types and posting account types. Each starts with
 * All, which has value 0 and is what an unset field of these types holds.
 */
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("IxteRio Broadcast Message Types.")]
    public enum BbBroadcastType
    {
        All,
        ObjectCreatedNotification,
        ObjectModifiedNotification,
        ObjectDeletedNotification,
        OtherNotification,
    }

    [Description("IxteRio Error Message Types.")]
    public enum BbMessageErrorType
    {
        All,
        ValidationFailed,
        ProcessingFailure,
        Fatal,
        Unknown
    }

    public enum PostingAccountType
    {
        All,
        Assets,
        Liabilities,
        Revenue,
        Cost
    }
}
