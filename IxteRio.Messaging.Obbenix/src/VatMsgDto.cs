/*
 * Describes one VAT definition by code, with flags and decimal figures. It is the payload of VAT
 * broadcasts and VAT query results.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO describing a VAT object.")]
    public class VatMsgDto : IxteRioMsgDtoBase
    {
        [Required]
        [Description("VAT code identifying a VAT object.")]
        public string Code { get; set; }
        
        [Description("Human understandable description of the VAT object.")]
        public string Description { get; set; }
        
        [Required]
        [Description("TODO: TO BE DEFINED, maybe we can remove this..... ")]
        public bool IsInclusive { get; set; }
        
        /// <summary>
        /// Both flags are bools, so Required accepts false and never reports them as missing.
        /// </summary>
        [Required]
        [Description("If true it means Vorsteuer...")]
        public bool IsInputTax { get; set; }
        
        [Required]
        [Description("")]
        public decimal Quote { get; set; }
        
        /// <summary>
        /// Required accepts a rate of 0, because a decimal is never null.
        /// </summary>
        [Required]
        [Description("The one and only VAT rate valid at a specific point of time")]
        public decimal Rate { get; set; }
    }
}
