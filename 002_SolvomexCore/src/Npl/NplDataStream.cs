using System.Buffers;
using System.Buffers.Binary;
using System.IO;
namespace Solvomex.Core.Npl
{
    /// <summary>
    /// A write-only stream that frames its bytes into page-data frames: one NPL frame per chunk,
    /// buffered so the connection is held only long enough to send one.
    /// </summary>
    public sealed class NplDataStream : Stream
    {
        private readonly NplConnection _c;
        private readonly byte _type;
        private readonly byte[] _buf = new byte[NplSpec.DataChunk + NplSpec.HeaderLength];
        private int _n;
        public long Written { get; private set; }
        public NplDataStream(NplConnection c, byte type) { _c = c; _type = type; }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> d)
        {
            while (d.Length > 0)
            {
                int take = Math.Min(d.Length, NplSpec.DataChunk - _n);
                d[..take].CopyTo(_buf.AsSpan(8 + _n)); _n += take; d = d[take..];
                if (_n == NplSpec.DataChunk) Emit();
            }
        }
        private void Emit()
        {
            if (_n == 0) return;
            NplWriter.Header(_buf, _type, _n);
            _c.Send(_buf, 0, 8 + _n);
            Written += _n; _n = 0;
        }
        public override void Flush() => Emit();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
