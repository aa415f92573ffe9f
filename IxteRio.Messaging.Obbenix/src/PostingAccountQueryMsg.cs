/*
 * Wraps a PostingAccountQueryMsgDto in a message. Required makes validation reject a null
 * QueryDto.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IxteRio.Messaging.Obbenix
{
    [Description("A query message containing a query DTO to return specific posting account objects.")]
    public class PostingAccountQueryMsg : IxteRioMessageBase
    {
        [Required]
        public PostingAccountQueryMsgDto QueryDto { get; set; }
    }
}
