namespace Solvomex.Core.Job;

/// <summary>Which pages of a job print: a base range, an odd/even rule, and per-page clicks that override both.</summary>
public sealed class PageChoice
{
    // Sorted, unique page indexes of the current range, so BinarySearch can test membership.
    private int[] _base;

    /// <summary>Number of pages in the job. Must be at least one.</summary>
    public int Count { get; }

    /// <summary>Range text as entered. Empty means all pages; when it does not parse, RangeValid is false and the base is unchanged.</summary>
    public string Range { get; private set; } = "";

    public bool RangeValid { get; private set; } = true;

    public PageParity Parity { get; private set; }

    public PageChoice(int count, string range = "", PageParity parity = PageParity.All)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        Count = count;
        _base = Enumerable.Range(0, count).ToArray();
        Parity = parity;
        SetRange(range);
    }

    public bool SetRange(string? text)
    {
        Range = text ?? "";
        var pages = Range.Trim().Length == 0 ? Enumerable.Range(0, Count).ToArray() : PageRange.Parse(Range, Count);
        RangeValid = pages != null;
        if (pages == null || pages.AsSpan().SequenceEqual(_base)) return false;
        _base = pages;
        _clicks.Clear(); // Clicks made against the previous base no longer apply.
        return true;
    }

    public void SetParity(PageParity parity)
    {
        if (parity == Parity) return;
        Parity = parity;
        _clicks.Clear();
    }

    // Per-page overrides from clicks: true prints, false skips. Pages that follow the rule have no entry.
    private readonly Dictionary<int, bool> _clicks = new();

    // In the range, then the odd/even rule on zero-based page indexes.
    public bool ByRule(int page) => Array.BinarySearch(_base, page) >= 0 && Parity switch
    {
        PageParity.Odd => page % 2 == 0,
        PageParity.Even => page % 2 == 1,
        _ => true,
    };

    public bool Prints(int page) => page >= 0 && page < Count
        && (_clicks.TryGetValue(page, out var on) ? on : ByRule(page));

    /// <summary>Flips a page. When the new state matches the rule, the override is dropped.</summary>
    public void Toggle(int page)
    {
        if (page < 0 || page >= Count) return;
        var on = !Prints(page);
        if (on == ByRule(page)) _clicks.Remove(page);
        else _clicks[page] = on;
    }

    /// <summary>Pages that print, in ascending order.</summary>
    public int[] Pages => Enumerable.Range(0, Count).Where(Prints).ToArray();

    /// <summary>Pages that print, or null when every page prints.</summary>
    public int[]? JobPages => Pages is var p && p.Length != Count ? p : null;

    /// <summary>The range is valid and at least one page prints.</summary>
    public bool Ready => RangeValid && Pages.Length > 0;
}
