using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Service;

namespace Solvomex.Core.Update;

/// <summary>
/// Chooses how a firmware update reaches the printer: the cable when it is
/// there, else the network.
/// </summary>
public static class FirmwareRoute
{
    public static FirmwareVia? Pick(BoardInfo? cable, BoardInfo? network)
    {
        if (cable is not null) return FirmwareVia.Cable;
        if (network is not null) return FirmwareVia.Network;
        return null;
    }

    /// <summary>
    /// The opener for the chosen route. A cable that cannot be opened falls
    /// back to the network when one is given.
    /// </summary>
    public static Func<CancellationToken, Task<INplLink>> Connect(
        FirmwareVia via,
        Func<CancellationToken, Task<INplLink>> openCable,
        Func<CancellationToken, Task<INplLink>>? openNetwork,
        Action<FirmwareVia>? used = null)
    {
        if (via == FirmwareVia.Network)
        {
            if (openNetwork is null)
                throw new ArgumentNullException(nameof(openNetwork), "the network route needs a way to open it");
            return async ct =>
            {
                var link = await openNetwork(ct).ConfigureAwait(false);
                used?.Invoke(FirmwareVia.Network);
                return link;
            };
        }

        return async ct =>
        {
            try
            {
                var link = await openCable(ct).ConfigureAwait(false);
                used?.Invoke(FirmwareVia.Cable);
                return link;
            }
            catch (IOException e) when (openNetwork is not null && !ct.IsCancellationRequested)
            {
                Log.Info("firmware update: the USB cable cannot be opened (" + e.Message + ") - going over the network");
                var link = await openNetwork(ct).ConfigureAwait(false);
                used?.Invoke(FirmwareVia.Network);
                return link;
            }
        };
    }
}
