using Solvomex.Core.Job;

namespace Solvomex.Core.Office;

public sealed record OfficeOptions
{
    public PageTurn Turn { get; init; }

    /// <summary>The sheets to print; null for all of them.</summary>
    public IReadOnlyList<int>? Sheets { get; init; }

    public SheetFit Fit { get; init; }

    /// <summary>Whether to print the grid; null leaves it to the document.</summary>
    public bool? Grid { get; init; }

    public bool IsDefault => Turn == default && Sheets == null && Fit == default && !Grid.HasValue;

    public string Key =>
        $"{PageTurns.Key(Turn)}|{(Sheets == null ? "*" : string.Join(",", Sheets))}|{Fit}|{(!Grid.HasValue ? "-" : Grid.Value ? "1" : "0")}";

    /// <summary>What the person asked for — none of it asked for.</summary>
    public static OfficeOptions Default { get; } = new();
}
