/*
 * Command message to create or update a supplier. It fulfils IBbCmdMessage through CommandCreator
 * and carries the data in a SupplierUpsertMsgDto.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Command message to create or update a supplier object.")]
    public class SupplierUpsertMsg : IxteRioMessageBase, IBbCmdMessage
    {
        [Required]
        public SupplierUpsertMsgDto UpsertMsgDto { get; set; }

        /// <summary>
        /// Required, so a null, empty or whitespace creator name fails validation.
        /// </summary>
        [Required]
        [Description("The name of the user who created the command.")]
        public string CommandCreator { get; set; }
    }

}
