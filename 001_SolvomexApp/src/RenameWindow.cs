/*
 * A modal dialog that renames one printer, identified by its serial number and optionally by
 * discovered board info. The constructor builds the layout, decides once whether renaming is
 * blocked, and hooks every text edit to Refresh. Refresh rechecks length, control characters and
 * duplicate names, and enables Save only when all checks pass and the name actually changed.
 * SaveAsync sends the name through the app service, then either closes the dialog with a true
 * result or shows a localized error. The _busy flag stops a second save from starting while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solvomex.App.Controls;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Service;
using Solvomex.Core.Usb;

namespace Solvomex.App;

public sealed class RenameWindow : Window
{
	private readonly App _app;

	private readonly string _serial;

	private readonly Solvomex.Core.Discovery.BoardInfo? _board;

	private readonly Border _save;

	/// <summary>
	/// Set only in the constructor; when not null it keeps Save disabled and takes the place of any
	/// duplicate-name warning.
	/// </summary>
	private readonly string? _blocked;

	private readonly TextBox _box = new TextBox();

	private readonly TextBlock _count = new TextBlock
	{
		FontSize = 12.0,
		Margin = new Thickness(0.0, 4.0, 0.0, 0.0),
		HorizontalAlignment = HorizontalAlignment.Right
	};

	private readonly TextBlock _warn = new TextBlock
	{
		FontSize = 12.5,
		Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
		TextWrapping = TextWrapping.Wrap
	};

	private bool _busy;

	private static readonly Color FactLabel = Color.FromRgb(138, 128, 140);

	/// <summary>
	/// Composes the text to NFC and trims only spaces, so tabs or other whitespace stay and are
	/// checked. For example, "e" followed by a combining acute becomes one char.
	/// </summary>
	private string Wanted => _box.Text.Normalize(NormalizationForm.FormC).Trim(' ');

	public RenameWindow(App app, string serial, Solvomex.Core.Discovery.BoardInfo? board)
	{
		base.FlowDirection = L10n.Flow;
		_app = app;
		_serial = serial;
		_board = board;
		base.Title = L10n.T("printer.rename");
		base.SizeToContent = SizeToContent.WidthAndHeight;
		base.ResizeMode = ResizeMode.NoResize;
		base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		base.ShowInTaskbar = false;
		base.Background = Brushes.White;
		base.FontFamily = L10n.UiFont;
		TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
		base.UseLayoutRounding = true;
		StackPanel stackPanel = new StackPanel
		{
			Margin = new Thickness(22.0, 20.0, 22.0, 20.0),
			Width = 400.0
		};
		base.Content = stackPanel;
		// Uses the board's host when it has a non-empty one, otherwise the name UsbState knows for
		// the serial.
		string shortName = ((board != null && board.Host.Length > 0) ? BoardInfo.ShortHost(board.Host) : UsbState.NameFor(serial));
		stackPanel.Children.Add(PrintFileWindow.Text(L10n.T("printer.rename"), 18.0, FontWeights.SemiBold, Palette.Deep));
		stackPanel.Children.Add(PrintFileWindow.Text(shortName + "  ·  " + serial, 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0.0, 2.0, 0.0, 0.0)));
		stackPanel.Children.Add(new TextBlock
		{
			Text = L10n.T("printer.rename.label").ToUpper(L10n.Culture),
			FontSize = 11.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = Palette.Brush(FactLabel),
			Margin = new Thickness(0.0, 16.0, 0.0, 6.0)
		});
		_box.Text = board?.Name ?? "";
		_box.FontSize = 15.0;
		_box.Padding = new Thickness(10.0, 7.0, 10.0, 7.0);
		_box.BorderThickness = new Thickness(1.2);
		_box.BorderBrush = Palette.Brush(Palette.Purple);
		_box.Template = PrintFileWindow.RoundedBox(withFocus: true);
		_box.TextChanged += delegate
		{
			Refresh();
		};
		stackPanel.Children.Add(_box);
		stackPanel.Children.Add(_count);
		stackPanel.Children.Add(PrintFileWindow.Text(L10n.F("printer.rename.hint", shortName), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0.0, 6.0, 0.0, 0.0)));
		// The null-lifted comparison is false when board or DirectNet is null, so the Wi-Fi note
		// appears only for boards with a direct network.
		if (board?.DirectNet?.Length > 0)
		{
			stackPanel.Children.Add(PrintFileWindow.Text(L10n.T("printer.rename.wifi"), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0.0, 4.0, 0.0, 0.0)));
		}
		stackPanel.Children.Add(_warn);
		// A cable connection skips the offline and direct-AP blocks, but the old-protocol block
		// (Proto 1 or 2) still applies. Proto 0 or 3 and above are not blocked.
		bool wired = app.Service.CableSerials.Contains(serial, StringComparer.OrdinalIgnoreCase);
		if (!wired && board == null)
		{
			_blocked = L10n.T("printer.rename.offline");
		}
		else if (!wired && board != null && board.ViaDirectAp)
		{
			_blocked = L10n.T("printer.rename.direct");
		}
		else if (board != null && board.Proto is > 0 and < 3)
		{
			_blocked = L10n.T("printer.rename.old");
		}
		_save = PrintFileWindow.Btn(L10n.T("printer.rename.save"), primary: true, delegate
		{
			SaveAsync();
		});
		Border cancel = PrintFileWindow.Btn(L10n.T("file.cancel"), primary: false, Close);
		StackPanel panel = PrintFileWindow.Row(cancel, _save);
		panel.HorizontalAlignment = HorizontalAlignment.Right;
		panel.Margin = new Thickness(0.0, 20.0, 0.0, 0.0);
		_save.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
		stackPanel.Children.Add(panel);
		base.PreviewKeyDown += delegate(object a, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
				e.Handled = true;
			}
			else if (e.Key == Key.Return)
			{
				// The returned task is discarded. SaveAsync checks the button state itself, so
				// Enter does nothing while Save is disabled.
				_ = SaveAsync();
				e.Handled = true;
			}
		};
		base.Loaded += delegate
		{
			_box.Focus();
			_box.SelectAll();
		};
		Refresh();
	}

	/// <summary>
	/// Counts Unicode scalar values, not UTF-16 chars. A surrogate-pair emoji is 2 chars but counts
	/// as 1.
	/// </summary>
	private static int Chars(string s)
	{
		return s.EnumerateRunes().Count();
	}

	private void Refresh()
	{
		string wanted = Wanted;
		int chars = Chars(wanted);
		// Both limits apply. Text made of 3-byte UTF-8 characters can stay under the character
		// limit and still go over the byte limit.
		bool tooLong = chars > NplSpec.NameChars || Encoding.UTF8.GetByteCount(wanted) > NplSpec.NameBytes;
		bool control = wanted.Any(char.IsControl);
		_count.Text = $"{chars}/{NplSpec.NameChars}";
		_count.Foreground = Palette.Brush(tooLong ? Palette.Bad : Palette.Muted);
		_box.BorderBrush = Palette.Brush((tooLong || control) ? Palette.Bad : Palette.Purple);
		// SameName leaves out this printer's own serial. It is skipped for an empty name.
		IReadOnlyList<string> sameName = ((wanted.Length > 0) ? _app.Printers.SameName(wanted, _serial) : Array.Empty<string>());
		if (_blocked != null)
		{
			_warn.Text = _blocked;
			_warn.Foreground = Palette.Brush(Palette.AmberText);
		}
		else if (sameName.Count > 0)
		{
			_warn.Text = L10n.F("printer.rename.same", string.Join(", ", sameName.Select(delegate(string sn)
			{
				string name = UsbState.NameFor(sn);
				// Prefers the USB name and falls back to the raw serial when there is none.
				return (name != null && name.Length > 0) ? name : sn;
			})));
			_warn.Foreground = Palette.Brush(Palette.Bad);
		}
		else
		{
			_warn.Text = "";
		}
		_warn.Visibility = ((_warn.Text.Length > 0) ? Visibility.Visible : Visibility.Collapsed);
		// A duplicate name also turns the border red, not only length or control characters.
		_box.BorderBrush = Palette.Brush((!tooLong && !control && sameName.Count <= 0) ? Palette.Purple : Palette.Bad);
		// A null current name counts as "", so an unnamed printer with an empty box keeps Save
		// disabled.
		PrintFileWindow.SetBtn(_save, true, !_busy && _blocked == null && !tooLong && !control && sameName.Count == 0 && wanted != (_board?.Name ?? ""));
	}

	private async Task SaveAsync()
	{
		if (!_save.IsEnabled || _busy)
		{
			return;
		}
		_busy = true;
		// The name is captured before the await, so edits made during the save don't change what
		// is sent.
		string name = Wanted;
		((TextBlock)_save.Child).Text = L10n.T("printer.rename.saving");
		// Runs with _busy set, so Save is disabled while the request runs.
		Refresh();
		string error = null;
		try
		{
			NplSetResult result = await _app.Service.SetOnPrinterAsync(_serial, (NplClient c, CancellationToken ct) => c.SetNameAsync(name, ct), _board);
			if (!result.Ok)
			{
				error = result.Code switch
				{
					NplSpec.SetFace => L10n.T("printer.rename.direct"), 
					NplSpec.SetBad => L10n.T("printer.rename.bad"), 
					_ => L10n.F("printer.rename.failed", result.Message), 
				};
			}
		}
		catch (NotSupportedException)
		{
			error = L10n.T("printer.rename.old");
		}
		catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidDataException || ex is OperationCanceledException)
		{
			Log.Warn("rename " + _serial + ": " + ex.Message);
			error = L10n.T("printer.rename.offline");
		}
		_busy = false;
		((TextBlock)_save.Child).Text = L10n.T("printer.rename.save");
		if (error == null)
		{
			// A true DialogResult closes the dialog and tells the caller the rename succeeded.
			base.DialogResult = true;
			return;
		}
		// Refresh runs first because it rewrites _warn; the error is written afterwards so it
		// stays visible.
		Refresh();
		_warn.Text = error;
		_warn.Foreground = Palette.Brush(Palette.Bad);
		_warn.Visibility = Visibility.Visible;
	}
}
