/*
 * Describes one payment term by code, readable text and day count, all three Required. The DTO
 * appears in supplier data and in payment term broadcasts and query results.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO describing a payment term for a customer or an invoice. Usually payment terms are defined by tenant and " +
                 "can be used for customers (debors) and suppliers (creditors). This depends on the accounting system.")]
    public class PaymentTermMsgDto : IxteRioMsgDtoBase
    {
        [Required]
        [Description("Short code for the payment term, e.g. 10DNet, etc.")]
        public string Code { get; set; }
        
        [Required]
        [Description("Human readable description of the payment term, e.g. 10 days net.")]
        public string Description { get; set; }
        
        /// <summary>
        /// Counted in whole days, for example DueDays 10 for a 10DNet term. An int is never null,
        /// so Required accepts 0 and negative values.
        /// </summary>
        [Required]
        [Description("The term in days as an integer as needed to calculate due dates.")]
        public int DueDays { get; set; }
    }
}
