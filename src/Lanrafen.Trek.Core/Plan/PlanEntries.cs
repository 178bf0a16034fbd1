/*
 * Immutable plan records: a tag, and a change with its required names, flags, optional planning
 * metadata, source line and attached tags.
 */
namespace Lanrafen.Trek.Core.Plan;

public sealed record PlanTag(string Name, string? Note, int LineNumber);

public sealed record PlanChange(string Name, IReadOnlyList<string> Requires, ChangeFlags Flags, DateTimeOffset? PlannedAt, string? Author, string? Note, int LineNumber)
{
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
}
