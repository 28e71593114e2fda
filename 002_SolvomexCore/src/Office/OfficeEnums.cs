/*
 * Declares which renderer a file goes to and how sheets scale; Writer and AsFile are the defaults.
 */
namespace Solvomex.Core.Office;

/// <summary>Which renderer a file goes to.</summary>
public enum OfficeKind
{
    Writer,
    Calc,
}

/// <summary>How a sheet is scaled: at its own print size, fitted by width, or by the
/// whole page.</summary>
public enum SheetFit
{
    AsFile,
    Width,
    Page,
}
