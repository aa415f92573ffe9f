/*
 * Wraps a PaymentTermQueryMsgDto as a message. Required makes validation reject a null QueryMsg.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query message containing a query DTO to return specific payment term objects for a specific tenant.")]
    public class PaymentTermQueryMsg : IxteRioMessageBase
    {
        [Required]
        public PaymentTermQueryMsgDto QueryMsg { get; set; }
    }
}
