/*
 * Pairs an update stage with a percentage, which FirmwareUploader clamps to 0–100.
 */
namespace Solvomex.Core.Update;

public readonly record struct OtaProgress(OtaStage Stage, int Percent);
