/*
 * Wraps a SupplierQueryMsgDto in a message. Required makes a null QueryMsgDto fail validation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query message containing a query DTO to return specific supplier objects.")]
    public class SupplierQueryMsg : IxteRioMessageBase
    {
        [Required]
        public SupplierQueryMsgDto QueryMsgDto { get; set; }
    }
}
