namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// Options for a managed repair: which changes to repair, the reason given, and whether it is a dry run.
/// </summary>
public sealed record RepairOptions
{
    /// <summary>
    /// Defaults to an empty list, so a repair with no names set targets nothing unless All is set.
    /// </summary>
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();
    public bool All { get; init; }
    public string? Reason { get; init; }
    public bool DryRun { get; init; }
}
