namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Options for importing EF Core migrations from scripts made by the EF tooling, not from the
/// migration classes.
/// </summary>
public sealed record EfImportOptions
{
    /// <summary>The <c>dotnet ef migrations script</c> output that applies the migrations.</summary>
    public required string UpScript { get; init; }

    /// <summary>The script that reverts them, if there is one.</summary>
    public string? DownScript { get; init; }

    /// <summary>Describes where the scripts came from.</summary>
    public string Source { get; init; } = "the EF Core script";
}
