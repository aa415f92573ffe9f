/*
 * Describes one posting account from the accounting system: its code, its PostingAccountType, an
 * optional VAT code and name, and a three-letter currency code.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO describing a posting account as defined in the accounting system.")]
    public class PostingAccountMsgDto : IxteRioMsgDtoBase
    {
        [Required]
        [Description("The account code / number defined in the accounting system")]
        public string AccountCode { get; set; }
        
        [Required]
        [Description("The type of an account such as assets, liabilities, revenue, cost, ...")]
        public PostingAccountType AccountType { get; set; }
        
        [Description("The VAT code if one is assigned to the account (revenue and cost only).")]
        public string VatCode { get; set; }
        
        [Description("The name of the account.")]
        public string AccountName { get; set; }

        /// <summary>
        /// MinLength and MaxLength of 3 together demand exactly three characters: CHF passes, while
        /// CH or CHFX fail. Null is left to Required.
        /// </summary>
        [Required]
        [MinLength(3)]
        [MaxLength(3)]
        [Description("The ISO currency code, e.g. USD, EUR, CHF, ....")]
        public string CurrencyCode { get; set; }
    }
}
