/*
 * Defines the two VAT query DTOs. One asks for the VAT definitions valid at a reference date. The
 * other has no fields and asks for all VAT periods.
 */
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    [Description("Query request for VAT details. If the ReferenceDate is set, the list of VAT " +
                 "definitions valid for the specified date is returned. If the ReferenceDate is " +
                 "NOT set, a list of VAT definitions which is valid at the time of the request is " +
                 "returned. (Equal to ReferenceDate = DateTime.Now)")]
    public class VatQueryMsgDto : IxteRioMsgDtoBase
    {
        /// <summary>
        /// A long cannot be null, so the described unset case can only arrive as the default value
        /// 0.
        /// </summary>
        [Description("Date for which valid VAT detail objects are requested. The date must be set as UNIX EPOCH (Unix time)")]
        public long ReferenceDate { get; set; }
    }

    [Description("Query request for VAT periods. The accounting software stores multiple VAT periods. This query expects an array " +
                 "of VAT period objects as a result.")]
    public class VatPeriodQueryMsgDto : IxteRioMsgDtoBase
    {
        // We do not need more properties, VAT period query returns all
        //  stored VAT periods uncontitionally.
    }
}
