namespace Lanrafen.Trek.Core.Configuration;

/// <summary>
/// Each mode maps to a PostgreSQL sslmode and to SQL Server Encrypt/TrustServerCertificate
/// settings. Default is the only mode that leaves the connection string untouched.
/// </summary>
public enum TlsMode
{
    /// <summary>The client library's own default (PostgreSQL's prefer; SQL Server's mandatory). Leaves the connection string alone.</summary>
    Default,

    /// <summary>No TLS at all (sslmode=disable; Encrypt=false). Use only against a database you trust the network to; nothing travels encrypted.</summary>
    Disabled,

    /// <summary>Use TLS when the server offers it, fall back to plain when it does not (sslmode=prefer; TrustServerCertificate=true). Protects against passive eavesdropping, not against an active man in the middle - there is no certificate to check.</summary>
    Optional,

    /// <summary>Require TLS and validate the certificate chain (sslmode=verify-ca; Encrypt=true, TrustServerCertificate=false).</summary>
    Mandatory,

    /// <summary>As Mandatory, but also check that the certificate names the host asked for (sslmode=verify-full).</summary>
    Strict,
}

public enum OrderingPolicy
{
    Dependency,
    Strict,
}

public enum AuthenticationKind
{
    /// <summary>
    /// Password and Integrated apply to any provider. The Entra values below are SQL Server only.
    /// </summary>
    Password, Integrated,

    // SQL Server's Azure AD / Entra ID flows
    EntraDefault,
    EntraInteractive,
    EntraDeviceCode,
    EntraManagedIdentity,
    EntraServicePrincipal,
    EntraServicePrincipalCertificate,
    EntraWorkloadIdentity,
    EntraAzureCli,
    EntraAzurePowerShell,
    EntraAzureDeveloperCli,
    EntraAzurePipelines,
    EntraEnvironment,
    /// <summary>
    /// This value takes a token supplied by the caller instead of acquiring one itself.
    /// </summary>
    EntraAccessToken,
    EntraIntegrated,
    EntraPassword,
}

public enum TokenCacheMode
{
    /// <summary>Persist the token cache.</summary>
    Persistent,

    /// <summary>Keep the cache in memory only.</summary>
    Memory,
}
