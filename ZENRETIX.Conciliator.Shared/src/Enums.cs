namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>Which configuration document a Get/Save config call is about.</summary>
    public enum ConfigType
    {
        Application,
        Client,
        Forwarder,
        ssl,
        clientAcc
    }

    /// <summary>Which program's folder the updater asks files for.</summary>
    public enum UpdateType
    {
        Importer,
        Configurator,
        ConciliatorClient,
        ConciliatorHost
    }
}
