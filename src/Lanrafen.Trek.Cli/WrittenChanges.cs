namespace Lanrafen.Trek.Cli;

/// <summary>
/// A migration file that was created or changed, the change it belongs to, and the exact line
/// the plan carries for it.
/// </summary>
/// <param name="Name">
/// The file's base name (no extension).
/// </param>
/// <param name="Files">
/// The files written to disk: for an added change the <c>.sql</c> and - when it is
/// reversible - the <c>.undo.sql</c>; for a reworked one the reworked and rollback files,
/// and the baseline when the rework created one.
/// </param>
/// <param name="PlanLine">
/// The plan's exact line for that file: a pre-backup step for the file that must be copied
/// aside before the rework overwrites it, otherwise the copyable apply step.
/// </param>
public sealed record AddedChange(string Name, IReadOnlyList<string> Files, string PlanLine);

/// <summary>
/// A rework of a change the schema has already run.
/// </summary>
/// <param name="Name">
/// The file's base name (no extension).
/// </param>
/// <param name="Of">
/// The change name being reworked.
/// </param>
/// <param name="Files">
/// The files written to disk: the reworked <c>.sql</c>, the rollback <c>.undo.sql</c>, and a masking
/// recovery <c>.masking.sql</c> when <paramref name="PlanLine"/> is one - copy it when the apply fails.
/// </param>
/// <param name="PlanLine">
/// The plan's exact line for the file: the per-environment masking revert step when the
/// change alters masking, otherwise the copyable apply step.
/// </param>
public sealed record ReworkedChange(string Name, string Of, IReadOnlyList<string> Files, string PlanLine);
