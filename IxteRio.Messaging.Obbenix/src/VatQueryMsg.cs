/*
 * Wraps a VatQueryMsgDto in a message. Required rejects a null QueryDto.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query message containing a query DTO to return specific VAT objects.")]
    public class VatQueryMsg : IxteRioMessageBase
    {
        [Required]
        public VatQueryMsgDto QueryDto { get; set; }

    }
}
