namespace Lanrafen.Trek.Cli;

/// <summary>
/// A change that was added, the files written for it, and the exact line the plan carries
/// for it.
/// </summary>
/// <param name="Name">
/// The change's name.
/// </param>
/// <param name="Files">
/// The files written to disk: the change's <c>deploy.sql</c> and - when it is reversible - its
/// <c>revert.sql</c>, and its <c>verify.sql</c>; when any script is given, only those given, and
/// <c>deploy.sql</c> always.
/// </param>
/// <param name="PlanLine">
/// The plan's exact line for that change, as appended to the plan.
/// </param>
public sealed record AddedChange(string Name, IReadOnlyList<string> Files, string PlanLine);

/// <summary>
/// A rework of a change the schema has already run.
/// </summary>
/// <param name="Name">
/// The new change's name.
/// </param>
/// <param name="Of">
/// The change name being reworked.
/// </param>
/// <param name="Files">
/// The files written to disk: the new change's <c>deploy.sql</c> and <c>revert.sql</c>, and a copy of
/// the reworked change's <c>verify.sql</c> when it has one.
/// </param>
/// <param name="PlanLine">
/// The plan's exact line for the new change, as appended to the plan.
/// </param>
public sealed record ReworkedChange(string Name, string Of, IReadOnlyList<string> Files, string PlanLine);
