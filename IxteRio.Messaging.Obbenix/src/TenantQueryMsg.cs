/*
 * Wraps a TenantQueryMsgDto in a message. Required makes a null QueryMsg fail validation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query message containing a query DTO to return specific tenant objects.")]
    public class TenantQueryMsg : IxteRioMessageBase
    {
        [Required]
        public TenantQueryMsgDto QueryMsg { get; set; }
    }
}
