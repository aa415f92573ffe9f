namespace IxvaLia.Classes
{
    public class ObbenixParams
    {
        /// <summary>
        /// -1 means not yet chosen; real IDs replace it.
        /// </summary>
        public int clientID { get; set; } = -1;
        public int fiscalYearID { get; set; } = -1;
        public int vatPeriodID { get; set; } = -1;
    }
}
