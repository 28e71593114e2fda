using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Solvomex.Core.Service;
using Solvomex.Core.Usb;

namespace Solvomex.App;

/// <summary>
/// The program's icon in the notification area: a printer whose light takes the colour of the
/// state, a red dot while the bell has unread notices, the state, the job and the cable in its
/// tooltip. A click shows or hides the window; its menu opens the window, prints a file, and quits.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _open, _print, _quit;
    /// <summary>Drawn once per light colour and dot; their handles go with the icon.</summary>
    private readonly Dictionary<(int, bool), Icon> _icons = [];
    private System.Windows.Media.Color _light = Controls.Palette.Gray;
    private int _unread;

    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint hIcon);

    public TrayIcon(App app)
    {
        _app = app;
        _open = new ToolStripMenuItem("", null, (_, _) => _app.ShowWindow());
        _open.Font = new Font(_open.Font, System.Drawing.FontStyle.Bold);
        _print = new ToolStripMenuItem("", null, (_, _) => _app.PrintFile(null));
        _quit = new ToolStripMenuItem("", null, (_, _) => _app.Quit());
        _menu = new ContextMenuStrip();
        _menu.Items.AddRange([_open, new ToolStripSeparator(), _print, new ToolStripSeparator(), _quit]);
        // Nothing new starts from the menu while a dialog is up.
        _menu.Opening += (_, _) => _print.Enabled = !_app.InDialog;
        _icon = new NotifyIcon { ContextMenuStrip = _menu };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
        RightToLeft = L10n.Flow == System.Windows.FlowDirection.RightToLeft;
        Relabel();
        Update(app.Service.State, app.Service.Current ?? app.Service.Waiting, app.Service.Usb);
        _icon.Visible = true;
    }

    public bool RightToLeft
    {
        set => _menu.RightToLeft = value ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
    }

    public void Relabel()
    {
        _open.Text = L10n.T("menu.open");
        _print.Text = L10n.T("menu.print");
        _quit.Text = L10n.T("menu.quit");
    }

    /// <summary>The light and the tooltip: the printer's state (the cable's, while only the cable
    /// reaches it), the job in hand with its pages, and the printer on the cable.</summary>
    public void Update(MachineState s, JobRecord? job, UsbState usb)
    {
        var viaCable = usb.Connected && s.Key == MachineState.Offline.Key;
        _light = viaCable ? (usb.NeedsHand ? Controls.Palette.Busy : usb.Printing || job is not null ? Controls.Palette.Info : Controls.Palette.Good)
            : s.Key == MachineState.Offline.Key ? Controls.Palette.Gray
            : s.Severity switch
            {
                Severity.Error => Controls.Palette.Bad,
                Severity.Attention => Controls.Palette.Busy,
                Severity.Ok when job is null => Controls.Palette.Good,
                _ => Controls.Palette.Info,
            };
        var lines = new List<string> { AppPaths.QueueName, Short(viaCable ? L10n.T(usb.Key) : L10n.State(s)) };
        if (job is not null)
            lines.Add(job.Name + (job.Pages > 0 ? "  ·  " + L10n.F("status.pages", job.PagesPrinted, job.Pages) : ""));
        if (usb.Connected) lines.Add("USB  ·  " + (usb.Name.Length > 0 ? usb.Name : usb.Serial));
        var tip = string.Join("\n", lines);
        _icon.Text = tip.Length <= 127 ? tip : tip[..126] + "…";     // the notification area's limit
        Draw();
    }

    public void SetUnread(int n)
    {
        _unread = n;
        Draw();
    }

    /// <summary>A click shows the window, or hides it when it is up; a dialog holds both.</summary>
    private void Toggle()
    {
        if (_app.InDialog) return;
        if (_app.WindowVisible && _app.MainWindowOrNull is { WindowState: not System.Windows.WindowState.Minimized } w) w.Close();   // hides (MainWindow.Closing)
        else _app.ShowWindow();
    }

    private void Draw()
    {
        var key = ((_light.R << 16) | (_light.G << 8) | _light.B, _unread > 0);
        if (!_icons.TryGetValue(key, out var icon))
        {
            var n = SystemInformation.SmallIconSize.Width;
            var u = n / 16f;
            using var bmp = new Bitmap(n, n);
            using (var g = Graphics.FromImage(bmp))
            using (var body = new SolidBrush(Of(Controls.Palette.Purple)))
            using (var light = new SolidBrush(Of(_light)))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillRectangle(Brushes.White, 4 * u, 1 * u, 8 * u, 5 * u);          // paper in
                g.DrawRectangle(Pens.DimGray, 4 * u, 1 * u, 8 * u, 5 * u);
                g.FillRectangle(body, 0.5f * u, 5 * u, 15 * u, 7 * u);               // the printer
                g.FillRectangle(Brushes.White, 4 * u, 10 * u, 8 * u, 5.5f * u);      // paper out
                g.DrawRectangle(Pens.DimGray, 4 * u, 10 * u, 8 * u, 5.5f * u);
                g.FillEllipse(light, 10.5f * u, 6 * u, 3.5f * u, 3.5f * u);          // the light
                if (_unread > 0) g.FillEllipse(Brushes.Red, 10 * u, 0, 6 * u, 6 * u);
            }
            _icons[key] = icon = Icon.FromHandle(bmp.GetHicon());
        }
        _icon.Icon = icon;
    }

    private static System.Drawing.Color Of(System.Windows.Media.Color c) => System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);

    private static string Short(string s)
    {
        var i = s.IndexOf(" – ", StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        foreach (var i in _icons.Values) { DestroyIcon(i.Handle); i.Dispose(); }
        _icons.Clear();
    }
}
