namespace PelriDor
{
  partial class TableButtonEditForm
  {
    #region Vom Designer generierter Code

    /// <summary>
    /// Erforderliche Methode für die Designerunterstützung.
    /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      // 
      // TableButtonEditForm
      // 
      this.ClientSize = new System.Drawing.Size(800, 640);
      this.Name = "TableButtonEditForm";
      this.ResumeLayout(false);

    }

    #endregion
  }
}
