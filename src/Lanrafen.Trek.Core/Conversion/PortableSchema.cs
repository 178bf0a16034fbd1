namespace Lanrafen.Trek.Core.Conversion;

/// <summary>
/// The shared import/export contract describing a source database's structure.
/// </summary>
public sealed class PortableSchema
{
    /// <summary>A provenance tag for the source provider.</summary>
    public required string SourceProvider { get; init; }

    /// <summary>The source's default schema.</summary>
    public required string DefaultSchema { get; init; }

    /// <summary>Whether name matching is case-insensitive.</summary>
    public bool CaseInsensitive { get; init; }

    /// <summary>The source collation, if any.</summary>
    public string? Collation { get; init; }

    /// <summary>Every non-system schema, including empty ones.</summary>
    public List<string> Schemas { get; } = [];

    /// <summary>The tables.</summary>
    public List<PortableTable> Tables { get; } = [];

    /// <summary>User-defined sequences.</summary>
    public List<PortableSequence> Sequences { get; } = [];

    /// <summary>User-defined enumerated types.</summary>
    public List<PortableEnum> Enums { get; } = [];

    /// <summary>User-defined scalar domains.</summary>
    public List<PortableDomain> Domains { get; } = [];

    /// <summary>Non-table code objects.</summary>
    public List<PortableCode> Code { get; } = [];

    /// <summary>Non-fatal findings.</summary>
    public List<string> Warnings { get; } = [];
}
