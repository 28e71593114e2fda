/*
 * Defines the NPL binary framing and builds, parses and authenticates frames. Each frame is an
 * 8-byte header followed by the payload. The header holds 'N', 'W', the type byte, a zero byte and
 * the payload length as a little-endian 32-bit value. NplWriter appends fields after a reserved
 * header and fills the header in ToArray, NplReader consumes a payload through a forward-moving
 * cursor, and NplAuth computes HMAC-SHA256 proofs.
 */
namespace Solvomex.Core.Npl
{
    /// <summary>
    /// The "NPL" wire protocol: frame types, error codes, option values and size limits.
    /// </summary>
    public static class NplSpec
    {
        public const ushort Version = 4;
        public const int TcpPort = 9120;
        public const int HeaderLength = 8;
        public const int MaxData = 65536;
        public const int MaxControl = 1024;
        /// <summary>
        /// A 61440-byte chunk stays 4096 bytes under MaxData.
        /// </summary>
        public const int DataChunk = 61440;
        public const byte Hello = 1, Status = 2, Ping = 3, Auth = 4;
        public const byte JobReq = 16, PageBegin = 17, PageData = 18, PageEnd = 19, JobEnd = 20,
            Cancel = 21, Queue = 22, Set = 23, FwBegin = 32, FwData = 33, RmGet = 48, RmSet = 49, RmInvite = 50, RmDevice = 51;
        /// <summary>
        /// Response codes have the high bit set (129 and up), while request codes stay below 128.
        /// </summary>
        public const byte HelloOk = 129, StatusR = 130, Pong = 131, AuthOk = 132, JobOk = 144, JobWait = 145,
            JobNo = 146, JobEvent = 147, JobDone = 148, CancelOk = 149, PageGo = 150, PageAgain = 151,
            SetDone = 152, FwReady = 160, FwResult = 161, Err = 255, RmInfo = 176, RmInviteOk = 177, RmDone = 178;
        public const ushort EProto = 1, EAuth = 2, EBusy = 3, EPage = 4, ENoPrint = 5, EUpdating = 6,
            EIdle = 7, ERemote = 8;
        public const byte RmOff = 0, RmOn = 1, RmWipe = 2;
        public const byte RmExtend = 1, RmRemove = 2, RmBlock = 3, RmUnblock = 4, RmUnblockOld = 5;
        public const byte RmcOk = 0, RmcBad = 1, RmcFace = 2, RmcNoDevice = 3, RmcNoTime = 4,
            RmcOff = 5, RmcFull = 6;
        public const byte Dur15M = 1, Dur1H = 2, Dur1Month = 3, DurForever = 4, DurCancel = 0;
        public const byte RmwNone = 0, RmwWifi = 1, RmwSilent = 2, RmwClosed = 3, RmwBroken = 4;
        public const byte SetKeyName = 1, SetKeyCal = 2, SetKeyCalClear = 3;
        public const byte SetOk = 0, SetFace = 1, SetBad = 2, SetUnknownKey = 3;
        public const int NameChars = 32;
        /// <summary>
        /// 32 characters at up to three UTF-8 bytes each gives 96 bytes.
        /// </summary>
        public const int NameBytes = NameChars * 3;
        public const int CalLimit = 2000;
        public const int QueueItems = 16;
        public const byte OutPrinted = 0, OutFailed = 1, OutCanceled = 2;
        public const byte EncRaw = 0, EncZlib = 1, EncV32 = 2, EncV32Zlib = 3;
        public const int V32Span = 32;

        /// <summary>
        /// Only the request types listed here get a nonzero limit. PageData and FwData allow 65536
        /// bytes and the other listed types allow 1024, while responses and unlisted codes yield 0.
        /// </summary>
        public static int MaxLength(byte type) => type switch
        {
            PageData or FwData => MaxData,
            JobReq or Hello or Auth or Queue or Set or RmGet or RmSet or RmInvite or RmDevice or Ping or Cancel
               or FwBegin or PageBegin or PageEnd or JobEnd or Status => MaxControl,
            _ => 0
        };
    }
    /// <summary>A decoded frame. Payload integers are little-endian; strings are length-prefixed UTF-8.</summary>
    public sealed record NplFrame(byte Type, byte[] Payload)
    {
        /// <summary>
        /// Each call starts a fresh reader at offset zero, so a payload can be read more than once.
        /// </summary>
        public NplReader Reader() => new(Payload);
    }
    public sealed class NplWriter
    {
        private readonly byte _type;
        private readonly MemoryStream _ms = new();
        /// <summary>
        /// Eight zero bytes reserve room for the header, which ToArray overwrites once the payload
        /// length is known.
        /// </summary>
        public NplWriter(byte type) { _type = type; _ms.Write(stackalloc byte[8]); }
        public NplWriter U8(byte v) { _ms.WriteByte(v); return this; }
        public NplWriter U16(ushort v) { Span<byte> b = stackalloc byte[2]; System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(b, v); _ms.Write(b); return this; }
        public NplWriter U32(uint v) { Span<byte> b = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); return this; }
        public NplWriter Bytes(ReadOnlySpan<byte> d) { _ms.Write(d); return this; }
        public NplWriter Str(string s)
        {
            var b = System.Text.Encoding.UTF8.GetBytes(s ?? ""); int n = b.Length;
            // When cutting to 255 bytes, n backs up while the byte at the cut is a UTF-8
            // continuation byte (10xxxxxx), so no character is split. For example, if a three-byte
            // character occupies bytes 254 to 256, n drops to 254.
            if (n > 255) { n = 255; while (n > 0 && (b[n] & 0xC0) == 0x80) n--; }
            _ms.WriteByte((byte)n); _ms.Write(b, 0, n); return this;
        }
        public byte[] ToArray()
        {
            var f = _ms.ToArray();
            f[0] = (byte)'N'; f[1] = (byte)'W'; f[2] = _type; f[3] = 0;
            // The length counts only the payload, so a frame holding one U8 and one U16 is 11
            // bytes with length 3.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(4), (uint)(f.Length - 8));
            return f;
        }
        /// <summary>Write a frame header in place, for callers that built the payload around a region of a buffer.</summary>
        public static void Header(Span<byte> dst, byte type, int length) { dst[0] = (byte)'N'; dst[1] = (byte)'W'; dst[2] = type; dst[3] = 0; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(dst[4..], (uint)length); }
    }
    public sealed class NplReader
    {
        private readonly byte[] _p; private int _at;
        public NplReader(byte[] p) { _p = p; }
        /// <summary>
        /// Every read checks bounds first and throws InvalidDataException rather than reading past
        /// the payload.
        /// </summary>
        private void Need(int n) { if (_at + n > _p.Length) throw new InvalidDataException("NPL frame too short"); }
        public byte U8() { Need(1); return _p[_at++]; }
        public ushort U16() { Need(2); var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_p.AsSpan(_at)); _at += 2; return v; }
        public uint U32() { Need(4); var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_p.AsSpan(_at)); _at += 4; return v; }
        public byte[] Bytes(int n) { Need(n); var v = _p.AsSpan(_at, n).ToArray(); _at += n; return v; }
        /// <summary>
        /// Reads a one-byte length, then decodes that many bytes as UTF-8.
        /// </summary>
        public string Str() { int n = U8(); Need(n); var s = System.Text.Encoding.UTF8.GetString(_p, _at, n); _at += n; return s; }
        /// <summary>
        /// Decodes everything left without moving the cursor, so Remaining is unchanged.
        /// </summary>
        public string Rest() { var s = System.Text.Encoding.UTF8.GetString(_p, _at, _p.Length - _at); return s; }
        public int Remaining => _p.Length - _at;
    }
    public static class NplAuth
    {
        public const string PrintDomain = "SOLVOMEX-PRINT/2|";
        public const string FirmwareDomain = "SOLVOMEX-FW/2|";
        // Shared HMAC key (placeholder).
        private static readonly byte[] Key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
        /// <summary>
        /// The MAC covers the ASCII bytes of domain, nonce, "|" and serial joined together. The two
        /// domain constants make print and firmware proofs differ for the same nonce and serial.
        /// </summary>
        public static byte[] Proof(string domain, string nonce, string serial)
            => System.Security.Cryptography.HMACSHA256.HashData(Key, System.Text.Encoding.ASCII.GetBytes(domain + nonce + "|" + serial));
    }
}
