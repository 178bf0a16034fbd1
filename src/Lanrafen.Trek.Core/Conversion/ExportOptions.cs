namespace Lanrafen.Trek.Core.Conversion;

/// <summary>Options for exporting a source into a <see cref="PortableSchema"/>.</summary>
public sealed record ExportOptions
{
    /// <summary>The state schema.</summary>
    public required string StateSchema { get; init; }

    /// <summary>Per-object exclusion predicate on a qualified name.</summary>
    public Func<PortableName, bool> Excluded { get; init; } = _ => false;
}
