namespace ZENRETIX.Conciliator.Importer
{
    /// <summary>
    /// What ImportHelper reports back to the window that started it (Step3): failure through
    /// HasError, the end through ImportFinished.
    /// </summary>
    public interface IImportStep
    {
        bool HasError { get; set; }

        void ImportFinished();
    }
}
