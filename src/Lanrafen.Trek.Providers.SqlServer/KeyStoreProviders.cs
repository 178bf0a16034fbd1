using System.Collections.Concurrent;
using System.Reflection;
using Azure.Core;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.AlwaysEncrypted.AzureKeyVaultProvider;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Builds the <see cref="SqlColumnEncryptionKeyStoreProvider"/> dictionary a host registers
/// for connections: the platform stores (certificate store, CNG, CSP - skipped without
/// Windows), Azure Key Vault (built from <c>alwaysEncrypted.keyStores.azureKeyVault</c> plus
/// an Entra identity), any custom providers loaded from assemblies, and providers registered
/// through <see cref="Register"/>.
/// </summary>
public static class KeyStoreProviders
{
    /// <summary>The Azure Key Vault provider name.</summary>
    public const string AzureKeyVault = "AZURE_KEY_VAULT";

    /// <summary>The certificate store provider name (Windows).</summary>
    public const string CertificateStore = "MSSQL_CERTIFICATE_STORE";

    /// <summary>The Cryptography Next Generation provider name (Windows).</summary>
    public const string Cng = "MSSQL_CNG_STORE";

    /// <summary>The cryptographic service provider name (Windows).</summary>
    public const string Csp = "MSSQL_CSP_PROVIDER";

    private static readonly ConcurrentDictionary<string, SqlColumnEncryptionKeyStoreProvider> Registered =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers a provider under a custom name (e.g. <c>MYSTORE</c>); it is added to every
    /// built dictionary, replacing a configured provider of the same name.
    /// </summary>
    public static void Register(string name, SqlColumnEncryptionKeyStoreProvider provider) => Registered[name] = provider;

    /// <summary>Maps a configured key store name or alias to its canonical name.</summary>
    public static string Normalize(string keyStore) => keyStore.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant() switch
    {
        "azurekeyvault" or "akv" => AzureKeyVault,
        "certificatestore" or "mssqlcertificatestore" or "certstore" => CertificateStore,
        "mssqlcngstore" or "cng" => Cng,
        "csp" or "mssqlcspprovider" => Csp,
        _ => keyStore
    };

    /// <summary>Builds the connection's key store dictionary from the environment settings.</summary>
    public static Dictionary<string, SqlColumnEncryptionKeyStoreProvider> Build(
        AlwaysEncryptedSettings settings,
        DeploymentEnvironment environment,
        SessionContext context)
    {
        var providers = new Dictionary<string, SqlColumnEncryptionKeyStoreProvider>(StringComparer.OrdinalIgnoreCase);

        if (OperatingSystem.IsWindows())
        {
            providers[CertificateStore] = new SqlColumnEncryptionCertificateStoreProvider();
            providers[Cng] = new SqlColumnEncryptionCngProvider();
            providers[Csp] = new SqlColumnEncryptionCspProvider();
        }

        var usesKeyVault = settings.KeyStores.AzureKeyVault is not null
            || settings.ColumnMasterKeys.Values.Any(k => Normalize(k.KeyStore) == AzureKeyVault);
        if (usesKeyVault)
        {
            providers[AzureKeyVault] = CreateKeyVaultProvider(settings.KeyStores.AzureKeyVault, environment, context);
        }

        foreach (var custom in settings.KeyStores.Custom)
        {
            providers[custom.Name] = LoadCustom(custom, context.BaseDirectory);
        }

        foreach (var (name, provider) in Registered)
        {
            providers[name] = provider;
        }

        return providers;
    }

    /// <summary>
    /// The connection-level dictionary: the environment dictionary minus the platform stores
    /// (the driver adds those itself).
    /// </summary>
    public static Dictionary<string, SqlColumnEncryptionKeyStoreProvider> ForConnection(
        IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> providers) =>
        providers.Where(p => !IsSystemStore(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the name is a driver-owned platform key store (MSSQL_CERTIFICATE_STORE, MSSQL_CNG_STORE, MSSQL_CSP_PROVIDER).</summary>
    public static bool IsSystemStore(string name) => name.StartsWith("MSSQL_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Looks a configured key store name up in a provider dictionary.</summary>
    public static SqlColumnEncryptionKeyStoreProvider Get(
        IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> providers,
        string keyStore)
    {
        var normalized = Normalize(keyStore);
        if (providers.TryGetValue(normalized, out var provider))
        {
            return provider;
        }

        var platformOnly = normalized is CertificateStore or Cng or Csp;
        throw new MigrationException(platformOnly && !OperatingSystem.IsWindows()
            ? $"Key store {normalized} is only available on Windows. Use {AzureKeyVault} (or a custom key store) on macOS/Linux."
            : $"No key store provider named '{normalized}'. Configure alwaysEncrypted.keyStores (azureKeyVault or custom).");
    }

    private static SqlColumnEncryptionAzureKeyVaultProvider CreateKeyVaultProvider(
        AzureKeyVaultSettings? settings,
        DeploymentEnvironment environment,
        SessionContext context)
    {
        IAccessTokenProvider tokens;
        if (settings?.Authentication is { } authentication)
        {
            tokens = context.CreateTokenProvider?.Invoke(authentication, settings.Entra ?? environment.Entra)
                ?? throw new MigrationException($"Key Vault authentication '{authentication}' is not available in this host.");
        }
        else if (context.Tokens is not null)
        {
            tokens = context.Tokens;
        }
        else
        {
            tokens = context.CreateTokenProvider?.Invoke(AuthenticationKind.EntraDefault, environment.Entra)
                ?? throw new MigrationException("Azure Key Vault needs an Entra identity; set alwaysEncrypted.keyStores.azureKeyVault.authentication.");
        }

        var credential = new TokenProviderCredential(tokens);
        return settings?.TrustedEndpoints is { Count: > 0 } patterns
            ? new SqlColumnEncryptionAzureKeyVaultProvider(credential, patterns.ToArray())
            : new SqlColumnEncryptionAzureKeyVaultProvider(credential);
    }

    private static SqlColumnEncryptionKeyStoreProvider LoadCustom(CustomKeyStoreSettings custom, string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(custom.Name) || string.IsNullOrWhiteSpace(custom.Assembly) || string.IsNullOrWhiteSpace(custom.Type))
        {
            throw new MigrationException("alwaysEncrypted.keyStores.custom entries need name, assembly and type.");
        }

        var path = Path.IsPathRooted(custom.Assembly)
            ? custom.Assembly
            : Path.GetFullPath(Path.Combine(baseDirectory ?? Directory.GetCurrentDirectory(), custom.Assembly));
        if (!File.Exists(path))
        {
            throw new MigrationException($"Custom key store assembly '{path}' does not exist.");
        }

        var type = Assembly.LoadFrom(path).GetType(custom.Type, throwOnError: false)
            ?? throw new MigrationException($"Type '{custom.Type}' not found in '{path}'.");
        if (!typeof(SqlColumnEncryptionKeyStoreProvider).IsAssignableFrom(type))
        {
            throw new MigrationException($"'{custom.Type}' does not derive from SqlColumnEncryptionKeyStoreProvider.");
        }

        return (SqlColumnEncryptionKeyStoreProvider)(Activator.CreateInstance(type)
            ?? throw new MigrationException($"Could not create '{custom.Type}'."));
    }

    /// <summary>Adapts the host's token provider to the Azure.Core credential the AKV provider takes.</summary>
    private sealed class TokenProviderCredential : TokenCredential
    {
        private readonly IAccessTokenProvider tokens;

        public TokenProviderCredential(IAccessTokenProvider tokens) => this.tokens = tokens;

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken) =>
            GetTokenAsync(requestContext, cancellationToken).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            var token = await tokens.GetTokenAsync(requestContext.Scopes, cancellationToken).ConfigureAwait(false);
            return new AccessToken(token.Token, token.ExpiresOn);
        }
    }
}
