namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>A database's tables with their columns, foreign keys and triggers.</summary>
public sealed record DatabaseSchemaInfo
{
    public IReadOnlyList<TableMetadata> Tables { get; init; } = [];

    /// <summary>Triggers not (yet) attached to one of <see cref="Tables"/>.</summary>
    public IReadOnlyList<TriggerMetadata> Triggers { get; init; } = [];
}
