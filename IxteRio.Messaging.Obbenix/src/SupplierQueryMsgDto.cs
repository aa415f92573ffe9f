/*
 * Holds the selection criteria for a supplier query.
 */
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO containing selection criteria for supplier objects. The server should implement an AND " +
                 "predicate for every property containing a value. If NO properties are provided, the server " +
                 "should return ALL suppliers of a specific tenant.")]
    public class SupplierQueryMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// Null or empty is described as returning all suppliers of the tenant.
        /// </summary>
        public string SupplierNumber { get; set; }
    }
}
