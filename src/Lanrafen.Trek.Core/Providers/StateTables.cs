namespace Lanrafen.Trek.Core.Providers;

/// <summary>Single source of truth for the fixed table names inside the state schema: one place for providers' SQL and for display text.</summary>
public static class StateTables
{
    /// <summary>
    /// Order and spelling are fixed: providers build their SQL from these strings, so renaming one
    /// strands existing state tables.
    /// </summary>
    public static readonly IReadOnlyList<string> Names = ["meta", "changes", "repeatables", "events", "schema_snapshots"];
}
