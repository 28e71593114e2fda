/*
 * Print a file: what the App's PrintFile asks before it queues a picked file. It offers what the
 * Core works out for it -- the pages (PageChoice), copies (PageOrder.MaxCopiesFor), the paper and
 * the turn (PhotoPaper, PageTurns; an Office file is laid out again for a turn, pictures are built
 * again), the printers to send to (PrinterPick over PrinterDirectory), darkness and borderless fit
 * (JobPrintOptions, saved as default through App.SaveDefaultPrintOptions) -- and shows the sheet as
 * it will print (SheetPreview.Make). A click on the sheet leaves that page out or takes it back.
 * Its static helpers build the look the App's other code-only windows share.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Solvomex.App.Controls;
using Solvomex.Core.Job;
using Solvomex.Core.Office;
using Solvomex.Core.Raster;
using Solvomex.Core.Render;
using Solvomex.Core.Service;

namespace Solvomex.App;

public sealed class PrintFileWindow : Window
{
    /// <summary>What was chosen. Paper null is the page's own size.</summary>
    public sealed record PrintChoice(byte[]? Pdf, PhotoPaper? Paper, PageTurn Turn,
        IReadOnlyList<(string Endpoint, PrintRoute Route)> Printers, int[]? Pages, int Copies, JobPrintOptions? Options);

    /// <summary>Null until Print is pressed.</summary>
    public PrintChoice? Choice { get; private set; }

    /// <summary>
    /// The App that opened the window; it gives the config, the printer directory and the saving of
    /// default options.
    /// </summary>
    private readonly App _app;
    private readonly FilePick _pick;
    private readonly PrinterPick _printers;
    /// <summary>
    /// The printers offered. These are the online entries of the directory, or only the configured
    /// printer when none is online and the config has one, so that the user still sees a printer to
    /// pick.
    /// </summary>
    private readonly List<PrinterDirectory.Entry> _online;
    private readonly StackPanel _printerList = new();
    private readonly TextBox _range = Box(140), _copies = Box(64);
    private readonly ComboBox _parity = new(), _paper = new(), _turn = new();
    private readonly TextBlock _sum = Text("", 12, FontWeights.Normal, Palette.Muted, new Thickness(0, 4, 0, 0));
    private readonly TextBlock _copiesNote = Text("", 12, FontWeights.Normal, Palette.Bad);
    private readonly TextBlock _warn = Text("", 12.5, FontWeights.Normal, Palette.Bad, new Thickness(0, 8, 0, 0));
    private readonly TextBlock _caption = Text("", 12, FontWeights.Normal, Palette.Muted, new Thickness(0, 0, 0, 0));
    private readonly TextBlock _sheetNote = Text("", 12.5, FontWeights.Normal, Palette.Muted);
    private readonly TextBlock _saveDefault = Text("", 12, FontWeights.SemiBold, Palette.Purple, new Thickness(0, 6, 0, 0));
    private readonly Image _sheet = new() { Stretch = Stretch.Uniform };
    private readonly Border _print;
    /// <summary>
    /// Tasks started through Track that are still running. Retire and QuietAsync wait on them
    /// before they dispose a document that one of them may still be reading.
    /// </summary>
    private readonly List<Task> _work = [];
    /// <summary>
    /// Lives as long as the window. QuietAsync cancels it to stop an Office layout and to make a
    /// Relayout that is still running drop the document it built.
    /// </summary>
    private readonly CancellationTokenSource _quit = new();
    /// <summary>
    /// Belongs to the latest preview only. Each Preview cancels the one before and makes a new one,
    /// so an older render that finishes late is thrown away.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private PdfiumDocument? _doc;
    /// <summary>
    /// The bytes Print hands on. For pictures it is the PDF built for the chosen paper and turn; it
    /// is null after a failed build, which keeps Print disabled.
    /// </summary>
    private byte[]? _pdf;
    private PageChoice _pages;
    private JobPrintOptions _options;
    /// <summary>
    /// _page is the zero-based index of the page shown. _layouts counts the Relayout runs in
    /// flight, so overlapping runs keep Laying true until the last one ends.
    /// </summary>
    private int _page, _layouts;
    /// <summary>The turn the Office file's PDF was laid out with.</summary>
    private PageTurn _laid;
    private bool Laying => _layouts > 0;

    public PrintFileWindow(App app, FilePick pick, string? serial, JobPrintOptions? options)
    {
        _app = app;
        _pick = pick;
        _pdf = pick.Pdf;
        // Starts with at least one page so that navigation and the caption work before the real
        // document is read. Relayout replaces it when the document's page count differs.
        _pages = new PageChoice(Math.Max(1, pick.Pages));
        _options = (options ?? JobPrintOptions.Of(app.Config)).Normal();
        PrintFileWindow.Dress(this, L10n.T("file.title"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(Text(L10n.T("file.title"), 18, FontWeights.SemiBold, Palette.Deep));
        head.Children.Add(Text(pick.Error is null ? pick.Name + "  ·  " + L10n.F("file.pages.n", pick.Pages) : pick.Name, 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 2, 0, 0)));
        var root = new StackPanel { Margin = new Thickness(22, 20, 22, 20) };
        root.Children.Add(head);
        Content = root;

        var online = app.Printers.Entries().Where(e => e.Online).ToList();
        var mine = app.Config.PrinterSerial;
        if (online.Count == 0 && app.Config.HasPrinter) online.Add(new PrinterDirectory.Entry(mine, null!, false, app.Printers.NameOf(mine)));
        _online = online;
        _printers = new PrinterPick(serial ?? mine);
        // With just one printer on offer and it not yet chosen, it is toggled on, so a single
        // printer is preselected.
        if (_online.Count == 1 && !_printers.Has(_online[0].Serial)) _printers.Toggle(_online[0].Serial);

        // When the pick failed, the window shows only the error and a Close button. No Loaded
        // handler is attached, so no layout or preview ever runs.
        if (pick.Error is not null)
        {
            root.Width = 400;
            root.Children.Add(Text(L10n.T(pick.Error), 13, FontWeights.Normal, Palette.Bad));
            _print = Btn(L10n.T("file.close"), primary: true, Close);
            root.Children.Add(Buttons(_print));
            return;
        }

        // The sheet, with the page it shows.
        var left = new StackPanel { Width = 300, Margin = new Thickness(0, 0, 24, 0) };
        var sheetBox = new Border
        {
            Width = 300, Height = 400, Background = Palette.Brush(Palette.Tint), CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
            Cursor = Cursors.Hand, ToolTip = L10n.T("file.page.toggle"), Child = new Grid { Children = { _sheet, _sheetNote } },
        };
        _sheetNote.HorizontalAlignment = HorizontalAlignment.Center;
        _sheetNote.VerticalAlignment = VerticalAlignment.Center;
        _sheet.Effect = new System.Windows.Media.Effects.DropShadowEffect { Opacity = 0.18, BlurRadius = 10, ShadowDepth = 2, Direction = 270 };
        // A click toggles whether the shown page prints. Refresh then updates the count and the
        // Print button, and ShowPage dims the sheet or restores it.
        sheetBox.MouseLeftButtonUp += (_, _) => { _pages.Toggle(_page); Refresh(); ShowPage(); };
        left.Children.Add(sheetBox);
        var prev = Btn("‹", primary: false, () => Go(-1));
        var next = Btn("›", primary: false, () => Go(1));
        _caption.VerticalAlignment = VerticalAlignment.Center;
        _caption.Margin = new Thickness(10, 0, 10, 0);
        _caption.Width = 190;
        _caption.TextAlignment = TextAlignment.Center;
        var nav = Row(prev, _caption, next);
        nav.HorizontalAlignment = HorizontalAlignment.Center;
        nav.Margin = new Thickness(0, 10, 0, 0);
        left.Children.Add(nav);

        // The choices.
        var right = new StackPanel { Width = 330 };
        right.Children.Add(Label("file.printers"));
        right.Children.Add(_printerList);
        ShowPrinters();

        right.Children.Add(Label("file.pages"));
        // Each item carries its PageParity as Tag, and the handler below reads it back from there.
        // The list is filled before the handler is attached, so this first selection changes
        // nothing.
        Fill(_parity, [(L10n.T("file.parity.all"), PageParity.All), (L10n.T("file.parity.odd"), PageParity.Odd), (L10n.T("file.parity.even"), PageParity.Even)], 0);
        _range.ToolTip = L10n.T("file.range.hint");
        // Every edit re-parses the range at once. A bad range shows up in the summary through
        // RangeValid and keeps Print disabled through Ready.
        _range.TextChanged += (_, _) => { _pages.SetRange(_range.Text); Refresh(); ShowPage(); };
        _parity.SelectionChanged += (_, _) => { _pages.SetParity((PageParity)((ComboBoxItem)_parity.SelectedItem).Tag); Refresh(); ShowPage(); };
        _parity.Margin = new Thickness(8, 0, 0, 0);
        right.Children.Add(Row(_range, _parity));
        right.Children.Add(_sum);

        right.Children.Add(Label("file.copies"));
        _copies.Text = "1";
        _copies.TextChanged += (_, _) => Refresh();
        _copiesNote.VerticalAlignment = VerticalAlignment.Center;
        _copiesNote.Margin = new Thickness(10, 0, 0, 0);
        right.Children.Add(Row(_copies, _copiesNote));

        right.Children.Add(Label("file.paper"));
        var papers = PhotoPaper.All.Select(p => (p.Key, (object?)p)).ToList();
        // Only a PDF gets the "page's own size" entry, and its Tag is null. A picture or built
        // file therefore always has a real PhotoPaper selected.
        if (pick.IsPdf) papers.Insert(0, (L10n.T("file.paper.page"), null));
        Fill(_paper, papers, 0);
        Fill(_turn, [(L10n.T("file.turn.auto"), PageTurn.Auto), (L10n.T("file.turn.portrait"), PageTurn.Portrait), (L10n.T("file.turn.landscape"), PageTurn.Landscape)], 0);
        _turn.Margin = new Thickness(8, 0, 0, 0);
        // The paper and turn lists are filled before these handlers are attached. The first layout
        // is started by the Loaded handler instead.
        _paper.SelectionChanged += (_, _) => Relayout();
        _turn.SelectionChanged += (_, _) => Relayout();
        right.Children.Add(Row(_paper, _turn));

        right.Children.Add(Label("file.quality"));
        // A darkness or fit change is redrawn at once, since both go into the halftone and
        // placement of SheetPreview.
        right.Children.Add(OptionsPanel(_options, o => { _options = o; Refresh(); Preview(); }));
        _saveDefault.Text = L10n.T("file.savedefault");
        _saveDefault.Cursor = Cursors.Hand;
        // After saving, Refresh compares the options with the config again, so the link can
        // disappear.
        _saveDefault.MouseLeftButtonUp += (_, _) => { _app.SaveDefaultPrintOptions(_options); Refresh(); };
        right.Children.Add(_saveDefault);
        right.Children.Add(_warn);

        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(left);
        body.Children.Add(new ScrollViewer { Content = right, MaxHeight = 470, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(body);
        _print = Btn(L10n.T("file.print"), primary: true, Print);
        _print.Margin = new Thickness(10, 0, 0, 0);
        root.Children.Add(Buttons(Btn(L10n.T("file.cancel"), primary: false, Close), _print));
        Refresh();
        Loaded += (_, _) => Relayout();
    }

    /// <summary>
    /// A null Tag, which is the page's own size, gives a null Paper.
    /// </summary>
    private PhotoPaper? Paper => (PhotoPaper?)((ComboBoxItem?)_paper.SelectedItem)?.Tag;
    /// <summary>
    /// Falls back to Auto while no turn item is selected.
    /// </summary>
    private PageTurn Turn => ((ComboBoxItem?)_turn.SelectedItem)?.Tag is PageTurn t ? t : PageTurn.Auto;

    /// <summary>
    /// Each chosen serial is paired with its route: USB when that entry is on a cable, otherwise
    /// Wi-Fi.
    /// </summary>
    private List<(string Endpoint, PrintRoute Route)> Targets() => _printers.Targets(_online.Select(e => e.Serial))
        .Select(s => (s, _online.First(e => e.Serial == s).Cable ? PrintRoute.Usb : PrintRoute.Wifi)).ToList();

    private void ShowPrinters()
    {
        _printerList.Children.Clear();
        if (_online.Count == 0) _printerList.Children.Add(Text(L10n.T("file.printers.none"), 12.5, FontWeights.Normal, Palette.Bad));
        if (_online.Count > 1)
        {
            var all = Text(L10n.T("file.printers.all"), 12, FontWeights.SemiBold, Palette.Purple);
            all.Cursor = Cursors.Hand;
            // Rebuilds the list after selecting all or none, so every check box shows the new
            // state.
            all.MouseLeftButtonUp += (_, _) => { _printers.SelectAllOrNone(_online.Select(e => e.Serial)); ShowPrinters(); Refresh(); };
            _printerList.Children.Add(all);
        }
        foreach (var e in _online)
        {
            // USB comes first, then the cloud route, then the offline mark. An entry can show only
            // one of them.
            string via = e.Cable ? "  ·  USB" : e.ViaCloud ? "  ·  " + L10n.T("route.remote.short") : e.Online ? "" : "  ·  " + L10n.T("file.printer.offline");
            var box = new CheckBox { Content = e.Name + via, IsChecked = _printers.Has(e.Serial), Margin = new Thickness(0, 4, 0, 0), FontSize = 13 };
            // Only the toggle and Refresh are needed here, since the check box shows its own new
            // state.
            box.Click += (_, _) => { _printers.Toggle(e.Serial); Refresh(); };
            _printerList.Children.Add(box);
        }
    }

    private void Go(int step)
    {
        // Stays within the document. For example, at page 0 a step of -1 clamps to 0, which equals
        // the current page, so nothing is redrawn.
        int page = Math.Clamp(_page + step, 0, _pages.Count - 1);
        if (page == _page) return;
        _page = page;
        Preview();
    }

    private void ShowPage()
    {
        // For an Office file, adds the name its layout info gives the shown page, when there is
        // one.
        var sheet = _pick.OfficeInfo?.PageSheets(null, _pages.Count)?[_page].Name;
        _caption.Text = L10n.F("file.page", _page + 1, _pages.Count) + (sheet is { Length: > 0 } ? "  ·  " + sheet : "")
                        + (_pages.Prints(_page) ? "" : "  ·  " + L10n.T("file.page.skipped"));
        _sheet.Opacity = _pages.Prints(_page) ? 1 : 0.3;
    }

    private void Refresh()
    {
        int n = _pages.Pages.Length;
        // The number of pages to print out of all pages, or a warning when the range text cannot
        // be read.
        _sum.Text = _pages.RangeValid ? L10n.F("file.pages.sum", n, _pages.Count) : L10n.T("file.range.bad");
        _sum.Foreground = Palette.Brush(_pages.Ready ? Palette.Muted : Palette.Bad);
        // The copy limit depends on how many pages print. With no page chosen it is taken for one
        // page.
        int max = PageOrder.MaxCopiesFor(Math.Max(1, n));
        // NumberStyles.None takes only plain digits, and the text is trimmed first. Examples: "3"
        // passes when the limit is at least 3; "-1", "+2" and "1,000" fail.
        bool copies = int.TryParse(_copies.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var c) && c >= 1 && c <= max;
        _copiesNote.Text = copies ? "" : L10n.F("file.copies.max", max);
        _saveDefault.Visibility = _options.SameAs(JobPrintOptions.Of(_app.Config)) ? Visibility.Collapsed : Visibility.Visible;
        // Print needs all of these: no layout running, a PDF to send, a valid page choice, a valid
        // copy count, and at least one target printer.
        SetBtn(_print, true, !Laying && _pdf is not null && _pages.Ready && copies && Targets().Count > 0);
    }

    /// <summary>A new paper or turn: pictures are built again and an Office file is laid out again;
    /// a PDF's page is placed by the printing itself, so only the sheet is drawn again.</summary>
    private async void Relayout()
    {
        var (paper, turn) = (Paper, Turn);
        // A PDF that is already open needs only a redraw when the paper changes, because the
        // printing places its page. This does not hold for an Office-made PDF whose turn differs
        // from the one it was laid out with.
        if (_doc is not null && _pick.IsPdf && (!_pick.IsOffice || turn == _laid)) { Preview(); return; }
        // Laying is now true, which keeps Print disabled and stops Preview until this run ends.
        _layouts++;
        _sheet.Source = null;
        _sheetNote.Text = L10n.T("file.prepare");
        _warn.Text = "";
        Refresh();
        try
        {
            byte[]? pdf = _pdf;
            OfficeLayoutInfo? info = null;
            // Pictures are built into a PDF again on a worker thread. A4 is used when no paper is
            // chosen, though the paper list offers a null paper only for PDFs.
            if (!_pick.IsPdf) pdf = await Track(Task.Run(() => _pick.BuildPdf(paper ?? PhotoPaper.A4, turn)));
            else if (_pick.IsOffice && turn != _laid)
            {
                var r = await Track(_pick.Office!.LayoutAsync(new OfficeOptions { Turn = turn }, _quit.Token));
                if (r.Pdf is null)
                {
                    // A cancelled layout leaves quietly; the finally block still brings the
                    // counter and the sheet back.
                    if (r.Canceled) return;
                    _warn.Text = L10n.T(r.ErrorKey ?? "file.office.failed");
                    // Turns the turn list back to the turn laid out before, using its number as
                    // the item index. This lines up with the order the turn list was filled in.
                    _turn.SelectedIndex = (int)_laid;      // the pages shown are still the ones laid out before
                    return;
                }
                pdf = await File.ReadAllBytesAsync(r.Pdf);
                info = r.Info;
            }
            var doc = await Track(Task.Run(() => new PdfiumDocument(pdf!)));
            // If the paper or turn changed while this run waited, a later Relayout is already on
            // its way and this document is dropped. The same happens when the window is quitting.
            if (paper != Paper || turn != Turn || _quit.IsCancellationRequested) { doc.Dispose(); return; }     // a later choice takes over
            var old = _doc;
            (_doc, _pdf, _laid) = (doc, pdf, turn);
            if (info is not null) _pick.OfficeInfo = info;
            if (doc.PageCount != _pages.Count)
            {
                // A new page count needs a new PageChoice. The range text and parity are carried
                // over and applied to the new count.
                _pages = new PageChoice(doc.PageCount, _range.Text, (PageParity)((ComboBoxItem)_parity.SelectedItem).Tag);
                // Keeps the shown page inside the new document. For example, at index 9 with 6
                // pages it becomes 5.
                _page = Math.Min(_page, doc.PageCount - 1);
            }
            // The old document is disposed only after all tracked work ends, since a preview may
            // still be drawing from it. The task is not awaited, so the UI is not held up.
            _ = Retire(old);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Warn($"print a file: {_pick.Name}: {e.Message}");
            _warn.Text = L10n.T("file.unreadable");
            // For pictures a failed build leaves nothing to print, so Print stays disabled. A PDF
            // keeps its original bytes.
            if (!_pick.IsPdf) _pdf = null;
        }
        finally
        {
            // This runs on every exit, including the early returns. Preview can draw again only
            // once the last overlapping layout has ended.
            _layouts--;
            Refresh();
            Preview();
        }
    }

    /// <summary>Draws the shown page as it will come out of the printer.</summary>
    private async void Preview()
    {
        _cts.Cancel();
        var cts = _cts = new CancellationTokenSource();
        ShowPage();
        var doc = _doc;
        // Nothing is drawn while a layout runs; the finally block of Relayout calls Preview again
        // when it ends.
        if (doc is null || Laying) return;
        var cfg = _app.Config;
        var (o, page, white, placement, aa) = (_options, _page, cfg.WhitePoint, cfg.Placement, cfg.TextAntialias);
        // Pictures are already on their paper; an Office file is already turned.
        PhotoPaper? paper = _pick.IsPdf ? Paper : null;
        // The turn is passed only for a plain PDF. For pictures and Office files the turn is
        // already in the PDF, so Auto is given.
        var turn = _pick.IsPdf && !_pick.IsOffice ? Turn : PageTurn.Auto;
        try
        {
            var img = await Track(Task.Run(() => SheetPreview.Make(doc, page, paper!, turn, new Halftone(white, 0, o.Darkness), placement,
                o.FullBleedFit, o.FullBleedMarginMm, aa, 740, cts.Token), cts.Token));
            // A newer Preview started while this one ran, so its result is dropped.
            if (cts != _cts) return;
            // Gray8 uses one byte per pixel, so each row's stride equals its width. For example, a
            // 500-pixel-wide sheet has a stride of 500 bytes.
            var bmp = BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Gray8, null, img.Pixels, img.Width);
            bmp.Freeze();
            _sheet.Source = bmp;
            _sheetNote.Text = "";
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Warn("print a file: preview: " + e.Message);
            // Clears the sheet only when this is still the latest preview, so a newer image is not
            // wiped out.
            if (cts == _cts) { _sheet.Source = null; _sheetNote.Text = L10n.T("file.preview.none"); }
        }
    }

    private void Print()
    {
        // The handler is reached only through Btn, which already checks IsEnabled. The check here
        // repeats that guard.
        if (!_print.IsEnabled) return;
        // This cannot fail, because Refresh enabled Print only after the same parse passed.
        int copies = int.Parse(_copies.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
        Choice = new PrintChoice(_pdf, Paper, Turn, Targets(), _pages.JobPages, copies,
            _options.SameAs(JobPrintOptions.Of(_app.Config)) ? null : _options);
        // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog then
        // returns true.
        DialogResult = true;
    }

    private async Task<T> Track<T>(Task<T> t)
    {
        // Removed again in the finally block, whether the task ends well, fails or is cancelled,
        // so _work holds only running tasks.
        _work.Add(t);
        try { return await t; }
        finally { _work.Remove(t); }
    }

    private async Task Retire(PdfiumDocument? doc)
    {
        // Errors of the awaited tasks are ignored here; their own callers deal with them.
        try { await Task.WhenAll(_work.ToArray()); } catch { }
        doc?.Dispose();
    }

    /// <summary>Stops the drawing and the layouts still running and lets the document go.</summary>
    public async Task QuietAsync()
    {
        // Stops any Office layout and makes a Relayout still running discard its document.
        // Cancelling _cts stops the current preview.
        _quit.Cancel();
        _cts.Cancel();
        try { await Task.WhenAll(_work.ToArray()); } catch { }
        // The document is disposed only after all tracked work has ended, for the same reason as
        // in Retire.
        _doc?.Dispose();
        _doc = null;
    }

    // ---- the look the code-only windows share ----

    /// <summary>Darkness and borderless fit, as Print a file and the Settings tab offer them.</summary>
    internal static StackPanel OptionsPanel(JobPrintOptions start, Action<JobPrintOptions> changed)
    {
        // The current options are kept in a captured local variable, which every handler reads and
        // replaces.
        var o = start;
        var panel = new StackPanel();
        var darkText = Text("", 12, FontWeights.Normal, Palette.Muted);
        // Whole steps from -5 to 5. Value is set before ValueChanged is attached, so building the
        // panel reports no change.
        var dark = new Slider { Minimum = -5, Maximum = 5, TickFrequency = 1, IsSnapToTickEnabled = true, TickPlacement = TickPlacement.BottomRight, Value = o.Darkness, Width = 200, Margin = new Thickness(0, 0, 10, 0) };
        var fit = new CheckBox { Content = L10n.T("file.fit"), IsChecked = o.FullBleedFit, Margin = new Thickness(0, 10, 0, 0), FontSize = 13 };
        var marginText = Text("", 12, FontWeights.Normal, Palette.Muted);
        // Steps of 0.5 mm from 0 to 10 mm.
        var margin = new Slider { Minimum = 0, Maximum = 10, TickFrequency = 0.5, IsSnapToTickEnabled = true, Value = o.FullBleedMarginMm, Width = 200, Margin = new Thickness(0, 0, 10, 0) };
        var marginRow = Row(margin, marginText);
        marginRow.Margin = new Thickness(22, 4, 0, 0);
        void Show()
        {
            // Zero shows the word for normal; any other value is shown signed. For example, 3
            // shows as "+3" and -2 as "−2".
            darkText.Text = o.Darkness == 0 ? L10n.T("file.darkness.normal") : o.Darkness.ToString("+0;−0", L10n.Culture);
            // The "0.#" format drops a trailing zero: 2.5 shows as "2.5" and 3 as "3".
            marginText.Text = L10n.F("file.fit.margin", o.FullBleedMarginMm.ToString("0.#", L10n.Culture));
            // The margin matters only with borderless fit on, so otherwise its row is disabled and
            // dimmed.
            marginRow.IsEnabled = o.FullBleedFit;
            marginRow.Opacity = o.FullBleedFit ? 1 : 0.45;
        }
        void Set(JobPrintOptions n)
        {
            // Record equality skips values that did not change. A rounded slider value that
            // matches the current option therefore does not call back.
            if (n == o) return;
            o = n;
            Show();
            changed(o);
        }
        // Rounding guards against a value that lies slightly off its tick; the margin is rounded
        // to one decimal place for the same reason.
        dark.ValueChanged += (_, e) => Set(o with { Darkness = (int)Math.Round(e.NewValue) });
        fit.Click += (_, _) => Set(o with { FullBleedFit = fit.IsChecked == true });
        margin.ValueChanged += (_, e) => Set(o with { FullBleedMarginMm = Math.Round(e.NewValue, 1) });
        panel.Children.Add(Text(L10n.T("file.darkness"), 13, FontWeights.Normal, Palette.Deep));
        var darkRow = Row(dark, darkText);
        darkRow.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(darkRow);
        panel.Children.Add(fit);
        panel.Children.Add(marginRow);
        panel.Children.Add(Text(L10n.T("file.fit.hint"), 12, FontWeights.Normal, Palette.Muted, new Thickness(22, 2, 0, 0)));
        Show();
        return panel;
    }

    /// <summary>The look every window of the App's own shares: its language, font, size to content and plain white.</summary>
    internal static void Dress(Window w, string title)
    {
        // Takes the reading direction from the current language, so the layout mirrors for
        // right-to-left languages.
        w.FlowDirection = L10n.Flow;
        w.FontFamily = L10n.UiFont;
        w.Title = title;
        // Windows size to their content and cannot be resized.
        w.SizeToContent = SizeToContent.WidthAndHeight;
        w.ResizeMode = ResizeMode.NoResize;
        w.Background = Brushes.White;
        // Display formatting and layout rounding keep text and edges on whole pixels.
        TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);
        w.UseLayoutRounding = true;
    }

    /// <summary>Shows a dialog over its owner when the owner is on screen, else in the middle of the screen.</summary>
    internal static void ShowOver(Window w, Window? owner)
    {
        // The owner is set only when it is visible. Otherwise the dialog is centred on the screen.
        if (owner is { IsVisible: true }) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
    }

    /// <summary>
    /// Section headings are the localized text in upper case, using the language's own casing
    /// rules.
    /// </summary>
    internal static TextBlock Label(string key) => new()
    {
        Text = L10n.T(key).ToUpper(L10n.Culture), FontSize = 11, FontWeight = FontWeights.SemiBold,
        Foreground = Palette.Brush(Palette.Muted), Margin = new Thickness(0, 14, 0, 6),
    };

    /// <summary>
    /// Text wraps, so long translations stay inside the fixed widths.
    /// </summary>
    public static TextBlock Text(string text, double size, FontWeight weight, Color color, Thickness margin = default) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = Palette.Brush(color), Margin = margin, TextWrapping = TextWrapping.Wrap,
    };

    private static TextBox Box(double width) => new()
    {
        Width = width, FontSize = 13.5, Padding = new Thickness(8, 5, 8, 5), BorderThickness = new Thickness(1.2),
        BorderBrush = Palette.Brush(Palette.Line), Template = RoundedBox(withFocus: true), VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Each item keeps its value in Tag, and the window reads it back from there.
    /// </summary>
    private static void Fill(ComboBox box, IEnumerable<(string Text, object? Tag)> items, int selected)
    {
        foreach (var (text, tag) in items) box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        box.SelectedIndex = selected;
        box.MinWidth = 120;
        box.FontSize = 13;
        box.VerticalContentAlignment = VerticalAlignment.Center;
    }

    /// <summary>A text box with round corners; with focus its border thickens.</summary>
    public static ControlTemplate RoundedBox(bool withFocus)
    {
        // Named "Bd" so that the focus trigger below can reach this border.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.BackgroundProperty, Brushes.White);
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // WPF's TextBox puts its text into the template part named PART_ContentHost. It is not
        // focusable, so keyboard focus stays on the TextBox.
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(FocusableProperty, false);
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        border.AppendChild(host);
        var template = new ControlTemplate(typeof(TextBox)) { VisualTree = border };
        if (withFocus)
        {
            // While the box has keyboard focus its border grows to 2. The border thickness
            // otherwise comes from the control through the template binding.
            var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Bd"));
            template.Triggers.Add(focus);
        }
        return template;
    }

    /// <summary>A rounded button: filled purple when primary, outlined otherwise. Its Child is the TextBlock.</summary>
    public static Border Btn(string text, bool primary, Action click)
    {
        // A Border acts as the button, and its only child is the caption TextBlock, which SetBtn
        // relies on.
        var b = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 8, 18, 8), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
        };
        SetBtn(b, primary, true);
        // On leaving, the opacity returns to what the enabled state calls for: 1 when enabled,
        // 0.45 when disabled.
        b.MouseEnter += (_, _) => b.Opacity = 0.85;
        b.MouseLeave += (_, _) => b.Opacity = b.IsEnabled ? 1 : 0.45;
        // Marks the click handled and acts only when enabled.
        b.MouseLeftButtonUp += (_, e) => { if (b.IsEnabled) { e.Handled = true; click(); } };
        return b;
    }

    public static void SetBtn(Border b, bool primary, bool enabled)
    {
        b.Background = primary ? Palette.Brush(Palette.Purple) : Brushes.White;
        b.BorderBrush = Palette.Brush(primary ? Palette.Purple : Palette.Line);
        ((TextBlock)b.Child).Foreground = primary ? Brushes.White : Palette.Brush(Palette.Deep);
        b.IsEnabled = enabled;
        // A disabled button is dimmed and shows no hand cursor.
        b.Opacity = enabled ? 1 : 0.45;
        b.Cursor = enabled ? Cursors.Hand : null;
    }

    /// <summary>The buttons at a window's foot, on its far side.</summary>
    internal static StackPanel Buttons(params UIElement[] items)
    {
        // Lined up on the right; in a right-to-left window, WPF mirrors this to the left.
        var row = Row(items);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 18, 0, 0);
        return row;
    }

    public static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var i in items) row.Children.Add(i);
        return row;
    }
}
