using Solvomex.Core.Job;
using Solvomex.Core.Service;

namespace Solvomex.Core.Office;

public sealed partial class OfficeConverter
{
    /// <summary>
    /// The soffice.exe to start: the one under the folder SOLVOMEX_LIBREOFFICE names, else
    /// the one beside this program, else one under third_party/libreoffice in a folder
    /// above it. Null when there is none.
    /// </summary>
    public static string? Soffice
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("SOLVOMEX_LIBREOFFICE");
            if (!string.IsNullOrEmpty(env))
            {
                string named = Path.Combine(env, "program", "soffice.exe");
                return File.Exists(named) ? named : null;
            }

            string beside = Path.Combine(AppContext.BaseDirectory, "libreoffice", "program", "soffice.exe");
            if (File.Exists(beside)) return beside;

            string arch = Environment.Is64BitProcess ? "x64" : "x86";
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string found = Path.Combine(dir.FullName, "third_party", "libreoffice", arch, "lo", "program", "soffice.exe");
                if (File.Exists(found)) return found;
            }

            return null;
        }
    }

    public static bool Available => Soffice != null;
}
