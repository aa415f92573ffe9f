namespace IxteRio.Messaging.Obbenix
{
    /// <summary>
    /// This interface is shared between messages submitted to the IxteRio
    /// and BziBus errors.
    /// </summary>
    public interface IBbMessage
    {
        /// <summary>
        /// Messages are identified by this string, and replies quote it back as OriginalMessageId.
        /// </summary>
        string MessageId { get; set; }
        string PublisherId { get; set; }
    }

    /// <summary>
    /// This interface is shared between all messages with a command payload.
    /// </summary>
    public interface IBbCmdMessage
    {
        /// <summary>
        /// Every command carries the name of the user who issued it.
        /// </summary>
        string CommandCreator { get; set; }
    }
}
