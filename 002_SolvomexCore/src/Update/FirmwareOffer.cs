namespace Solvomex.Core.Update;

/// <summary>Firmware's own decision table.</summary>
public static class FirmwareOffer
{
    /// <summary>
    /// Nothing older than this may be offered.
    /// </summary>
    public const string MinFirmware = "2.0.0";

    /// <param name="m">
    /// Newest manifest for the printer's firmware generation (see
    /// <see cref="FirmwareChannel.For"/>); null when there is none in hand.
    /// </param>
    /// <param name="channelEmpty">
    /// The printer's channel answered with no manifest — empty, not unreachable.
    /// Without a manifest and without this, the answer is Unknown. The other
    /// channel's manifest is never substituted.
    /// </param>
    public static FirmwareOfferKind Decide(FirmwareManifest? m,
        Discovery.BoardInfo? network, Discovery.BoardInfo? cable,
        string? rolledBack = null, bool channelEmpty = false)
    {
        // A via-remote "network" answer is not this printer's own board, so
        // only a direct board counts as the network answer.
        if (network is { ViaRemote: true }) network = null;

        // Decide against whatever the printer answered with, network first, else the cable.
        // Unreadable both ways → Unknown, never a prompt.
        var board = network is not null && DriverManifest.IsValidVersion(network.Firmware) ? network : cable;
        if (board is null || !DriverManifest.IsValidVersion(board.Firmware))
            return FirmwareOfferKind.Unknown;

        // A manifest from the other generation's channel is refused, not
        // adopted.
        if (m is not null && m.Channel != FirmwareChannel.For(board.Firmware))
            return FirmwareOfferKind.Unknown;

        // No manifest: an empty channel has nothing newer to offer; anything
        // else stays Unknown.
        if (m is null)
            return channelEmpty ? FirmwareOfferKind.UpToDate : FirmwareOfferKind.Unknown;

        if (DriverManifest.CompareVersions(m.Version, MinFirmware) < 0)
            return FirmwareOfferKind.Unknown;

        // Equal or newer: nothing to do. A printer claiming a version beyond
        // what is published is current, not an update whose version label
        // reads lower than the printer's own.
        if (!m.IsNewerThan(board.Firmware))
            return FirmwareOfferKind.UpToDate;

        // Anything not speaking NPL has no wireless path to the firmware.
        if (!board.SpeaksNpl)
            return FirmwareOfferKind.CableOnce;

        // A cable-only printer, or a version that was rolled back, goes over
        // the cable.
        if (board.CableOnly || rolledBack == m.Version)
            return FirmwareOfferKind.CableOnly;

        return FirmwareOfferKind.Network;
    }
}
