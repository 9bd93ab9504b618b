using System.Drawing;
using System.Windows.Forms;

namespace Lorrolor.Desktop;

/// <summary>The notification-area icon: open the windows, or quit.</summary>
internal sealed class DesktopTray : IDisposable
{
    private readonly App app;
    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu = new();
    private readonly ToolStripMenuItem open = new();
    private readonly ToolStripMenuItem quit = new();
    private readonly Icon? ownIcon;
    private bool disposed;

    public bool Available => !disposed && icon.Visible;

    public DesktopTray(App app)
    {
        this.app = app;
        ownIcon = Environment.ProcessPath is { } executable ? Icon.ExtractAssociatedIcon(executable) : null;
        open.Click += (_, _) => app.ShowWindows();
        quit.Click += (_, _) => app.Quit();
        menu.Items.Add(open);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(quit);
        icon = new NotifyIcon { Icon = ownIcon ?? SystemIcons.Application, Text = "Lorrolor", ContextMenuStrip = menu };
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) app.ShowWindows(); };
        RefreshText();
        app.Text.Changed += RefreshText;
        icon.Visible = true;
    }

    private void RefreshText()
    {
        open.Text = app.Text["trayOpen"];
        quit.Text = app.Text["quitLorrolor"];
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        app.Text.Changed -= RefreshText;
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        ownIcon?.Dispose();
    }
}
