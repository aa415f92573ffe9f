namespace IxvaLia.Controllers
{
    /// <summary>
    /// Base of the controllers whose data belongs to the session's fiscal year.
    /// </summary>
    public abstract class FiscalYearDependentController : ObbenixAuthController
    {
    }
}
