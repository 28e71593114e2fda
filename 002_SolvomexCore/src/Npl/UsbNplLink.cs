using Solvomex.Core.Service;
using Solvomex.Core.Usb;
using System.Net.Sockets;
using System.Runtime.Versioning;
namespace Solvomex.Core.Npl
{
    /// <summary>
    /// USB carries the same frames the wire does. A cancel does not travel as a frame on the
    /// session; it goes straight to the device.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class UsbNplLink : INplLink
    {
        private readonly NpUsbDevice _dev;
        public NplClient Client { get; }
        public string Route => "usb";
        public NpUsbDevice Device => _dev;
        public UsbNplLink(NpUsbDevice dev) { _dev = dev; Client = new NplClient(new NplConnection(dev.AsStream())); }
        public Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct) { _dev.Cancel(id); return Task.FromResult(true); }
        public static readonly TimeSpan EmptyPacketWait = TimeSpan.FromMilliseconds(300);
        internal static bool WaitsForEmptyPacket(int lastFrame, Func<bool> emptySeen, TimeSpan max)
        {
            if (lastFrame <= 0 || lastFrame % 64 != 0) return false;
            var deadline = DateTime.UtcNow + max;
            while (!emptySeen())
            {
                if (DateTime.UtcNow >= deadline) return true;
                Thread.Sleep(5);
            }
            return false;
        }
        public void Dispose()
        {
            if (WaitsForEmptyPacket(Client.Connection.LastFrameBytes, () => _dev.EmptyPacketAfterData, EmptyPacketWait))
                Log.Info($"usb: printer {_dev.Info.Serial} - closed without the empty packet after a {Client.Connection.LastFrameBytes}-byte reply");
            Client.Dispose();
        }
    }
}
