/*
 * Lays out two-sided printing. The page order is paired into front and back sheets, repeated once
 * per copy. A reversed index list gives the order for the back pass, and a check on page
 * orientation decides whether backs are turned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solvomex.Core.Job;

/// <summary>One sheet: its front and back page; Back is -1 when the sheet has no back.</summary>
public sealed record DuplexSheet(int Front, int Back);

public static class DuplexPlan
{
    /// <summary>The backs are printed in reverse order.</summary>
    public const bool BacksReversed = true;

    /// <summary>Sheets in print order: the pages in pairs, each copy restarting at its first page.
    /// Null when there are no pages.</summary>
    public static IReadOnlyList<DuplexSheet>? Sheets(IReadOnlyList<int>? pages, int copies, int docPages)
    {
        var order = PageOrder.Of(pages, 1, docPages);
        if (order == null || order.Length == 0) return null;
        var s = new List<DuplexSheet>();
        // A copies value of zero or less still yields one copy. An order of 1,2,3 with two copies
        // gives (1,2),(3,-1),(1,2),(3,-1).
        for (int c = 0; c < Math.Max(1, copies); c++)
            for (int i = 0; i < order.Length; i += 2)
                s.Add(new DuplexSheet(order[i], i + 1 < order.Length ? order[i + 1] : -1));
        return s;
    }

    /// <summary>Sheet indices in reverse order, last sheet first.</summary>
    public static int[] BackSheets(int sheets) => Enumerable.Range(0, sheets).Reverse().ToArray();

    /// <summary>
    /// True unless every page is landscape; an empty sequence gives false.
    /// </summary>
    public static bool TurnBacks(IEnumerable<bool> landscape) => !landscape.All(l => l);
}
