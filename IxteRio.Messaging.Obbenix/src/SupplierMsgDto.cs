/*
 * Holds the full record of one supplier and serves as the payload of supplier upsert, broadcast
 * and query result messages. It nests PersonMsgDto, AddressMsgDto, ContactDataMsgDto,
 * PaymentTermMsgDto and a PaymethodMsgDto array. Their own validation attributes apply only where
 * those objects are validated themselves.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("DTO containing all data about a supplier")]
    public class SupplierMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// A long is never null, so Required lets an unset 0 through.
        /// </summary>
        [Required]
        [Description("A foreign system UNIQUE identifier for this customer. This value is usually " +
                     "imported from a foreign system and used to itentify this object there.")]
        public long ForeignSystemId { get; set; }
        
        /// <summary>
        /// Required rejects null, empty or whitespace numbers. SupplierNumber is also the field
        /// that the delete and query DTOs carry.
        /// </summary>
        [Required]
        [Description("A UNIQUE number explicitly identifying a supplier within a specific tenant in IxteRio.")]
        public string SupplierNumber { get; set; }
        
        [Required]
        [Description("The name of the supplier")]
        public string Name { get; set; }
        
        [Description("A user defined short code provided by the end-user helping to search for specific suppliers.")]
        public string SupplierCode { get; set; }
        
        [Description("Details of a contact person of a customer.")]
        public PersonMsgDto ContactPerson { get; set; }

        /// <summary>
        /// Address must be non-null, while ContactPerson, ContactData, PaymentTerm and PayMethods
        /// may be null.
        /// </summary>
        [Required]
        [Description("Postal address of the supplier.")]
        public AddressMsgDto Address { get; set; }
        
        [Description("Contact data of the customer such as phone, company email, homepage etc.")]
        public ContactDataMsgDto ContactData { get; set; }
        
        [Description("The default payment term valid for this supplier.")]
        public PaymentTermMsgDto PaymentTerm { get; set; }
        
        [Description("Remarks about the supplier.")]
        public string Remarks { get; set; }

        /// <summary>
        /// Not Required, so both null and an empty array are accepted.
        /// </summary>
        [Description("An array of valid payment methods for a customer. This may include a bank account, " +
                     "credit card, etc.")]
        public PaymethodMsgDto[] PayMethods { get; set; }
    }

}
