namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// The outcome of a repair: the changes repaired and whether it was a dry run.
/// </summary>
public sealed record RepairResult(IReadOnlyList<RepairedChange> Repaired, bool DryRun);
