using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// SQL Server's <c>schemaFingerprint</c> environment section: things just outside the model
/// tables that shape behaviour, such as partition function boundaries.
/// </summary>
public sealed class SchemaFingerprintSettings
{
    /// <summary>The provider-settings section name.</summary>
    public const string SectionName = "schemaFingerprint";

    /// <summary>No extra fingerprint categories.</summary>
    public static readonly SchemaFingerprintSettings Default = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>Fingerprint partition function boundary values (<c>partitionBoundaries</c>).</summary>
    public PartitionBoundaries? PartitionBoundaries { get; init; }

    /// <summary>
    /// Reads the environment's <c>schemaFingerprint</c> settings; absent means the defaults.
    /// </summary>
    public static SchemaFingerprintSettings From(DeploymentEnvironment environment)
    {
        if (!environment.ProviderSettings.TryGetPropertyValue(SectionName, out var node) || node is null)
        {
            return Default;
        }

        try
        {
            return node.Deserialize<SchemaFingerprintSettings>(JsonOptions) ?? Default;
        }
        catch (JsonException ex)
        {
            throw new MigrationException($"environment '{environment.Name}': invalid {SectionName} settings: {ex.Message}", ex);
        }
    }
}
