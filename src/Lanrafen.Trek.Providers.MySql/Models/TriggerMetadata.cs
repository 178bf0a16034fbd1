namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>A trigger: as read, its whole CREATE TRIGGER text; once attached to its table, its body.</summary>
public sealed class TriggerMetadata
{
    public required string Name { get; init; }

    public required string ActionDefinition { get; init; }

    /// <summary>When the trigger fires as read from the server: BEFORE or AFTER.</summary>
    public string ActionOrientation { get; init; } = "";

    public TriggerPlacement Placement { get; init; }

    public string? TableName { get; init; }
}
