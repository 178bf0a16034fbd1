namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Options for the Flyway importer.
/// </summary>
public sealed record FlywayImportOptions
{
    /// <summary>The migration directory.</summary>
    public required string Path { get; init; }

    /// <summary>Optional explicit path to a <c>flyway.conf</c> file.</summary>
    public string? ConfigFile { get; init; }

    /// <summary>Extra Flyway locations (beyond the resolved default <c>.../sql</c>).</summary>
    public IReadOnlyList<string> Locations { get; init; } = Array.Empty<string>();

    /// <summary>Maps raw (or missing) migration connections to logical connection names. Required for deterministic behavior.</summary>
    public ConnectionMapper? MapConnection { get; init; }
}
