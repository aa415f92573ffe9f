/*
 * Holds the filters for a payment query: a date range as epoch longs and an invoice number. None
 * of them is marked Required.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Query message to retrieve specific payment objects. The server should implement an AND predicate for every property containing a value. If NO properties are provided, the server should return ALL customers of a specific tenant.")]
    public class PaymentQueryMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// Because this is a long, an unset start or end reads as 0, the same value as an explicit
        /// 0.
        /// </summary>
        [Description("The beginning of a period within which we search for a payment. This date must be set as a UNIX EPOCH time in UTC.")]
        public long PaymentDateStart { get; set; }
        
        [Description("The end of a period within which we search for a payment. This date must be set as a UNIX EPOCH time in UTC.")]
        public long PaymentDateEnd{ get; set; }
        
        [Description("The invoice number (which is unique within a tenant)")]
        public string InvoiceNumber { get; set; }
    }
}
