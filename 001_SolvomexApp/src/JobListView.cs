/*
 * Turns the job store into a WPF list of printer cards, each a header line followed by one row per
 * job. Refresh regroups the records through JobGroups.Build and, when asked to draw, rebuilds Root
 * only if a signature of everything shown has changed. Each drawn card is remembered by serial in
 * _groups, which Shows and Reveal read, so both reflect only the last drawn Refresh. Failed jobs
 * get a row with retry and dismiss buttons; every other job gets a row with a cancel button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Solvomex.App.Controls;
using Solvomex.App.Pages;
using Solvomex.Core.Service;

namespace Solvomex.App;

/// <summary>
/// The printer-grouped job list shared by the Jobs page (full height)
/// and the small assistant home (a compact view). One builder, so both surfaces
/// always show the same thing and behave the same.
/// </summary>
internal sealed class JobListView
{
    private readonly App _app;
    /// <summary>
    /// Cards from the last redraw, keyed by group serial; cleared and refilled together with Root's
    /// children.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _groups = new();
    /// <summary>
    /// Signature of what Root currently shows; Refresh compares against it to skip identical
    /// redraws.
    /// </summary>
    private string _sig = "";

    public StackPanel Root { get; } = new();

    /// <summary>
    /// Updated by every Refresh, drawn or not, so it can be newer than what Root displays.
    /// </summary>
    public IReadOnlyList<JobGroup> Groups { get; private set; } = System.Array.Empty<JobGroup>();

    public JobListView(App app) => _app = app;

    /// <summary>
    /// Rebuild the groups from the job store and return them.
    /// <para>
    /// With <paramref name="draw"/>=false only <see cref="Groups"/> is updated. With
    /// <paramref name="draw"/>=true the rows are redrawn, unless nothing they show has
    /// changed since the last redraw.
    /// </para>
    /// </summary>
    public IReadOnlyList<JobGroup> Refresh(bool draw)
    {
        // Regroups all stored records, passing the configured printer serial and a lookup that
        // gives each serial its display name.
        Groups = JobGroups.Build(_app.Service.Store.All(), _app.Config.PrinterSerial,
            sn => _app.Printers.NameOf(sn, null));

        if (!draw)
            return Groups;

        // Every field the header and rows display goes into the signature, plus the printer name
        // and culture, so a rename or language switch forces a redraw. Example: a printing job
        // going from page 3 to 4 of 10 changes "/3/10/" to "/4/10/" and the rows are rebuilt.
        var sig = string.Join("#", Groups.Select(g =>
            $"{g.Serial}/{g.Viewed}/{g.StateKey}/{_app.Printers.NameOf(g.Serial, null)}:" +
            string.Join("|", g.Jobs.Select(j => $"{j.Id}/{j.State}/{j.MessageKey}/{j.StateKey}/{j.PagesPrinted}/{j.Pages}/{j.Message}/{j.CanRetry}"))))
            + "#" + L10n.Culture.Name;
        // Returning here keeps the existing elements, including any card still running its Reveal
        // fade.
        if (sig == _sig)
            return Groups;
        _sig = sig;

        // Cleared together so _groups never points at cards that are no longer in Root.
        Root.Children.Clear();
        _groups.Clear();

        // With no groups only a muted message is shown, and _groups stays empty, so Shows is false
        // for any serial.
        if (Groups.Count == 0)
        {
            Root.Children.Add(new TextBlock
            {
                Text = L10n.T("jobs.empty"),
                Foreground = Palette.Brush(Palette.Muted),
                Margin = new Thickness(12, 10, 12, 14),
            });
            return Groups;
        }

        foreach (var g in Groups)
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            box.Children.Add(Header(g));
            foreach (var j in g.Jobs)
                box.Children.Add(j.State == JobState.Failed ? FailedRow(j) : Row(j));

            // Starts transparent; Reveal later swaps in its own brush, which ends at alpha 0 and
            // so looks the same once the fade finishes.
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 4, 6, 0),
                Child = box,
                Background = Brushes.Transparent,
            };
            // A second group with the same serial would overwrite the earlier entry, leaving that
            // earlier card unreachable by Reveal.
            _groups[g.Serial] = card;
            Root.Children.Add(card);
        }
        return Groups;
    }

    /// <summary>Whether a printer's group is in view.</summary>
    public bool Shows(string serial) => _groups.ContainsKey(serial.ToUpperInvariant());

    /// <summary>Bring a printer's group into view and briefly highlight it.</summary>
    public void Reveal(string serial)
    {
        if (!_groups.TryGetValue(serial.ToUpperInvariant(), out var card) || card is not Border b)
            return;

        b.BringIntoView();

        // An amber wash easing back to transparent: it says "here are this printer's
        // jobs" without being mistaken for an error colour.
        var brush = new SolidColorBrush(Color.FromArgb(85, 232, 138, 26));
        // The wash starts at alpha 85 of 255, holds for 400 ms, then fades to alpha 0 over 1600
        // ms, ending two seconds after the call; the faded brush stays as the background.
        b.Background = brush;
        brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(Color.FromArgb(0, 232, 138, 26), TimeSpan.FromMilliseconds(1600))
            {
                BeginTime = TimeSpan.FromMilliseconds(400),
            });
    }

    /// <summary>The state sentence up to its " – " separator.</summary>
    private static string Short(string s)
    {
        // Ordinal search for space, en dash, space. Requiring i > 0 means a separator at the very
        // start returns the whole string. Example: "Paper jam – open the tray" becomes "Paper
        // jam".
        var i = s.IndexOf(" – ", System.StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    /// <summary>
    /// Busy maps to the Good colour and Hand to the Busy colour; any other health is gray.
    /// </summary>
    private static Color HealthColor(GroupHealth h) => h switch
    {
        GroupHealth.Busy => Palette.Good,
        GroupHealth.Hand => Palette.Busy,
        _ => Palette.Gray,
    };

    /// <summary>
    /// The printer's own line: its health, its name and how many jobs it holds,
    /// followed by its state and, when it needs attention, a hint.
    /// </summary>
    private UIElement Header(JobGroup g)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 4, 4, 6) };
        var line = new DockPanel();

        // Exactly one job uses the singular key; any other count, zero included, goes through the
        // formatted plural key.
        var count = new TextBlock
        {
            Text = g.Jobs.Count == 1 ? L10n.T("jobs.count.one") : L10n.F("jobs.count.n", g.Jobs.Count),
            FontSize = 11.5,
            Foreground = Palette.Brush(Palette.Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Docked right and added first, so the name, added last, fills what remains and trims with
        // an ellipsis instead of pushing the count out.
        DockPanel.SetDock(count, Dock.Right);
        line.Children.Add(count);

        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = Palette.Brush(HealthColor(g.Health)),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        line.Children.Add(dot);

        var name = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        name.Inlines.Add(new Run(_app.Printers.NameOf(g.Serial, null)));
        // The viewed group gets a muted suffix in normal weight after the bold name.
        if (g.Viewed)
            name.Inlines.Add(new Run("  (" + L10n.T("jobs.viewing") + ")")
            {
                FontWeight = FontWeights.Normal,
                Foreground = Palette.Brush(Palette.Muted),
            });
        line.Children.Add(name);

        panel.Children.Add(line);

        // What the printer needs, as a line of its own: below, not after, the name,
        // so the two never fight for width.
        if (g.StateKey.Length > 0)
        {
            // Only Hand health counts as needing attention, which makes the state line bold and
            // amber.
            var attention = g.Health == GroupHealth.Hand;
            panel.Children.Add(new TextBlock
            {
                Text = Short(L10n.T(g.StateKey)),
                FontSize = 12,
                FontWeight = attention ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Palette.Brush(attention ? Palette.AmberText : Palette.Muted),
                Margin = new Thickness(17, 1, 0, 0),
            });
            // The hint is left out for the viewed printer and for any group that does not need
            // attention.
            if (attention && !g.Viewed)
            {
                // Swaps the six-character "state." prefix for "hint.", e.g. "state.paper_out"
                // becomes "hint.paper_out"; StateKey must be at least six characters long or the
                // range throws. TryT's null result means no hint line.
                var hintKey = "hint." + g.StateKey[("state.".Length)..];
                var hint = L10n.TryT(hintKey);
                if (hint is not null)
                    panel.Children.Add(new TextBlock
                    {
                        Text = hint,
                        FontSize = 12,
                        Foreground = Palette.Brush(Palette.Muted),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(17, 1, 0, 0),
                    });
            }
        }

        return panel;
    }

    /// <summary>
    /// One job's own line, built from the Jobs page's own pieces so the two read
    /// alike. What this adds is the action.
    /// </summary>
    private UIElement Row(JobRecord j)
    {
        // The grid comes from the Jobs page: column 0 holds the icon, 1 the text, 2 the action.
        var grid = JobsPage.RowGrid();

        // The job's own icon: a document sheet.
        var sheet = JobsPage.Badge("", Color.FromRgb(239, 233, 240), Palette.Deep);
        sheet.Child = new Path
        {
            Data = Geometry.Parse("M6 2h8l4 4v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2zm7 1v4h4"),
            Fill = Palette.Brush(Palette.Deep),
            Stretch = Stretch.Uniform,
            Width = 12,
            Height = 14,
        };
        Grid.SetColumn(sheet, 0);
        grid.Children.Add(sheet);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // USB jobs get a suffix; the tooltip keeps the full name because the text trims.
        text.Children.Add(new TextBlock
        {
            Text = j.Route == PrintRoute.Usb ? j.Name + "  ·  USB" : j.Name,
            ToolTip = j.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        // What the printer is doing *with this job*.
        var needsHand = NoticeCenter.NeedsHand(j.StateKey);
        // First match wins: a state needing a hand shows its short sentence plus pages when known;
        // an active job with a page count shows progress, e.g. 3 of 10; otherwise the message key
        // unless it is the canceling one; otherwise "job." plus the lower-cased state, e.g.
        // Sending with no pages and no message gives "job.sending".
        var jobSub = needsHand
            ? Short(L10n.T(j.StateKey)) + (j.Pages > 0 ? "  ·  " + L10n.F("status.pages", j.PagesPrinted, j.Pages) : "")
            : j.State is JobState.Sending or JobState.Held or JobState.Printing
                && j.Pages > 0
                ? L10n.F("status.pages", j.PagesPrinted, j.Pages)
                : j.MessageKey.Length > 0 && j.MessageKey != "job.canceling"
                    ? L10n.T(j.MessageKey)
                    : L10n.T("job." + j.State.ToString().ToLowerInvariant());
        text.Children.Add(new TextBlock
        {
            Text = jobSub,
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Palette.Brush(needsHand ? Palette.AmberText : Palette.Muted),
            Margin = new Thickness(0, 1, 0, 0),
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The same "job.canceling" key that is hidden from the subtitle disables the button, so a
        // second cancel cannot be sent while one is pending.
        var cancel = new Button
        {
            Content = L10n.T("job.cancel"),
            IsEnabled = j.MessageKey != "job.canceling",
            Style = (Style)Application.Current.FindResource("Small"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The handler captures this record's Id as it was when the row was drawn.
        cancel.Click += (_, _) => _app.Service.Cancel(j.Id);
        Grid.SetColumn(cancel, 2);
        grid.Children.Add(cancel);

        return JobsPage.Card(grid, true);
    }

    private UIElement FailedRow(JobRecord r)
    {
        var grid = JobsPage.RowGrid();

        var icon = JobsPage.Badge("!", Color.FromRgb(251, 228, 225), Palette.Bad);
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock
        {
            Text = r.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            ToolTip = r.Name,
        });
        // Only keys starting with "job." look for a hint, and the whole key is kept, e.g. "job.x"
        // looks up "hint.job.x", unlike the header, which strips its prefix.
        var fix = r.MessageKey.StartsWith("job.", System.StringComparison.Ordinal)
            ? L10n.TryT("hint." + r.MessageKey)
            : null;
        var tb = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 1, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush(Palette.Muted),
        };
        // An empty message key falls back to the generic failed text, always in the error colour.
        tb.Inlines.Add(new Run(L10n.T(r.MessageKey.Length > 0 ? r.MessageKey : "job.failed"))
        {
            Foreground = Palette.Brush(Palette.Bad),
        });
        // The detail, when there is one, follows on the same line.
        if (r.Message.Length > 0)
            tb.Inlines.Add(new Run("  ·  " + r.Message)
            {
                Foreground = Palette.Brush(Palette.Bad),
            });
        // The hint goes on its own line in the block's muted colour, not the error colour.
        if (fix is not null)
        {
            tb.Inlines.Add(new LineBreak());
            tb.Inlines.Add(new Run(fix));
        }
        text.Children.Add(tb);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var small = (Style)Application.Current.FindResource("Small");
        // Retry appears only when the record allows it and reprints over the main window, or with
        // none.
        if (r.CanRetry)
        {
            var retry = new Button { Content = L10n.T("job.retry"), Style = small };
            retry.Click += (_, _) => _app.PrintAgain(_app.MainWindowOrNull, r);
            buttons.Children.Add(retry);
        }
        // Dismiss keeps its 8-pixel left margin even when no retry button precedes it.
        var clear = new Button { Content = L10n.T("job.dismiss"), Style = small, Margin = new Thickness(8, 0, 0, 0) };
        clear.Click += (_, _) => _app.Service.Dismiss(r.Id);
        buttons.Children.Add(clear);
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(buttons);

        var card = JobsPage.Card(grid, false);
        // Overrides the card's border with a pale red so failed rows stand out from active ones.
        card.BorderBrush = Palette.Brush(Color.FromRgb(241, 196, 190));
        return card;
    }
}
