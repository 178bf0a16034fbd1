using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Core.Providers;

/// An applied script plus the hash/text it replaced, for repeatable-script drift detection.
public sealed record AppliedRepeatable
{
    /// <summary>Script name without folder or extension.</summary>
    public required string Name { get; init; }
    public required string Hash { get; init; }
    /// <summary>Normalized script text actually applied.</summary>
    public required string Script { get; init; }
    /// <summary>Hash of the prior applied version, if this is a modification.</summary>
    public string? PreviousHash { get; init; }
    /// <summary>
    /// Null together with PreviousHash when the script has no prior applied version.
    /// </summary>
    public string? PreviousScript { get; init; }
    public required DateTimeOffset AppliedAtUtc { get; init; }
    public required string AppliedBy { get; init; }
}

/// A provider-agnostic entry in the migration event log.
public sealed record MigrationEvent
{
    /// <summary>Server-assigned id.</summary>
    public long Id { get; init; }
    /// <summary>
    /// Name and Kind are required; Id is left at zero until the server assigns it.
    /// </summary>
    public required MigrationEventKind Kind { get; init; }
    /// <summary>The script the event is about.</summary>
    public required string Name { get; init; }
    public string? ScriptHash { get; init; }
    public string? ChainId { get; init; }
    public string? Message { get; init; }
    public required DateTimeOffset AtUtc { get; init; }
    public required string Actor { get; init; }
    public required string Host { get; init; }
    public required string ToolVersion { get; init; }
    public string? Environment { get; init; }
}

/// <summary>
/// Schema snapshot: a fingerprint and dump of the schema, captured at a point in time.
/// </summary>
public sealed record SchemaSnapshot(
    string Fingerprint,
    string Dump,
    DateTimeOffset CapturedAtUtc,
    string HeadChainId);

/// Creates database providers by id.
public sealed class ProviderRegistry
{
    private readonly Dictionary<string, Func<System.Text.Json.Nodes.JsonObject?, IDatabaseProvider>> factories =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> sections = new(StringComparer.OrdinalIgnoreCase);

    public ProviderRegistry Register(string id, Func<IDatabaseProvider> factory)
    {
        // The settings argument is ignored, and no settings section is recorded, so
        // SettingsSection returns null for this id.
        factories[id] = _ => factory();
        return this;
    }

    public ProviderRegistry Register(string id, string settingsSection,
        Func<System.Text.Json.Nodes.JsonObject?, IDatabaseProvider> factory)
    {
        // Re-registering an id replaces the earlier factory; ids compare case-insensitively.
        factories[id] = factory;
        // A section entry left by an earlier overload registration stays when the same id is later
        // registered without settings.
        sections[id] = settingsSection;
        return this;
    }

    /// <summary>
    /// Ordinal ordering gives a stable listing regardless of registration order, also used in the
    /// unknown-provider message.
    /// </summary>
    public IEnumerable<string> Ids => factories.Keys.Order(StringComparer.Ordinal);

    /// <summary>
    /// Several providers may share one section, so duplicates are collapsed case-insensitively.
    /// </summary>
    public IEnumerable<string> SettingsSections => sections.Values.Distinct(StringComparer.OrdinalIgnoreCase);

    public string? SettingsSection(string id) => sections.GetValueOrDefault(id);

    public IDatabaseProvider Resolve(string id, System.Text.Json.Nodes.JsonObject? settings = null)
    {
        // An unknown id throws rather than returning null, listing every registered id.
        if (!factories.TryGetValue(id, out var factory))
            throw new MigrationException($"Unknown provider '{id}'. Available providers: {string.Join(", ", Ids)}.");
        // Settings may be null, and each call invokes the factory again.
        return factory(settings);
    }
}
