using Solvomex.Core.Pwg;

namespace Solvomex.Core.Npl;

/// <summary>
/// Codes a page line by line into the raw page stream. Identical consecutive
/// lines are merged into one run (up to 256). With v32, each new line is also
/// coded XORed against the row 32 above it, and whichever of plain PackBits
/// and the XOR form is shorter is kept for that line.
/// </summary>
public sealed class NplPageCoder
{
    private readonly Stream _out;   // the raw coded page
    private readonly int _bpl;
    private readonly int _rows;
    private readonly bool _v32;

    private readonly byte[] _prev;  // for RUN comparison against the previous RAW line
    private readonly byte[] _plain;
    private readonly byte[] _xor;
    private readonly byte[] _diff;  // the line XORed against its reference, unencoded
    private readonly byte[][] _hist;   // this page's own rows, for the reference lookup

    // What is staged for the next emit.
    private byte[] _enc;       // points at _plain or _xor
    private int _encLen;
    private byte _ref;
    private int _pending;

    private int _written;

    public NplPageCoder(Stream output, int bytesPerLine, int rows, bool v32 = false)
    {
        _out = output;
        _bpl = bytesPerLine;
        _rows = rows;
        _v32 = v32;
        _prev = new byte[bytesPerLine];
        _plain = new byte[PwgLineEncoder.MaxEncodedLength(bytesPerLine)];
        _xor = new byte[PwgLineEncoder.MaxEncodedLength(bytesPerLine)];
        _diff = new byte[bytesPerLine];
        _hist = v32 ? [.. Enumerable.Range(0, 32).Select(_ => new byte[bytesPerLine])]
                    : Array.Empty<byte[]>();
        _enc = _plain;
    }

    /// <summary>
    /// Queue one line, merging it into the open run when it is identical to
    /// the previous RAW line.
    /// </summary>
    public void WriteLine(ReadOnlySpan<byte> line)
    {
        if (line.Length != _bpl)
            throw new ArgumentException($"line must be {_bpl} bytes", nameof(line));
        if (_written >= _rows)
            throw new InvalidOperationException("more lines than the page declared");

        // Identical rows are byte-equal, need not encode them twice.
        if (_pending > 0 && _pending < 256 && line.SequenceEqual(_prev))
        {
            _pending++;
        }
        else
        {
            Flush();
            line.CopyTo(_prev);
            _enc = _plain;
            _encLen = PwgLineEncoder.Encode(line, _plain);
            _ref = 0;

            // V32 candidate beside plain: XOR with the row 32 above is kept
            // only when it makes the line cheaper.
            if (_v32 && _written >= 32)
            {
                var reference = _hist[(_written - 32) % 32];
                for (int b = 0; b < _bpl; b++) _diff[b] = (byte)(line[b] ^ reference[b]);
                int c = PwgLineEncoder.Encode(_diff, _xor);
                if (c < _encLen) { _enc = _xor; _encLen = c; _ref = 32; }
            }
            _pending = 1;
        }

        // The XOR reference needs the 32 rows above THIS raw line too,
        // including those that merged into a run, and by value, because
        // _prev is overwritten.
        if (_v32) line.CopyTo(_hist[_written % 32]);
        _written++;
    }

    private void Flush()
    {
        if (_pending == 0) return;
        _out.WriteByte((byte)(_pending - 1));   // count-1: 0 means one line
        if (_v32) _out.WriteByte(_ref);   // 0 means plain this line, which is decided per line
        _out.Write(_enc, 0, _encLen);
        _pending = 0;
    }

    public void Finish()
    {
        if (_written != _rows)
            throw new InvalidOperationException($"page declared {_rows} rows, got {_written}");
        Flush();
    }
}
