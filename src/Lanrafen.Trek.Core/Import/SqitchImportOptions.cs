using System.Diagnostics.CodeAnalysis;

namespace Lanrafen.Trek.Core.Import;

/// <summary>Options for importing a Sqitch project.</summary>
public sealed record SqitchImportOptions
{
    /// <summary>The Sqitch project's directory.</summary>
    public required string Path { get; init; }

    /// <summary>The engine to import for, if given.</summary>
    public string? Engine { get; init; }
}
