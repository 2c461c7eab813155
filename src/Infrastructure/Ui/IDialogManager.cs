namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface IDialogManager
  {
    /// <summary>
    /// Shows an error dialog.
    /// </summary>
    void ShowError(string title, string message, object owner);

    /// <summary>
    /// Shows a warning dialog.
    /// </summary>
    void ShowWarning(string title, string message, object owner);

    /// <summary>
    /// Shows an information dialog.
    /// </summary>
    void ShowMessage(string title, string message, object owner);

    /// <summary>
    /// Shows a yes/no dialog.
    /// </summary>
    bool ShowYesNo(string title, string message, object owner);

    /// <summary>
    /// Shows a yes/no/cancel dialog.
    /// </summary>
    bool? ShowYesNoCancel(string title, string message, object owner);
  }
}
