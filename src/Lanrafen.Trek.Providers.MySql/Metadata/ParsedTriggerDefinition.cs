namespace Lanrafen.Trek.Providers.MySql.Metadata;

/// <summary>What <see cref="MySqlDefinitionParser"/> reads from a CREATE TRIGGER statement.</summary>
public sealed class ParsedTriggerDefinition
{
    /// <summary>The trigger's body; empty when the statement could not be read.</summary>
    public required string BodyDefinition { get; init; }

    public bool IsWholeTableDataTrigger { get; init; }
}
