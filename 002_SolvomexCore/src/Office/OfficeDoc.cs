namespace Solvomex.Core.Office;

/// <summary>
/// What a LibreOffice command line is made of, and what can be asked of it,
/// kept free of the process and the file system: both are answers to questions
/// about strings, and the answers are worth writing down on their own.
/// </summary>
public static class OfficeDoc
{
    public const string Flags =
        "--headless --invisible --norestore --nolockcheck --nodefault --nofirststartwizard --nologo";

    public static readonly string[] WordExt = [".doc", ".docx", ".docm", ".dot", ".dotx", ".rtf", ".odt"];

    public static readonly string[] ExcelExt = [".xls", ".xlsx", ".xlsm", ".xlsb", ".csv", ".ods"];

    public static bool IsOffice(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return WordExt.Contains(ext) || ExcelExt.Contains(ext);
    }

    public static bool IsSpreadsheet(string path) =>
        ExcelExt.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>The extensions as a file dialog's pattern.</summary>
    public static string DialogPattern => string.Join(";", WordExt.Concat(ExcelExt).Select(e => "*" + e));

    public static string ProfileUrl(string dir) =>
        new Uri(Path.GetFullPath(dir).TrimEnd('\\') + "\\").AbsoluteUri.TrimEnd('/');

    public static string ConvertArgs(string profileUrl, string outDir, string input) =>
        $"{Flags} \"-env:UserInstallation={profileUrl}\" --convert-to pdf --outdir \"{NoTrailingSlash(outDir)}\" \"{input}\"";

    /// <summary>The name the copy is given in the work directory.</summary>
    public static string WorkName(string path) => "document" + Path.GetExtension(path).ToLowerInvariant();

    /// <summary>A drive root keeps its slash.</summary>
    private static string NoTrailingSlash(string p) => p.Length <= 3 ? p : p.TrimEnd('\\', '/');
}
