/*
 * Filters posting accounts by type.
 */
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Query message to retrieve a list of posting accounts matching specific criteria. If no property " +
                 "has a value all posting accounts of the specified tenant must be returned.")]
    public class PostingAccountQueryMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// Null, or an array holding All (value 0), is described as selecting every type. {Revenue,
        /// Cost} narrows the result to those two.
        /// </summary>
        [Description("An array of account types. If not submitted or ALL is specified, return all types.")]
        public PostingAccountType[] AccountTypes { get; set; }
    }
}
