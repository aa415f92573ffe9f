/*
 * Names the supplier to delete by its SupplierNumber.
 */
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO to delete a supplier identified by the provided supplier number. If the " +
                 "supplier number does not match, nothing should be done but sending a warning " +
                 "text in the confirmation message. If the SupplierNumber is NOT provided (or " +
                 "is empty), ALL supplier of a specific TENANT should be deleted. It is up to " +
                 "the consumer, what DELETE means, e.g. IxteRio usually does NOT delete objects " +
                 "but marks them as archived instead.")]
    public class SupplierDeleteMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// Not Required. Null or empty is the described case that targets every supplier of the
        /// tenant, so it must be set to delete only one.
        /// </summary>
        public string SupplierNumber { get; set; }
    }
}
