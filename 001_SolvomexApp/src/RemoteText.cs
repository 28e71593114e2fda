using System.Windows.Media;
using Solvomex.App.Controls;
using Solvomex.Core.Remote;

namespace Solvomex.App;

/// <summary>
/// Remote Office's words that more than one window needs.
/// </summary>
public static class RemoteText
{
    /// <summary>How long a printer may stay without an answer before it counts as long gone.</summary>
    public static readonly TimeSpan GoneAfter = TimeSpan.FromHours(1);

    /// <summary>
    /// The access somebody was given, as a duration word, from the printer's own clock.
    /// </summary>
    public static string Until(uint until, uint now)
    {
        if (until == 0) return L10n.T("remote.dur.forever");
        var left = (long)until - now;
        if (left <= 20 * 60) return L10n.T("remote.dur.15m");
        if (left <= 70 * 60) return L10n.T("remote.dur.1h");
        return L10n.T("remote.dur.1month");
    }

    /// <summary>
    /// What is left of the access, from the printer's reading and the time passed since it was taken.
    /// </summary>
    public static string Left(uint until, uint printerNow, TimeSpan sinceThen)
    {
        if (until == 0) return L10n.T("remote.left.forever");
        var left = until - (double)printerNow - Math.Max(0, sinceThen.TotalSeconds);
        if (left <= 0) return L10n.T("remote.left.expired");
        if (left < 3600) return L10n.F("remote.left.min", Math.Max(1, (int)Math.Ceiling(left / 60)));
        if (left < 86400) return L10n.F("remote.left.hours", (int)Math.Ceiling(left / 3600));
        return L10n.F("remote.left.until",
                      DateTimeOffset.FromUnixTimeSeconds(until).ToLocalTime().ToString("d", L10n.Culture));
    }

    /// <summary>Strikes and banner times — when, as a word.</summary>
    public static string When(uint at) => at == 0
        ? ""
        : DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("g", L10n.Culture);

    public static string Kind(byte k) => (RemoteKind)k switch
    {
        RemoteKind.IPhone => "iPhone",
        RemoteKind.Android => "Android",
        RemoteKind.Windows => "Windows",
        RemoteKind.Mac => "Mac",
        _ => L10n.T("remote.kind.other"),
    };

    /// <summary>The same grading everywhere.</summary>
    public static string Grade(HealthGrade g) => g switch
    {
        HealthGrade.Good => L10n.T("health.good"),
        HealthGrade.Slow => L10n.T("health.slow"),
        HealthGrade.Poor => L10n.T("health.poor"),
        HealthGrade.Down => L10n.T("health.down"),
        _ => "–",
    };

    public static Color GradeColor(HealthGrade g) => g switch
    {
        HealthGrade.Good => Palette.Good,
        HealthGrade.Slow => Palette.Busy,
        HealthGrade.Poor or HealthGrade.Down => Palette.Bad,
        _ => Palette.Gray,
    };

    /// <summary>Milliseconds as a whole figure whose unit sits on the label.</summary>
    public static string Ms(double? ms) => ms is not { } m ? "–" : Math.Round(m).ToString("0", L10n.Culture);

    /// <summary>
    /// Where a cloud printer lives, from the IATA code the address carries.
    ///
    /// <para>A code we don't know is shown as it came rather than dropped.</para>
    /// </summary>
    public static string City(string colo) => colo.Length switch
    {
        0 => "",
        _ => (colo.ToUpperInvariant(), L10n.Code == "vi") switch
        {
            ("SIN", _)        => "Singapore",
            ("HKG", false)    => "Hong Kong",
            ("HKG", true)     => "Hồng Kông",
            ("HAN", false)    => "Hanoi",
            ("HAN", true)     => "Hà Nội",
            ("SGN", false)    => "Ho Chi Minh City",
            ("SGN", true)     => "TP. Hồ Chí Minh",
            ("DAD", false)    => "Da Nang",
            ("DAD", true)     => "Đà Nẵng",
            ("BKK", _)        => "Bangkok",
            ("KUL", _)        => "Kuala Lumpur",
            ("CGK", _)        => "Jakarta",
            ("MNL", _)        => "Manila",
            ("RGN", _)        => "Yangon",
            ("NRT" or "HND", _) => "Tokyo",
            ("KIX", _)        => "Osaka",
            ("ICN", _)        => "Seoul",
            ("TPE", _)        => "Taipei",
            ("CAN", _)        => "Guangzhou",
            ("SZX", _)        => "Shenzhen",
            ("PEK" or "PKX", _) => "Beijing",
            ("SHA" or "PVG", _) => "Shanghai",
            ("BOM", _)        => "Mumbai",
            ("DEL", _)        => "New Delhi",
            ("MAA", _)        => "Chennai",
            ("BLR", _)        => "Bengaluru",
            ("SYD", _)        => "Sydney",
            ("FRA", _)        => "Frankfurt",
            ("LHR", _)        => "London",
            ("AMS", _)        => "Amsterdam",
            ("CDG", _)        => "Paris",
            ("LAX", _)        => "Los Angeles",
            ("SJC", _)        => "San Jose",
            ("SEA", _)        => "Seattle",
            ("ORD", _)        => "Chicago",
            ("IAD", _)        => "Washington",
            _                 => colo.ToUpperInvariant(),
        },
    };

    /// <summary>Why the printer answered.</summary>
    public static string Why(byte why) =>
        why is >= 1 and <= 4 ? L10n.T("remote.h.why." + why) : "";

    /// <summary>A wording with its first letter capitalised — "in 3 min", "6 m".</summary>
    public static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], L10n.Culture) + s[1..];

    /// <summary>Whether the printer has not answered for longer than <see cref="GoneAfter"/>.</summary>
    public static bool LongGone(RemotePrinter p) => DateTimeOffset.UtcNow - p.LastAnswer > GoneAfter;

    /// <summary>An amount of time the way every screen here says one — "4m", "1h 20m".</summary>
    public static string Span(TimeSpan t)
    {
        var m = Math.Max(1, (int)Math.Round(t.TotalMinutes));
        return m >= 60 ? L10n.F("dur.hmin", m / 60, m % 60) : L10n.F("dur.min", m);
    }

    /// <summary>
    /// What is left of somebody's access, with its colour.
    ///
    /// <para>The clock time it ends is added in brackets when that is less than a day away.</para>
    /// </summary>
    public static (string Text, Color Color) LeftLine(RemotePrinter p)
    {
        var now = DateTimeOffset.UtcNow;
        if (p.Lost) return (L10n.T("picker.cloud.lost"), Palette.Bad);
        if (p.Expired(now)) return (L10n.T("remote.left.expired"), Palette.Bad);

        var left = p.Left(now);
        var text = Cap(RemoteText.Left(p.Until, p.PrinterNow, now - p.LastAnswer));
        if (left is { } t && t.TotalHours < 24)
            text += " (" + (DateTime.Now + t).ToString("HH:mm", L10n.Culture) + ")";
        return (text, left is { TotalMinutes: < 5 } ? Palette.AmberText : Color.FromRgb(42, 42, 42));
    }
}
