/*
 * Command message that asks for suppliers to be deleted. It fulfils IBbCmdMessage through
 * CommandCreator and carries its target in a SupplierDeleteMsgDto.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Command message to delete a specific supplier.")]
    public class SupplierDeleteMsg : IxteRioMessageBase, IBbCmdMessage
    {
        [Required]
        public SupplierDeleteMsgDto DeleteMsgDto { get; set; }

        /// <summary>
        /// Required, so a null, empty or whitespace creator name fails validation.
        /// </summary>
        [Required]
        [Description("The name of the user who created the command.")]
        public string CommandCreator { get; set; }
    }
}
