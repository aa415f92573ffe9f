/*
 * Wraps a VatPeriodQueryMsgDto in a message. Required makes a null QueryDto fail validation.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query message containing a query DTO to return VAT periods currently stored in the accounting system.")]
    public class VatPeriodQueryMsg : IxteRioMessageBase
    {
        [Required]
        public VatPeriodQueryMsgDto QueryDto { get; set; }
    }
}
