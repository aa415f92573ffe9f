/*
 * Answers a supplier query with the matching SupplierMsgDto array, tied to the request through
 * OriginalMessageId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query result message containing an array of resulting SupplierMsgDto objects matching the sent query criteria.")]
    public class SupplierQueryResultMsg : IxteRioMessageBase
    {
        [Required]
        [Description("The ID of the original message which is a 'stringified GUID.")]
        public string OriginalMessageId { get; set; }

        /// <summary>
        /// Required rejects null but accepts an empty array when nothing matches.
        /// </summary>
        [Required]
        public SupplierMsgDto[] SupplierResults { get; set; }
    }
}
