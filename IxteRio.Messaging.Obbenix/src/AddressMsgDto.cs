using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Value DTO representing a postal address.")]
    public class AddressMsgDto
    {
        public string Street { get; set; }
        public string HouseNumber { get; set; }
        public string AdditionalLine { get; set; }
        public string PostBox { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string CountryCode { get; set; }
    }
}
