namespace Lanrafen.Trek.Core.Conversion;


/// <summary>
/// A reference to an object by schema and name, with the casing preserved for display and keyed
/// case-insensitively.
/// </summary>
public sealed record PortableName(string Schema, string Name)
{
    /// <summary>
    /// The key is lower-cased with the invariant culture, so "Sales.Orders" and "SALES.orders" give
    /// the same key "sales.orders" on every machine, while ToString keeps the original casing.
    /// </summary>
    public string Key => $"{Schema}.{Name}".ToLowerInvariant();

    public override string ToString() => $"{Schema}.{Name}";
}


/// <summary>
/// The identity policy of a column: its seed, its increment, and whether the value is always
/// generated.
/// </summary>
public sealed record PortableIdentity(long Seed, long Increment, bool Always);
