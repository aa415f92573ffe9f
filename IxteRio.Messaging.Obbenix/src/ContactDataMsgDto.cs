using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Value DTO representing contact data such as phone, email and homepage.")]
    public class ContactDataMsgDto
    {
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string Homepage { get; set; }
    }
}
