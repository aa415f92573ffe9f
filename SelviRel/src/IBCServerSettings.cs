namespace SelviRel
{
    /// <summary>
    /// Settings of one bank server; each kind creates its own manager.
    /// </summary>
    public interface IBCServerSettings
    {
        IBCManager CreateManager();
    }
}
