/*
 * Lists the paper sizes offered for photo printing and converts page selections between typed text
 * and zero-based indexes. Parse yields a sorted, duplicate-free index array or null, and Format
 * renders such an array as compact one-based text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Solvomex.Core.Job;
/// <summary>
/// Sizes are in points, 72 per inch, so A4 at 595.28 by 841.89 is 210 by 297 mm.
/// </summary>
public sealed record PhotoPaper(string Key, double WidthPt, double HeightPt)
{
    public static readonly PhotoPaper A4 = new("A4", 595.28, 841.89);
    public static readonly PhotoPaper A5 = new("A5", 419.53, 595.28);
    public static readonly PhotoPaper A6 = new("A6", 297.64, 419.53);
    public static readonly PhotoPaper B5 = new("B5", 498.9, 708.66);
    public static readonly PhotoPaper Letter = new("Letter", 612, 792);
    public static IReadOnlyList<PhotoPaper> All { get; } = new[] { A4, A5, A6, B5, Letter };
}
/// <summary>Page selections typed as "1-3, 5, 8-": parsed to sorted zero-based indexes and formatted back.</summary>
public static class PageRange
{
    public static int[]? Parse(string text, int count)
    {
        // A count of zero or less, empty text, or any malformed, reversed or out-of-range part
        // returns null, and one bad part rejects the whole selection.
        if (count <= 0) return null;
        // Commas, semicolons and spaces all separate parts, and en or em dashes count as hyphens.
        var parts = text.Replace('–', '-').Replace('—', '-').Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return null;
        var pages = new SortedSet<int>();
        foreach (var part in parts)
        {
            int from, to;
            int dash = part.IndexOf('-');
            if (dash >= 0)
            {
                string lo = part[..dash].Trim(), hi = part[(dash + 1)..].Trim();
                if (hi.Contains('-')) return null;
                // An empty side leaves that end open: with count 10, "-3" gives indexes 0 to 2 and
                // "8-" gives 7 to 9.
                if (lo.Length == 0) from = 1;
                else if (!int.TryParse(lo, NumberStyles.None, CultureInfo.InvariantCulture, out from)) return null;
                if (hi.Length == 0) to = count;
                else if (!int.TryParse(hi, NumberStyles.None, CultureInfo.InvariantCulture, out to)) return null;
            }
            else
            {
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out from)) return null;
                to = from;
            }
            if (from < 1 || to > count || from > to) return null;
            // The set merges overlaps, so "1-3,2" yields 0, 1, 2.
            for (int p = from; p <= to; p++) pages.Add(p - 1);
        }
        return pages.ToArray();
    }
    /// <summary>
    /// Runs of consecutive indexes become one group, so [0,1,2,4] gives "1-3, 5", or "1-3, …" with
    /// maxGroups 1.
    /// </summary>
    public static string Format(IReadOnlyList<int> pages, int maxGroups = int.MaxValue)
    {
        var sb = new StringBuilder();
        int groups = 0;
        for (int i = 0; i < pages.Count;)
        {
            int j = i;
            while (j + 1 < pages.Count && pages[j + 1] == pages[j] + 1) j++;
            if (groups == maxGroups) { sb.Append(", …"); break; }
            if (groups > 0) sb.Append(", ");
            sb.Append((pages[i] + 1).ToString(CultureInfo.InvariantCulture));
            if (j > i) sb.Append('-').Append((pages[j] + 1).ToString(CultureInfo.InvariantCulture));
            groups++;
            i = j + 1;
        }
        return sb.ToString();
    }
}
