namespace Solvomex.Core.Job;

/// <summary>Order in which the selected pages are sent, copies included.</summary>
public static class PageOrder
{
    /// <summary>Upper limit of copies.</summary>
    public const int MaxCopies = 999;
    /// <summary>Upper limit of sheets in one job.</summary>
    public const int MaxSheets = 65535;

    public static int MaxCopiesFor(int sheetsPerCopy) =>
        Math.Clamp(MaxSheets / Math.Max(1, sheetsPerCopy), 1, MaxCopies);

    /// <summary>Selected pages repeated once per copy, collated. Null pages means all pages.
    /// Returns null when count is not positive, nothing is selected, or a page is out of range.</summary>
    public static int[]? Of(IReadOnlyList<int>? pages, int copies, int count)
    {
        if (count <= 0) return null;
        var selected = pages ?? Enumerable.Range(0, count).ToArray();
        if (selected.Count == 0 || selected.Any(i => i < 0 || i >= count)) return null;
        var c = Math.Clamp(copies, 1, MaxCopiesFor(selected.Count));
        var o = new int[selected.Count * c];
        for (var k = 0; k < c; k++)
            for (var p = 0; p < selected.Count; p++)
                o[k * selected.Count + p] = selected[p];
        return o;
    }
}

/// <summary>Printers chosen as targets, by serial number.</summary>
public sealed class PrinterPick
{
    private readonly HashSet<string> _sel = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="first">Serial selected at start when it has 12 characters.</param>
    public PrinterPick(string? first)
    {
        if (first is { Length: 12 } f) _sel.Add(f.ToUpperInvariant());
    }

    public bool Has(string serial) => _sel.Contains(serial);
    public void Toggle(string serial) { if (!_sel.Remove(serial)) _sel.Add(serial.ToUpperInvariant()); }
    public bool AllOf(IEnumerable<string> online) => (online = online.ToList()).Any() && online.All(Has);
    public void SelectAllOrNone(IEnumerable<string> online)
    {
        if (AllOf(online = online.ToList())) { _sel.Clear(); return; }
        foreach (var s in online) _sel.Add(s.ToUpperInvariant());
    }
    public IReadOnlyList<string> Targets(IEnumerable<string> online) => online.Where(Has).ToList();
}
