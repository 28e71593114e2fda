using Solvomex.Core.Job;

namespace Solvomex.Core.Office;

/// <summary>
/// One file, for as many layouts of it as the print turns out to need — kept so the conversion
/// can be run again with new options, and disposed together with the work directory the copy lives in.
/// </summary>
public sealed class OfficeSession : IDisposable
{
    private readonly OfficeConverter _converter;
    private int _layouts;

    /// <summary>Internal: only <see cref="OfficeConverter"/> makes one.</summary>
    internal OfficeSession(OfficeConverter converter, string source, string workDir, string input)
    {
        _converter = converter;
        Source = source;
        WorkDir = workDir;
        Input = input;
    }

    /// <summary>The file the print came from, on the original.</summary>
    public string Source { get; }

    /// <summary>Where the copy, the conversions, and the <c>outN</c> folders made for each live.</summary>
    public string WorkDir { get; }

    /// <summary>The copy the converter is given, one per file.</summary>
    public string Input { get; }

    public bool Spreadsheet => OfficeDoc.IsSpreadsheet(Source);

    internal int NextLayout() => Interlocked.Increment(ref _layouts);

    public Task<OfficeConverter.Result> LayoutAsync(OfficeOptions options, CancellationToken ct) =>
        _converter.LayoutAsync(this, options, ct);

    public void Dispose() => OfficeConverter.CleanUp(WorkDir);
}
