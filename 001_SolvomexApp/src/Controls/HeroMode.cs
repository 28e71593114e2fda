namespace Solvomex.App.Controls;

/// <summary>What the printer is doing, as the main view shows it.</summary>
public enum HeroMode
{
    Ready,
    Receiving,
    Printing,
    Waiting,
    Attention,
    Error,
    Offline
}
