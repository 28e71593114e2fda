namespace Solvomex.Core.Update;

/// <summary>The rules for force-offering a fetched firmware to the connected printer.</summary>
public static class FirmwareForce
{
    /// <summary>Whether to force the offer on this printer: true or false once it can be<br/>
    /// decided, null while something it depends on is still unknown or in progress.</summary>
    public static bool? Decide(bool hasPrinter, bool updating, bool releaseChecked,
        FirmwareManifest? release, bool printerSeen, FirmwareOfferKind offer,
        bool wentBackOnThisPrinter, bool fileInHand, bool fileUnobtainable)
    {
        if (!hasPrinter) return false;
        if (updating) return null;
        if (!releaseChecked) return null;
        if (release is null) return false;
        if (!printerSeen) return null;
        if (offer != FirmwareOfferKind.Network || wentBackOnThisPrinter) return false;
        if (fileInHand) return true;
        return fileUnobtainable ? false : null;
    }

    /// <summary>The printer the offer is held for: the printer on a yes, "" on a no, and<br/>
    /// the current hold while undecided.</summary>
    public static string? Held(bool? decision, string printer, string? heldNow) => decision is null ? heldNow : decision.Value ? printer : "";

    /// <summary>Whether a wire answer says the file will not do for this printer.</summary>
    public static bool Refused(string code) => code is OtaCode.Model or OtaCode.Chip or OtaCode.Image or OtaCode.Size or OtaCode.Older;

    /// <summary>Adds key as the most recent entry, dropping any earlier copy of it<br/>
    /// (case-insensitive), and keeps at most <paramref name="cap"/> entries, the most recent.</summary>
    public static List<string> Remember(IEnumerable<string> kept, string key, int cap = 32)
    {
        var d = kept.Where(k => !k.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
        d.Add(key);
        return d.Count <= cap ? d : d.Skip(d.Count - cap).ToList();
    }
}

/// <summary>The rules for the firmware status line and the failure it remembers.</summary>
public static class FirmwareLine
{
    /// <summary>Which status line to show; the first state that holds wins.</summary>
    public static FirmwareLineKind Kind(bool busy, bool otherUpdating, bool checking, bool done,
        bool copied, bool failed, bool offered, bool manifestKnown, bool upToDate, bool driveFound)
    {
        if (busy) return FirmwareLineKind.Progress;
        if (otherUpdating) return FirmwareLineKind.OtherUpdating;
        if (checking) return FirmwareLineKind.CheckingRelease;
        if (done && !offered) return FirmwareLineKind.Done;
        if (copied) return FirmwareLineKind.Copied;
        if (failed) return FirmwareLineKind.Failed;
        if (offered && manifestKnown) return FirmwareLineKind.Offered;
        if (upToDate) return FirmwareLineKind.UpToDate;
        if (driveFound && manifestKnown) return FirmwareLineKind.DriveFound;
        return FirmwareLineKind.Plain;
    }

    /// <summary>Whether a failed release check is shown on a line of this kind.</summary>
    public static bool CheckFailedApplies(FirmwareLineKind kind) =>
        kind is FirmwareLineKind.Plain or FirmwareLineKind.UpToDate or FirmwareLineKind.Done;

    /// <summary>Whether a remembered failure wears off: a manual check succeeded, or<br/>
    /// the signature it was kept against has changed.</summary>
    public static bool ClearFailure(bool failed, bool manualCheckSucceeded, string sigAtFailure, string sigNow) =>
        failed && (manualCheckSucceeded || sigAtFailure != sigNow);

    /// <summary>The serial, printer version and offer a failure is kept against.</summary>
    public static string Signature(string serial, string printerVersion, FirmwareOfferKind offer) =>
        $"{serial.ToUpperInvariant()}|{printerVersion}|{offer}";
}
