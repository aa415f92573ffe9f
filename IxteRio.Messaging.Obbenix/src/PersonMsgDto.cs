/*
 * Carries a person's name, salutation and contact fields as plain strings. Suppliers and tenants
 * use it as their contact person.
 */
namespace IxteRio.Messaging.Obbenix
{
    /// <summary>
    /// Does not derive from IxteRioMsgDtoBase; only first and last name are Required.
    /// </summary>
    [System.ComponentModel.Description("Value DTO (immutable) representing a person object.")]
    public class PersonMsgDto
    {
        public string Salutation { get; set; }
        public string SalutationForLetters { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Required with default settings rejects null, empty and whitespace-only names.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public string FirstName { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string NickName { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Not validated, so any string or null is accepted.
        /// </summary>
        public string LanguageCode { get; set; }
    }

}
