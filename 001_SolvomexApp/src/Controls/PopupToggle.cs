using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Solvomex.App.Controls;

/// <summary>
/// For a popup or menu with StaysOpen=False opened by a toggle: a press on the toggle first closes it,
/// and the toggle's click that follows must not open it again. Remembers whether the last close
/// happened with the mouse over the toggle.
/// </summary>
public sealed class PopupToggle
{
    private readonly UIElement _toggle;
    private bool _onToggle;
    private long _at;

    public PopupToggle(Popup popup, UIElement toggle) : this(toggle) => popup.Closed += (_, _) => Closed();

    public PopupToggle(ContextMenu menu, UIElement toggle) : this(toggle) => menu.Closed += (_, _) => Closed();

    private PopupToggle(UIElement toggle) => _toggle = toggle;

    private void Closed()
    {
        _onToggle = Mouse.LeftButton == MouseButtonState.Pressed
                    && new Rect(_toggle.RenderSize).Contains(Mouse.GetPosition(_toggle));
        _at = Environment.TickCount64;
    }

    /// <summary>Whether the click now ending closed the popup (once per close).</summary>
    public bool ClickClosedIt()
    {
        var it = _onToggle && Environment.TickCount64 - _at < 1500;
        _onToggle = false;
        return it;
    }
}
