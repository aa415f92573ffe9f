/*
 * Announces a created, modified or deleted payment term to subscribers. It pairs a
 * PaymentTermMsgDto with a publication time, a BbBroadcastType and optional display text, on top
 * of IxteRioMessageBase.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A broadcast message containing information about a state change of a specific object sent to subscribed consumers. " +
                 "This should be used if payment terms have changed, deleted or new ones were created in the accounting" +
                 "application.")]
    public class PaymentTermBroadcastMsg : IxteRioMessageBase
    {
        /// <summary>
        /// Consumers may order broadcasts by this value. Because it is a long, an unset 0 still
        /// passes Required.
        /// </summary>
        [Required]
        [Description("Date and time of publication of this broadcast message. The date must be set as UNIX EPOCH (Unix time). " +
                     "The consumer may sort incoming broadcasts by this value to update the state of its objects.")]
        public long PublicationDateTime { get; set; }

        /// <summary>
        /// An unset BroadcastType holds 0, which is BbBroadcastType.All. Required accepts it,
        /// because an enum is never null.
        /// </summary>
        [Required] 
        public BbBroadcastType BroadcastType { get; set; }

        [Description("Additional information about the information contained in a broadcast message. This is intended to be used " +
                     "in a GUI to inform end-user, it is not machine-readable such as an ENUM.")]
        public string AdditionalInformation { get; set; }

        /// <summary>
        /// Required rejects only a null DTO; the fields inside are checked only if that object is
        /// validated itself.
        /// </summary>
        [Required] 
        public PaymentTermMsgDto PaymentTermMsgDto { get; set; }
    }

}
