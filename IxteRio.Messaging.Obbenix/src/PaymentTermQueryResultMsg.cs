/*
 * Answers a payment term query with the matching PaymentTermMsgDto array, tied to the request
 * through OriginalMessageId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query result message containing an array of resulting PaymentTermMsgDto objects matching the sent query criteria.")]
    public class PaymentTermQueryResultMsg : IxteRioMessageBase
    {
        [Required]
        [Description("The ID of the original message which is a 'stringified GUID.")]
        public string OriginalMessageId { get; set; }

        /// <summary>
        /// Required rejects null but not an empty array, so zero matches go out as an empty array.
        /// </summary>
        [Required]
        public PaymentTermMsgDto[] PaymentTermResults { get; set; }
    }
}
