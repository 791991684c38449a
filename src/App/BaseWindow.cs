using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

/// <summary>
/// The base of the purchase and prompt windows: a MetroWindow that can close itself and show a
/// message over itself.
/// </summary>
public class BaseWindow : MetroWindow
{
    protected void CloseWindow()
    {
        Close();
    }

    /// <summary>
    /// Shows the message with an OK button; the task ends when it is dismissed.
    /// </summary>
    protected Task ShowMessage(string title, string text)
    {
        return this.ShowMessageAsync(title, text);
    }
}
