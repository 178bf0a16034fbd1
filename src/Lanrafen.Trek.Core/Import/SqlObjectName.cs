namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// A two-part name for a SQL object as parsed from a `.sql` source file. <see cref="Schema"/>
/// is <c>null</c> when the source spelled the name without a schema prefix.
/// </summary>
public sealed record SqlObjectName(string? Schema, string Name)
{
    /// <summary>
    /// An unqualified name prints bare, e.g. "Orders"; a qualified one joins with a dot, e.g.
    /// "dbo.Orders".
    /// </summary>
    public override string ToString() => Schema is null ? Name : $"{Schema}.{Name}";
}
