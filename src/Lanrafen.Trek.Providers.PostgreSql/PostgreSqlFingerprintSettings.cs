using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// PostgreSQL's <c>schemaFingerprint</c> settings block.
/// </summary>
public sealed class PostgreSqlFingerprintSettings
{
    public const string SectionName = "schemaFingerprint";

    /// <summary>The privileges part's switches.</summary>
    public FingerprintPart Privileges { get; init; }

    /// <summary>
    /// Include/exclude for the partition-boundary fingerprint part.
    /// </summary>
    public PartitionBoundaries PartitionBoundaries { get; init; }

    public static readonly PostgreSqlFingerprintSettings Default = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static PostgreSqlFingerprintSettings From(DeploymentEnvironment environment)
    {
        if (!environment.ProviderSettings.TryGetPropertyValue(SectionName, out JsonNode? node) || node is null)
        {
            return Default;
        }

        try
        {
            return node.Deserialize<PostgreSqlFingerprintSettings>(JsonOptions) ?? Default;
        }
        catch (JsonException ex)
        {
            throw new MigrationException(
                $"environment '{environment.Name}': invalid {SectionName} settings: {ex.Message}", ex);
        }
    }
}
