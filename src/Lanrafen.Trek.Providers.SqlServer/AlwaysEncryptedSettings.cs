using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// SQL Server's <c>alwaysEncrypted</c> environment section: enable encrypted columns and
/// declare the named key stores, column master keys (CMK) and column encryption keys (CEK).
/// <code>
/// "alwaysEncrypted": {
///   "enabled": true,
///   "keyStores": {
///     "azureKeyVault": { "authentication": "entraDefault" },
///     "custom": [ { "name": "MYSTORE", "assembly": "Sample.Encryption.dll", "type": "Sample.Encryption.MyStoreKeyStoreProvider" } ]
///   },
///   "columnMasterKeys": {
///     "ColumnMasterKey_1": {
///       "keyStore": "AZURE_KEY_VAULT",
///       "keyPath": "https://myvault.vault.azure.net/keys/cmk/0123456789abcdef0123456789abcdef",
///       "enclaveComputations": false
///     }
///   },
///   "columnEncryptionKeys": {
///     "ColumnEncryptionKey_aabbcc": { "columnMasterKey": "ColumnMasterKey_1" }
///   }
/// }
/// </code>
/// Certificate store, CNG and CSP providers ship with the SqlClient package (Windows-only at
/// run time); AZURE_KEY_VAULT uses the Microsoft ADO.NET AKV provider plus an Entra identity
/// (<c>alwaysEncrypted.keyStores.azureKeyVault.authentication</c>, the connection's, or the
/// environment's Entra identity); custom providers are loaded from a specified assembly.
/// </summary>
public sealed class AlwaysEncryptedSettings
{
    /// <summary>The provider-settings section name.</summary>
    public const string SectionName = "alwaysEncrypted";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>Turns column encryption on.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The key store providers.</summary>
    public KeyStoreSettings KeyStores { get; set; } = new();

    /// <summary>Column master keys by logical name.</summary>
    public Dictionary<string, ColumnMasterKeySettings> ColumnMasterKeys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Column encryption keys by logical name.</summary>
    public Dictionary<string, ColumnEncryptionKeySettings> ColumnEncryptionKeys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Secure enclave attestation settings.</summary>
    public AttestationSettings? Attestation { get; set; }

    /// <summary>Reads the environment's <c>alwaysEncrypted</c> settings, if present.</summary>
    public static AlwaysEncryptedSettings? From(DeploymentEnvironment environment)
    {
        if (!environment.ProviderSettings.TryGetPropertyValue(SectionName, out var node) || node is null)
        {
            return null;
        }

        try
        {
            return node.Deserialize<AlwaysEncryptedSettings>(JsonOptions) ?? new AlwaysEncryptedSettings();
        }
        catch (JsonException ex)
        {
            throw new MigrationException($"environment '{environment.Name}': invalid {SectionName} settings: {ex.Message}", ex);
        }
    }

    /// <summary>Names of unrecognised top-level provider-settings sections.</summary>
    public static IEnumerable<string> UnknownSections(JsonObject settings) =>
        settings.Select(kv => kv.Key).Where(k => !string.Equals(k, SectionName, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(k, SchemaFingerprintSettings.SectionName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Where Always Encrypted connections look for CMK / CEK keys: the platform key stores ship
/// with the SqlClient package (certificate store, CNG, CSP - Windows-only at run time),
/// AZURE_KEY_VAULT uses the Microsoft ADO.NET provider, and custom providers are separate
/// assemblies loaded at run time.
/// </summary>
public sealed class KeyStoreSettings
{
    /// <summary>Azure Key Vault.</summary>
    public AzureKeyVaultSettings? AzureKeyVault { get; set; }

    /// <summary>Custom providers, each loaded from an assembly.</summary>
    public List<CustomKeyStoreSettings> Custom { get; set; } = new();
}

/// <summary>Azure Key Vault key store (provider name fixed to <c>AZURE_KEY_VAULT</c>).</summary>
public sealed class AzureKeyVaultSettings
{
    /// <summary>Which credential flow to use; when unset, the connection's identity or the Entra settings drive the choice.</summary>
    public AuthenticationKind? Authentication { get; set; }

    /// <summary>Entra overrides for this key store (falls back to the environment's Entra identity).</summary>
    public EntraOptions? Entra { get; set; }

    /// <summary>Optional trusted Key Vault endpoints passed to the provider.</summary>
    public List<string> TrustedEndpoints { get; set; } = new();
}

/// <summary>A custom key store provider compiled as its own assembly.</summary>
public sealed class CustomKeyStoreSettings
{
    /// <summary>The provider name, e.g. <c>MYSTORE</c>.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Path to the assembly holding the provider type (absolute, or relative to <c>SessionContext.BaseDirectory</c>).</summary>
    public string Assembly { get; set; } = string.Empty;

    /// <summary>Fully qualified provider type (must derive from <c>SqlColumnEncryptionKeyStoreProvider</c> and have a parameterless constructor).</summary>
    public string Type { get; set; } = string.Empty;
}

/// <summary>A column master key: lives in a key store; its key path points at the key.</summary>
public sealed class ColumnMasterKeySettings
{
    /// <summary>The key store holding it (defaults to <c>AZURE_KEY_VAULT</c>).</summary>
    public string KeyStore { get; set; } = KeyStoreProviders.AzureKeyVault;

    /// <summary>The key path in the store (the key vault key URL for AKV).</summary>
    public string KeyPath { get; set; } = string.Empty;

    /// <summary>Whether rich computations inside a secure enclave are permitted against this key.</summary>
    public bool EnclaveComputations { get; set; }
}

/// <summary>A column encryption key, wrapped by a column master key.</summary>
public sealed class ColumnEncryptionKeySettings
{
    /// <summary>The CMK name (a key of <c>alwaysEncrypted:columnMasterKeys</c>).</summary>
    public string ColumnMasterKey { get; set; } = string.Empty;
}
