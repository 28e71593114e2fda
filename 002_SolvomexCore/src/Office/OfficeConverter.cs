using Solvomex.Core.Job;
using Solvomex.Core.Service;

namespace Solvomex.Core.Office;

/// <summary>
/// Turns the sheets and the documents on this computer into a PDF, with LibreOffice.
///
/// Everything here runs on a background thread; the conversion is the slowest
/// thing in this program and none of it belongs behind the interface.
/// </summary>
public sealed partial class OfficeConverter
{
    /// <summary>A conversion that has not finished in two minutes has stopped being one.</summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);

    /// <summary>How many times LibreOffice is started for one result before it counts as failed.</summary>
    private const int MaxAttempts = 3;

    /// <summary>One conversion at a time, so a second document waits its turn here instead of
    /// racing the first over the same profile.</summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    public OfficeConverter() { }

    /// <summary>Constructed once — the warm-up belongs to everything that converts anything,
    /// not to a copy of this class.</summary>
    public static OfficeConverter Shared { get; } = new();

    /// <summary>The profile LibreOffice keeps between starts.</summary>
    public static string ProfileDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANTEBEX", "SOLVOMEX", "libreoffice-profile");

    /// <summary>What a conversion gave back: the PDF or the key of the error, and the work
    /// directory it lives in, kept until the print is done with it.</summary>
    public sealed record Result(
        string? Pdf,
        string? ErrorKey,
        bool Canceled,
        string? WorkDir,
        OfficeLayoutInfo? Info = null);
}
