namespace SelviRel
{
    /// <summary>
    /// Outcome of a bank command.
    /// </summary>
    public interface IBCResult
    {
        bool CommandOK { get; }
        string Details { get; }
    }
}
