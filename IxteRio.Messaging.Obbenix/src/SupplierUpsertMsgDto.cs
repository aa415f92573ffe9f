/*
 * Wraps the SupplierMsgDto to create or update. Required makes a null Supplier fail validation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO to create or update a supplier.")]
    public class SupplierUpsertMsgDto : IxteRioMsgDtoBase
    {
        [Required]
        public SupplierMsgDto Supplier { get; set; }
    }
}
