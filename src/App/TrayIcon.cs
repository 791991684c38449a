using System;
using System.Drawing;
using System.IO;
using Forms = System.Windows.Forms;

/// <summary>
/// The program's icon in the notification area, with its balloon messages.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon notifyIcon;

    public TrayIcon(Stream iconStream)
    {
        notifyIcon = new Forms.NotifyIcon { Icon = new Icon(iconStream), Visible = true };
        notifyIcon.DoubleClick += (sender, e) => DoubleClick?.Invoke(this, e);
    }

    public event EventHandler DoubleClick;

    public Forms.NotifyIcon GetNotifyIcon()
    {
        return notifyIcon;
    }

    public void ShowBalloon(string title, string text)
    {
        notifyIcon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
    }
}
