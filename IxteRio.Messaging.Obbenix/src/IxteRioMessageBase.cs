using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    /// <summary>
    /// Base of every message submitted to the IxteRio: the identification that IBbMessage asks for.
    /// </summary>
    [Description("Base of all IxteRio messages.")]
    public class IxteRioMessageBase : IBbMessage
    {
        [Required]
        [Description("The ID of this message which is a 'stringified' GUID.")]
        public string MessageId { get; set; }

        [Required]
        [Description("The ID of the publisher of this message.")]
        public string PublisherId { get; set; }
    }
}
