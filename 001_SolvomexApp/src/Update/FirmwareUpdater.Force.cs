using Solvomex.Core.Update;

namespace Solvomex.App.Update;

public sealed partial class FirmwareUpdater
{
    /// <summary>Whether the selected printer must take the release before it prints again: true or
    /// false once decided, null while the check, the printer's reading or the release's file is still
    /// out (<see cref="FirmwareForce.Decide"/>).</summary>
    private bool? Required()
    {
        var m = Manifest;
        string serial = _app.Config.PrinterSerial;
        return FirmwareForce.Decide(_app.Config.HasPrinter, Busy || PrinterUpdating, LastCheck != null, m,
            (Network ?? Cable) != null, Offer,
            m != null && (_app.Config.FirmwareRolledBack.GetValueOrDefault(serial.ToUpperInvariant()) == m.Version
                          || NotForced(serial, m.Version)),
            m != null && _file?.Manifest == m,
            m != null && _prefetchFailed == m.Version);
    }
}
