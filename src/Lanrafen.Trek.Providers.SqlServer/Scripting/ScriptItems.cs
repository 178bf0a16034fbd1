/*
 * Immutable records describing schema-qualified object names and table columns, with derived
 * string forms used to compare them.
 */
namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

internal readonly record struct ObjectName(string Schema, string Name)
{
    public string Quoted => Sql.Quote(Schema) + "." + Sql.Quote(Name);
    /// <summary>
    /// Lowercased, so dbo.Orders and DBO.orders yield the same key.
    /// </summary>
    public string Key => (Schema + "." + Name).ToLowerInvariant();

    public override string ToString() => Schema + "." + Name;
}

internal sealed record IdentitySpec(string Seed, string Increment);

internal sealed record ColumnDefault(string Name, string Definition);

internal sealed record ColumnEncryption(string Key, string Type, string Algorithm);

internal sealed record Column(
    string Name, int Position, string Type, bool Nullable,
    IdentitySpec? Identity, string? Computed, bool Persisted,
    ColumnDefault? Default, string? Collation, bool Sparse, bool RowGuid,
    string? GeneratedAlways, bool Hidden, ColumnEncryption? Encryption, string? Mask)
{
    /// <summary>
    /// Joins every property except Name, Position and Default, so columns differing only in those
    /// share a shape; null parts become empty fields.
    /// </summary>
    public string Shape =>
        string.Join('|', Type, Nullable, Identity, Computed, Persisted, Collation,
            Sparse, RowGuid, GeneratedAlways, Hidden, Encryption, Mask);
}

internal sealed record IndexColumn(string Name, bool Descending);
