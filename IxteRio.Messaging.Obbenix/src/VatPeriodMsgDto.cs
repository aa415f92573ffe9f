/*
 * Holds the start of one VAT period as an epoch long. An unset start reads as 0 and passes
 * Required.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO describing a VAT object.")]
    public class VatPeriodMsgDto : IxteRioMsgDtoBase
    {
        [Required]
        [Description("VAT valid since date. The date must be in EPOC format")]
        public long VatPeriodStart {get; set; }
    }
}
