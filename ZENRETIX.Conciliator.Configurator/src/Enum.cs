/*
 * Defines connection kinds and DMZ wizard choices; each enum's first member is its zero default.
 */
namespace ZENRETIX.Conciliator.Configurator  
{
    public enum ConnectionType
    {
        UNKNOWN,
        RDP,
        VNC,
        WEB,
        PCA,
        SQL,
    }
    public enum DMZWizardOption
    {
        Unkonwn,
        OnlyClient,
        DMZAndClient,
    }
}
