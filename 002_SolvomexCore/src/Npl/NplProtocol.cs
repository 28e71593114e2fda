/*
 * Defines the NPL constants, including frame types, ERR codes and field values, plus the helpers
 * that build and parse frame bodies. NplWriter reserves the header, appends little-endian fields
 * and fills in type and length in ToArray; NplWriter.Header does the same for a buffer filled
 * elsewhere. NplReader reads a received payload forward and throws InvalidDataException when a
 * field runs past the end. NplAuth computes the HMAC proofs sent during login.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Solvomex.Core.Npl;

/// <summary>NPL v5 wire protocol, little-endian.
/// Frame header: magic[2] 'NW' | type[1] | flags[1] (0) | length[4] = bytes after the header.</summary>
public static class NplSpec
{
    public const ushort Version = 5;

    public const int TcpPort = 9120;
    public const int HeaderLength = 8;
    public const int MaxData = 64 * 1024;       // data frames
    public const int MaxControl = 1024;            // any other frame
    /// <summary>Largest payload a request type may carry; 0 for a type that is not a request.</summary>
    public static int MaxLength(byte type) => type switch
    {
        PageData or FwData => MaxData,
        Hello or Status or Ping or Auth or JobReq or PageBegin or PageEnd or JobEnd or Cancel or Queue or Set
            or PassEnd or FlipGo or Resume or TrayOk or FwBegin => MaxControl,
        >= RmGet and <= RmDevice => MaxControl,
        _ => 0,
    };
    public const int V32Span = 32;
    /// <summary>
    /// 61448 is not a whole number of 64-byte packets (960 × 64 is 61440, leaving 8).
    /// </summary>
    public const int DataChunk = 61440;          // chunks are 61440 + 8 = 61448 bytes on the wire

    // Request types.
    public const byte Hello = 1, Status = 2, Ping = 3, Auth = 4, JobReq = 16, PageBegin = 17, PageData = 18,
        PageEnd = 19, JobEnd = 20, Cancel = 21, Queue = 22, Set = 23, PassEnd = 24, FlipGo = 25, Resume = 26,
        TrayOk = 27,
        FwBegin = 32, FwData = 33,
        DupEvent = 153,
        JobDuplex = 0x01;

    public const byte DupNone = 0, DupFronts = 1, DupFrontsIn = 2, DupFlip = 3, DupBacks = 4;

    // Remote management.
    public const byte RmGet = 48, RmSet = 49, RmInvite = 50, RmDevice = 51;
    // Reply types.
    public const byte HelloOk = 129, StatusR = 130, Pong = 131, AuthOk = 132, JobOk = 144, JobWait = 145, JobNo = 146,
        JobEvent = 147, JobDone = 148, CancelOk = 149, PageGo = 150, PageAgain = 151, SetDone = 152,
        FwReady = 160, FwResult = 161, Err = 255,
        RmInfo = 176, RmInviteOk = 177, RmDone = 178;

    // ERR codes.
    public const ushort EProto = 1, EAuth = 2, EBusy = 3, EPage = 4,
        ENoPrint = 5,
        EUpdating = 6,
        EIdle = 7,
        ERemote = 8,
        ETray = 9;

    // Management payload fields.
    public const byte RmOff = 0, RmOn = 1, RmWipe = 2;
    public const byte RmExtend = 1, RmRemove = 2, RmBlock = 3, RmUnblock = 4, RmUnblockOld = 5;
    public const byte RmcOk = 0, RmcBad = 1, RmcFace = 2, RmcNoDevice = 3, RmcNoTime = 4,
        RmcOff = 5, RmcFull = 6;
    public const byte Dur15M = 1, Dur1H = 2, Dur1Month = 3, DurForever = 4, DurCancel = 0;
    public const byte RmwNone = 0, RmwWifi = 1, RmwSilent = 2, RmwClosed = 3, RmwBroken = 4;

    // SET (0x17) keys and replies.
    public const byte SetKeyName = 1, SetKeyCal = 2, SetKeyCalClear = 3;
    public const byte SetOk = 0, SetFace = 1, SetBad = 2, SetUnknownKey = 3;
    /// <summary>
    /// NameBytes allows three UTF-8 bytes for each of the 32 characters, 96 in all.
    /// </summary>
    public const int NameChars = 32, NameBytes = NameChars * 3, CalLimit = 2000;
    public const int QueueItems = 16;
    // Queue outcomes.
    public const byte OutPrinted = 0, OutFailed = 1, OutCanceled = 2;

    // DATA coding.
    public const byte EncRaw = 0, EncZlib = 1, EncV32 = 2, EncV32Zlib = 3;
}

/// <summary>One received frame: type + raw payload bytes following the 8-byte header.</summary>
public sealed record NplFrame(byte Type, byte[] Payload)
{
    public NplReader Reader() => new(Payload);
}

/// <summary>Little-endian payload writer: u8/u16/u32/bytes/prefixed string (u8 byte-length + UTF-8).</summary>
public sealed class NplWriter
{
    private readonly MemoryStream _ms = new();
    private readonly byte _type;
    /// <summary>
    /// Placeholder header bytes, overwritten by ToArray once the payload length is known.
    /// </summary>
    public NplWriter(byte type) { _type = type; _ms.Write(new byte[NplSpec.HeaderLength]); }

    public NplWriter U8(byte v) { _ms.WriteByte(v); return this; }
    public NplWriter U16(ushort v) { Span<byte> t = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(t, v); _ms.Write(t); return this; }
    public NplWriter U32(uint v) { Span<byte> t = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(t, v); _ms.Write(t); return this; }
    public NplWriter Bytes(ReadOnlySpan<byte> d) { _ms.Write(d); return this; }
    /// <summary>
    /// Strings over 255 bytes are cut back to the last lead byte. With 254 ASCII bytes followed by
    /// a 3-byte character, b[255] is a continuation byte, so 254 bytes are sent.
    /// </summary>
    public NplWriter Str(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); int n = b.Length; if (n > 255) { n = 255; for (; n > 0 && (b[n] & 0xC0) == 0x80; n--) { } } _ms.WriteByte((byte)n); _ms.Write(b, 0, n); return this; }

    public byte[] ToArray()
    {
        var f = _ms.ToArray();
        f[0] = 0x4E; f[1] = 0x57; f[2] = _type; f[3] = 0;
        // The length field counts only bytes after the header. A U16 plus Str("ab") gives 5, in a
        // 13-byte frame.
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(4), (uint)(f.Length - NplSpec.HeaderLength));
        return f;
    }

    /// <summary>Header-only frame for streaming payloads (PAGE/FW DATA): 'NW',type,0x00,len u32.</summary>
    public static void Header(Span<byte> dst, byte type, int length)
    {
        dst[0] = 0x4E; dst[1] = 0x57; dst[2] = type; dst[3] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(dst[4..], (uint)length);
    }
}

/// <summary>Forward little-endian reader over one received frame body.</summary>
public sealed class NplReader
{
    private readonly byte[] _p; private int _at;
    public NplReader(byte[] p) => _p = p;
    /// <summary>
    /// Each read checks bounds first, so a truncated payload throws without moving the position.
    /// </summary>
    private void Need(int n) { if (_at + n > _p.Length) throw new InvalidDataException("NPL frame too short"); }
    public byte U8() { Need(1); return _p[_at++]; }
    public ushort U16() { Need(2); var v = BinaryPrimitives.ReadUInt16LittleEndian(_p.AsSpan(_at)); _at += 2; return v; }
    public uint U32() { Need(4); var v = BinaryPrimitives.ReadUInt32LittleEndian(_p.AsSpan(_at)); _at += 4; return v; }
    public byte[] Bytes(int n) { Need(n); var b = _p.AsSpan(_at, n).ToArray(); _at += n; return b; }
    public string Str() { int n = U8(); Need(n); var s = Encoding.UTF8.GetString(_p, _at, n); _at += n; return s; }
    /// <summary>
    /// Decodes everything left as UTF-8 without advancing the position.
    /// </summary>
    public string Rest() => Encoding.UTF8.GetString(_p, _at, _p.Length - _at);
    public int Remaining => _p.Length - _at;
}

/// <summary>Auth proofs: HMAC-SHA256 over the domain, the challenge nonce and the serial.</summary>
public static class NplAuth
{
    private static readonly byte[] Key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    /// <summary>
    /// Each domain ends with "|", so the print domain, nonce "abc" and serial "S1" hash
    /// "SOLVOMEX-PRINT/2|abc|S1". A print proof and a firmware proof for the same nonce and serial
    /// always differ in input.
    /// </summary>
    public static byte[] Proof(string domain, string nonce, string serial)
        => HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(domain + nonce + "|" + serial));
    public const string PrintDomain = "SOLVOMEX-PRINT/2|";
    public const string FirmwareDomain = "SOLVOMEX-FW/2|";
}

/// <summary>The frame types under the names NplClient speaks them; the values are NplSpec's.</summary>
public static class NplMsg
{
    public const byte HELLO = NplSpec.Hello, STATUS_REQ = NplSpec.Status, PING = NplSpec.Ping, AUTH = NplSpec.Auth,
        JOB_REQ = NplSpec.JobReq, PAGE_BEGIN = NplSpec.PageBegin, PAGE_DATA = NplSpec.PageData,
        PAGE_END = NplSpec.PageEnd, JOB_END = NplSpec.JobEnd, CANCEL = NplSpec.Cancel, INFO_QUEUE = NplSpec.Queue,
        SET_REQ = NplSpec.Set, PASS_END = NplSpec.PassEnd, FLIP_GO = NplSpec.FlipGo, RESUME = NplSpec.Resume,
        TRAY_OK = NplSpec.TrayOk, FIRMWARE_BEGIN = NplSpec.FwBegin, FIRMWARE_DATA = NplSpec.FwData,
        RM_GET = NplSpec.RmGet, RM_SET = NplSpec.RmSet, RM_INVITE = NplSpec.RmInvite, RM_DEVICE = NplSpec.RmDevice;

    public const byte HELLO_ACK = NplSpec.HelloOk, STATUS = NplSpec.StatusR, PONG = NplSpec.Pong,
        AUTH_ACK = NplSpec.AuthOk, JOB_GO = NplSpec.JobOk, JOB_WAIT = NplSpec.JobWait, JOB_REFUSE = NplSpec.JobNo,
        JOB_EVENT = NplSpec.JobEvent, JOB_DONE = NplSpec.JobDone, CANCEL_ACK = NplSpec.CancelOk,
        PAGE_GO = NplSpec.PageGo, COPY_AGAIN = NplSpec.PageAgain, SET_ACK = NplSpec.SetDone, DUP = NplSpec.DupEvent,
        FIRMWARE_READY = NplSpec.FwReady, FIRMWARE_RESULT = NplSpec.FwResult, RM_INFO = NplSpec.RmInfo,
        RM_INVITE_OK = NplSpec.RmInviteOk, RM_DONE = NplSpec.RmDone;
}

/// <summary>The SET keys.</summary>
public static class NplSetKey
{
    public const byte Name = NplSpec.SetKeyName, Cal = NplSpec.SetKeyCal, CalOff = NplSpec.SetKeyCalClear;
}

/// <summary>The DUP state of a copy waiting at the flip gate.</summary>
public static class NplDupState
{
    public const int Gate = NplSpec.DupFlip;
}
