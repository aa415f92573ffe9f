/*
 * Empty query DTO that carries no filter criteria for payment terms.
 */
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query DTO to retrieve specific payment term objects.")]
    public class PaymentTermQueryMsgDto : IxteRioMsgDtoBase
    {
    }
}
