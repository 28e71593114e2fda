using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Solvomex.Core.Service;

namespace Solvomex.App;

/// <summary>
/// The App's strings: one <c>[code]</c> section per language in <c>lang.ini</c> (embedded), each a list of
/// <c>key=value</c> lines. A key missing in the chosen language falls back to English.
/// </summary>
public static class L10n
{
    private const string Fallback = "en";
    private static readonly Dictionary<string, Dictionary<string, string>> Table = Load();
    private static Dictionary<string, string> _strings = Table[Fallback];

    /// <summary>The language in use, one of <see cref="Languages"/>.</summary>
    public static string Code { get; private set; } = Fallback;
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(Fallback);
    public static FlowDirection Flow => Code == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Segoe UI with Windows' fonts for the scripts it lacks.</summary>
    public static FontFamily UiFont { get; } =
        new("Segoe UI, Leelawadee UI, Myanmar Text, Khmer UI, Lao UI, Nirmala UI, Microsoft YaHei UI, Segoe UI Symbol");

    /// <summary>Every language lang.ini has, with its own name for itself.</summary>
    public static IReadOnlyList<(string Code, string Native)> Languages { get; } =
        Table.Keys.Select(c => (c, Native(c))).ToList();

    /// <summary>Chooses the language; "" takes Windows' display language (English when there is no such section).</summary>
    public static void Init(string code)
    {
        var ui = CultureInfo.CurrentUICulture;
        var want = code.Length > 0 ? code : ui.TwoLetterISOLanguageName;
        Code = Table.ContainsKey(want) ? want : Fallback;
        _strings = Table[Code];
        Culture = code.Length == 0 && ui.TwoLetterISOLanguageName == Code ? ui : CultureInfo.GetCultureInfo(Code);
    }

    public static string T(string key) => TryT(key) ?? key;

    /// <summary>The text, or null when lang.ini has no such key.</summary>
    public static string? TryT(string key) =>
        _strings.TryGetValue(key, out var s) || Table[Fallback].TryGetValue(key, out s) ? s : null;

    public static string F(string key, params object[] a) => string.Format(Culture, T(key), a);

    /// <summary>A machine state in words; an update in progress carries its percentage.</summary>
    public static string State(MachineState s) =>
        s.Key == MachineState.OtaKey && s.Percent > 0 ? $"{T(s.Key)} – {s.Percent.ToString(Culture)}%" : T(s.Key);

    private static string Native(string code)
    {
        try
        {
            var n = CultureInfo.GetCultureInfo(code).NativeName;
            return n.Length == 0 ? code : char.ToUpper(n[0], CultureInfo.InvariantCulture) + n[1..];
        }
        catch (CultureNotFoundException) { return code; }
    }

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var all = new Dictionary<string, Dictionary<string, string>> { [Fallback] = new() };
        using var s = typeof(L10n).Assembly.GetManifestResourceStream("lang.ini");
        if (s is null) return all;
        using var r = new StreamReader(s);
        var section = all[Fallback];
        while (r.ReadLine() is { } line)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                var code = line[1..^1].Trim();
                if (!all.TryGetValue(code, out section)) all[code] = section = new();
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq > 0) section[line[..eq].Trim()] = line[(eq + 1)..].Trim().Replace("\\n", "\n");
        }
        return all;
    }
}
