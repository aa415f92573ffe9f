/*
 * Describes one tenant: its name, optional extra fields, VAT data, address, contact data and
 * contact person. It is the payload of tenant broadcasts and tenant query results.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO representing a tenant object.")]
    public class TenantMsgDto : IxteRioMsgDtoBase
    {
        [Required]
        [Description("The name of the tenant.")]
        public string Name { get; set; }
        /// <summary>
        /// These two fields and Description are not validated and may be null.
        /// </summary>
        public string TenantAdditionalField1 { get; set; }
        public string TenantAdditionalField2 { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// AllowEmptyStrings lets an empty VatNumber pass, while null still fails.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [Description("Must contain the VAT number if 'IsTabRequired' is set to true")]
        public string VatNumber { get; set; }

        [Required]
        [Description("Postal address of the tenant.")]
        public AddressMsgDto Address { get; set; }

        /// <summary>
        /// A bool is never null, so Required accepts false. Nothing here ties this flag to
        /// VatNumber.
        /// </summary>
        [Required]
        [Description("Set to true if this is a company requiring a VAT number.")]
        public bool IsVatRequired { get; set; }

        /// <summary>
        /// Both nested objects must be non-null. Their own fields are checked only when they are
        /// validated themselves.
        /// </summary>
        [Required]
        [Description("Contact data of the tenant such as phone, company email, homepage etc.")]
        public ContactDataMsgDto ContactData { get; set; }

        [Required]
        [Description("Details of a contact person of a tenant.")]
        public PersonMsgDto ContactPerson { get; set; }
    }

}
