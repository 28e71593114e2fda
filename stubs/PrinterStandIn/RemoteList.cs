// A stand-in for the printer's remote-printing list (RM_GET/RM_SET/RM_INVITE/RM_DEVICE), for tests:
// an in-memory list of the devices allowed to print from outside, their blocklist and the open
// invite. Through the relay stand-in (stubs/RelayStandIn) a device joins with the invite's code and
// comes back with its key: Tickets are what the relay lets through, Admit is the printer's verdict.
using System.Security.Cryptography;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;

namespace PrinterStandIn;

public sealed class RemoteList
{
    private readonly object _gate = new();
    private readonly List<RmDevice> _devices = new();
    private readonly List<byte[]> _blocked = new();
    private readonly string _serial;
    private RmInviteOk? _invite;
    private byte _inviteDur;
    private DateTime _inviteEnd;
    private readonly Dictionary<string, byte[]> _keys = new();   // a device's key by its fingerprint (hex)
    private readonly List<RmJoin> _joins = new();                // the last joins made with an invite

    public const int MaxDevices = 8;
    private const int JoinsKept = 8;
    public bool On { get; private set; }
    /// <summary>The link to the relay as RM_INFO reports it (NplSpec.Rmw*); none here.</summary>
    public byte Link { get; set; } = NplSpec.RmwNone;
    public uint Joins { get; private set; }
    public string Id => On ? PrinterId : "";
    /// <summary>The id the relay knows this printer by: 16 characters of [a-z2-7], from the serial.</summary>
    public string PrinterId { get; }
    /// <summary>The printer's static key for the relayed channel; an invite hands out its public half.</summary>
    public byte[] PrivateKey { get; } = RandomNumberGenerator.GetBytes(Noise.KeyLength);
    /// <summary>How far the printer's clock is ahead of this machine's (a grant runs out when it passes).</summary>
    public TimeSpan ClockAhead { get; set; }
    public RmInviteOk? Invite { get { lock (_gate) return _invite; } }
    public IReadOnlyList<RmDevice> Devices { get { lock (_gate) return _devices.ToList(); } }

    public RemoteList(string serial)
    {
        _serial = serial;
        var h = SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(serial));
        PrinterId = string.Concat(h.Take(16).Select(b => "abcdefghijklmnopqrstuvwxyz234567"[b & 31]));
    }

    public uint Now => (uint)(DateTimeOffset.UtcNow + ClockAhead).ToUnixTimeSeconds();

    /// <summary>A device joins (what the relay would do after an invite); the invite is used up.</summary>
    public void Add(byte[] fp, string name, byte kind = 1, byte dur = NplSpec.Dur1H)
    {
        lock (_gate)
        {
            _devices.RemoveAll(d => d.Fp.AsSpan().SequenceEqual(fp));
            _devices.Add(new RmDevice(fp, name, kind, Until(dur), Now, Now));
            _invite = null;
            Joins++;
        }
    }

    private uint Until(byte dur) => dur switch
    {
        NplSpec.Dur15M => Now + 15 * 60,
        NplSpec.Dur1H => Now + 3600,
        NplSpec.Dur1Month => Now + 30 * 86400,
        _ => 0,   // forever
    };

    /// <summary>RM_INFO: state, devices, blocked count, log, join count and the last joins, then health, seen and
    /// blocked lists.</summary>
    public byte[] Info()
    {
        lock (_gate)
        {
            var w = new NplWriter(NplSpec.RmInfo).U8(On ? (byte)1 : (byte)0).U8(Link).U32(Now).Str(Id)
                .U8((byte)_devices.Count);
            foreach (var d in _devices) w.Bytes(d.Fp).Str(d.Name).U8(d.Kind).U32(d.Until).U32(d.Added).U32(d.Last);
            w.U8((byte)_blocked.Count).U8(0).U32(Joins).U8((byte)_joins.Count);
            foreach (var j in _joins) w.U32(j.Seq).Bytes(j.Fp).U32(j.Until).Bytes(j.Code4);
            // Health with nothing measured (no relay), nobody seen, then the blocklist.
            w.U8(1).U16(0xFFFF).U16(0xFFFF).U16(0xFFFF).U32(0).U16(0).U32(0).U8(0).Str("").Str("");
            w.U8(0).U8((byte)_blocked.Count);
            foreach (var b in _blocked) w.Bytes(b);
            return w.ToArray();
        }
    }

    public byte[] Set(byte op)
    {
        lock (_gate)
        {
            switch (op)
            {
                case NplSpec.RmOff: On = false; _invite = null; break;
                case NplSpec.RmOn: On = true; break;
                case NplSpec.RmWipe: On = false; _invite = null; _devices.Clear(); _blocked.Clear(); break;
                default: return Done(NplSpec.RmSet, NplSpec.RmcBad, $"no such switch {op}");
            }
            return Done(NplSpec.RmSet, NplSpec.RmcOk, "");
        }
    }

    public byte[] OpenInvite(byte dur)
    {
        lock (_gate)
        {
            if (dur == NplSpec.DurCancel) { _invite = null; return Done(NplSpec.RmInvite, NplSpec.RmcOk, ""); }
            if (!On) return Done(NplSpec.RmInvite, NplSpec.RmcOff, "remote printing is off");
            if (dur > NplSpec.DurForever) return Done(NplSpec.RmInvite, NplSpec.RmcBad, $"no such duration {dur}");
            if (_devices.Count >= MaxDevices) return Done(NplSpec.RmInvite, NplSpec.RmcFull, "the device list is full");
            _invite = new RmInviteOk(Id, Noise.PublicKey(PrivateKey), RandomNumberGenerator.GetBytes(RemoteWire.CodeLength), 600);
            _inviteDur = dur;
            _inviteEnd = DateTime.UtcNow.AddSeconds(_invite.LifeS);
            return new NplWriter(NplSpec.RmInviteOk).Str(_invite.Id).Bytes(_invite.Key).Bytes(_invite.Code)
                .U16((ushort)_invite.LifeS).ToArray();
        }
    }

    public byte[] Device(byte op, byte[] fp, byte dur)
    {
        lock (_gate)
        {
            bool Same(byte[] x) => x.AsSpan().SequenceEqual(fp);
            if (op == NplSpec.RmUnblockOld)
            {
                _blocked.RemoveAll(b => !_devices.Any(d => d.Fp.AsSpan().SequenceEqual(b)));
                return Done(NplSpec.RmDevice, NplSpec.RmcOk, "");
            }
            var i = _devices.FindIndex(d => Same(d.Fp));
            if (op == NplSpec.RmUnblock)
                return _blocked.RemoveAll(Same) > 0
                    ? Done(NplSpec.RmDevice, NplSpec.RmcOk, "")
                    : Done(NplSpec.RmDevice, NplSpec.RmcNoDevice, "that device is not blocked");
            if (i < 0) return Done(NplSpec.RmDevice, NplSpec.RmcNoDevice, "no such device");
            switch (op)
            {
                case NplSpec.RmExtend:
                    if (dur is < NplSpec.Dur15M or > NplSpec.DurForever)
                        return Done(NplSpec.RmDevice, NplSpec.RmcNoTime, $"no such duration {dur}");
                    _devices[i] = _devices[i] with { Until = Until(dur) };
                    break;
                case NplSpec.RmRemove: _devices.RemoveAt(i); break;
                case NplSpec.RmBlock: if (!_blocked.Any(Same)) _blocked.Add(fp); break;
                default: return Done(NplSpec.RmDevice, NplSpec.RmcBad, $"no such operation {op}");
            }
            return Done(NplSpec.RmDevice, NplSpec.RmcOk, "");
        }
    }

    /// <summary>What the relay lets through for this printer: a ticket per known device, and the open invite's.</summary>
    public IEnumerable<byte[]> Tickets()
    {
        lock (_gate)
        {
            var t = _devices.Select(d => _keys.GetValueOrDefault(Convert.ToHexString(d.Fp))).OfType<byte[]>()
                .Select(k => RemoteWire.TicketDevice(PrinterId, k)).ToList();
            if (_invite is not null && DateTime.UtcNow < _inviteEnd) t.Add(RemoteWire.TicketInvite(PrinterId, _invite.Code));
            return t;
        }
    }

    /// <summary>The printer's verdict on a device that proved its key: joining with the open invite's code,
    /// or known, blocked, past its grant, or unknown; Off while remote printing is off.</summary>
    public (RemoteVerdict Verdict, uint Until) Admit(byte[] key, RemoteKind kind, string name, byte[]? code)
    {
        var fp = RemoteIdentity.FingerprintOf(key);
        bool Same(byte[] x) => x.AsSpan().SequenceEqual(fp);
        lock (_gate)
        {
            if (!On) return (RemoteVerdict.Off, 0);
            if (_blocked.Any(Same)) return (RemoteVerdict.Blocked, 0);
            if (code is not null)
            {
                if (_invite is null || DateTime.UtcNow >= _inviteEnd || !CryptographicOperations.FixedTimeEquals(code, _invite.Code))
                    return (RemoteVerdict.BadInvite, 0);
                if (_devices.Count >= MaxDevices && !_devices.Any(d => Same(d.Fp))) return (RemoteVerdict.Full, 0);
                _keys[Convert.ToHexString(fp)] = key;
                Add(fp, name, (byte)kind, _inviteDur);
                _joins.Add(new RmJoin(Joins, fp, _devices[^1].Until, code[..4]));
                if (_joins.Count > JoinsKept) _joins.RemoveAt(0);
                return (RemoteVerdict.Joined, _devices[^1].Until);
            }
            var i = _devices.FindIndex(d => Same(d.Fp));
            if (i < 0 || !_keys.ContainsKey(Convert.ToHexString(fp))) return (RemoteVerdict.Unknown, 0);
            if (_devices[i].Until != 0 && _devices[i].Until <= Now) return (RemoteVerdict.Expired, _devices[i].Until);
            _devices[i] = _devices[i] with { Last = Now };
            return (RemoteVerdict.Ok, _devices[i].Until);
        }
    }

    private static byte[] Done(byte of, byte code, string message) =>
        new NplWriter(NplSpec.RmDone).U8(of).U8(code).Str(message).ToArray();
}
