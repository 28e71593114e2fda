/*
 * Declares a job's outcome, page orientation and page parity; each enum's first member is its zero
 * value, so an unset field reads as Printed, Auto or All.
 */
namespace Solvomex.Core.Job;

public enum JobOutcome
{
    /// <summary>Every page printed.</summary>
    Printed,

    /// <summary>Stopped partway.</summary>
    PartiallyPrinted,

    /// <summary>The machine declined the document outright.</summary>
    Refused,

    Busy,

    /// <summary>I/O or protocol failure not otherwise classified.</summary>
    Failed,

    /// <summary>No transport to the machine at all.</summary>
    Unreachable,

    /// <summary>The user said stop.</summary>
    Canceled,
}

public enum PageTurn
{
    Auto,
    Portrait,
    Landscape,
}

public enum PageParity
{
    All,
    Odd,
    Even,
}
