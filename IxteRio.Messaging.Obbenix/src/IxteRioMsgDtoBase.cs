/*
 * Empty base class shared by the DTOs carried inside messages.
 */
namespace IxteRio.Messaging.Obbenix
{
    public class IxteRioMsgDtoBase
    {
    }
}
