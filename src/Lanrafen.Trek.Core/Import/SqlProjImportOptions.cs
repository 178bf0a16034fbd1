namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Options for an import run. <see cref="Path"/> is the <c>.sql</c> file to import;
/// <see cref="Parser"/> is the parser to use.
/// </summary>
public sealed record SqlProjImportOptions
{
    /// <summary>
    /// Both members are required, so an options object cannot be built without a file and parser.
    /// </summary>
    public required string Path { get; init; }
    public required ISqlObjectParser Parser { get; init; }
}
