/*
 * Holds one database object's scripting data; Depends starts empty and is filled after
 * construction.
 */
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

internal sealed record PgObject(string Key, string Kind, string Definition, string? Create, string? Drop, int Phase, string? Parent = null)
{
    /// <summary>
    /// Ordinal comparison treats keys differing only in case as distinct.
    /// </summary>
    public HashSet<string> Depends { get; } = new(StringComparer.Ordinal);

    public string? ReplaceSignature { get; init; }

    public (string Schema, string Name)? Routine { get; init; }
}
