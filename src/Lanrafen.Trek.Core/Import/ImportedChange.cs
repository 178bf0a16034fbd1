using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Import;

/// <summary>A change imported from another tool, ready to be written out as a change directory.</summary>
public sealed record ImportedChange(string Name, string Deploy, string? Revert, ChangeFlags Flags, string? Note, string Source)
{
    /// <summary>The verify script, for tools that have one.</summary>
    public string? Verify { get; init; }
    /// <summary>
    /// Names of changes this one depends on, written after its name in the plan.
    /// </summary>
    public IReadOnlyList<string> Requires { get; init; } = [];
    public IReadOnlyList<string> Tags { get; init; } = [];
    public DateTimeOffset? PlannedAt { get; init; }
    public string? Author { get; init; }
}
