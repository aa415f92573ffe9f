/*
 * Carries one payment to be assigned to an invoice, with the amounts as decimals and the date as a
 * long epoch value. DataAnnotations validation checks only the Required fields. The Description
 * texts are metadata that nothing here enforces.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO containing all data about a payment")]
    public class PaymentMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// Required with default settings rejects null, empty and whitespace-only strings, so
        /// PaymentId must hold text.
        /// </summary>
        [Required]
        [Description("The unique Id for the payment.")]
        public string PaymentId { get; set; }

        /// <summary>
        /// Required never fails for a long, so an unset date of 0 still passes validation.
        /// </summary>
        [Required]
        [Description("The date of the payment. This date must be set as a UNIX EPOCH time in UTC.")]
        public long PaymentDate { get; set; }
        
        [Description("The account code of the account identifying it in the accounting software.")]
        public string AccountCode { get; set; }
    
        [Required]
        [Description("The amount of the payment.")]
        public decimal PayAmount { get; set; }
        
        [Description("An eventual discount amount.")]
        public decimal Discount { get; set; }
        
        [Description("An eventual write-off amount.")]
        public decimal WriteOff { get; set; }

        /// <summary>
        /// Decimal equality ignores scale, so 0, 0.00 and 0.000 all compare equal to a zero
        /// balance.
        /// </summary>
        [Description("The balance of the invoice. 0.00 means the payment state can be changed to 'fully payed' on IxteRio.")]
        public decimal InvoiceBalance { get; set; }
        
        [Required]
        [Description("A text describing the payment.")]
        public string PaymentText { get; set; }
        
        [Required]
        [Description("The unique number of the invoice this payment needs to be assigned to.")]
        public string InvoiceNumber { get; set; }
    }
}
