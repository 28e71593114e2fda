using Solvomex.Core.Pwg;

namespace Solvomex.Core.Npl;

/// <summary>
/// Codes a page line by line: a repeated line only raises its count, and on v32 a line may be
/// coded as its XOR with the line 32 above when that is smaller.
/// </summary>
public sealed class NplPageCoder
{
    private readonly Stream _out;
    private readonly int _bpl, _rows;
    // v32: each line may reference the line 32 above, kept in a ring of the last 32 lines.
    private readonly bool _v32;
    private readonly byte[] _prev;                 // last line fed (the run detector's only state)
    private readonly byte[] _plain, _xor, _diff;   // candidate buffers
    private readonly byte[][] _hist;               // ring: the last 32 lines

    private byte[] _enc;
    private int _encLen;
    private byte _ref;                             // 0, or 32 when the line is XOR'ed
    /// <summary>
    /// Only the first line of a run is coded; the equal lines after it just raise this count.
    /// </summary>
    private int _pending;             // run length of the last fed line, 0 = nothing fed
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
        // 32 lines × bpl, only on v32
        _hist = v32 ? [.. Enumerable.Range(0, NplSpec.V32Span).Select(_ => new byte[bytesPerLine])] : [];
        _enc = _plain;
    }

    public void WriteLine(ReadOnlySpan<byte> line)
    {
        if (line.Length != _bpl) throw new ArgumentException($"line must be {_bpl} bytes", nameof(line));
        if (_written >= _rows) throw new InvalidOperationException("more lines than the page declared");

        // A run caps at 256 lines so its count fits one byte: 300 equal lines give counts 255,
        // then 43.
        if (_pending > 0 && _pending < 256 && line.SequenceEqual(_prev))
        { _pending++; }
        else
        {
            Flush();
            line.CopyTo(_prev);
            _enc = _plain;
            _encLen = PwgLineEncoder.Encode(line, _plain);
            _ref = 0;
            // v32: the line 32 above when that compresses better
            if (_v32 && _written >= NplSpec.V32Span)
            {
                var ago = _hist[(_written - NplSpec.V32Span) % NplSpec.V32Span];
                for (int i = 0; i < _bpl; i++) _diff[i] = (byte)(line[i] ^ ago[i]);
                int n = PwgLineEncoder.Encode(_diff, _xor);
                // The XOR form is used only when it is strictly shorter; on a tie the plain coding
                // stays.
                if (n < _encLen) { _enc = _xor; _encLen = n; _ref = NplSpec.V32Span; }
            }
            _pending = 1;
        }
        // The ring is updated for repeated lines too, so each slot stays aligned with its row
        // number.
        if (_v32) line.CopyTo(_hist[_written % NplSpec.V32Span]);   // the history the next lines diff against
        _written++;
    }

    private void Flush()
    {
        if (_pending == 0) return;
        _out.WriteByte((byte)(_pending - 1));
        if (_v32) _out.WriteByte(_ref);
        _out.Write(_enc, 0, _encLen);
        _pending = 0;
    }

    public void Finish()
    {
        if (_written != _rows) throw new InvalidOperationException($"page declared {_rows} rows, got {_written}");
        Flush();
    }
}
