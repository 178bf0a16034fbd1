/*
 * Immutable option records with init-only properties and no logic: TlsOptions holds the TLS mode
 * and certificate-check settings for a SQL account, and EntraOptions holds the Entra tenant,
 * client credential, managed identity, token cache, token and timeout settings.
 */
using System.Text.Json;
using Lanrafen.Trek.Core;

namespace Lanrafen.Trek.Core.Configuration;

/// <summary>TLS options for a SQL account.</summary>
public sealed record TlsOptions
{
    /// <summary>
    /// When not set, Mode takes the enum's zero value.
    /// </summary>
    public TlsMode Mode { get; init; }
    public bool TrustServerCertificate { get; init; }
    public string? HostNameInCertificate { get; init; }
    public string? ServerCertificate { get; init; }
}

/// <summary>Entra authentication options.</summary>
public sealed record EntraOptions
{
    public string? TenantId { get; init; }
    public string? ClientId { get; init; }

    /// <summary>Secret material.</summary>
    public string? ClientSecret { get; init; }
    public string? CertificatePath { get; init; }
    public string? CertificatePassword { get; init; }
    public string? CertificateThumbprint { get; init; }
    public bool SendCertificateChain { get; init; }
    public string? ManagedIdentityObjectId { get; init; }
    public string? ManagedIdentityResourceId { get; init; }
    public string? LoginHint { get; init; }
    public string? AuthorityHost { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> AdditionallyAllowedTenants { get; init; } = Array.Empty<string>();
    public TokenCacheMode TokenCache { get; init; }
    public bool AllowUnencryptedTokenCache { get; init; }
    public string? AccessToken { get; init; }
    public string? Scope { get; init; }
    public string? ServiceConnectionId { get; init; }
    public string? SystemAccessToken { get; init; }
    /// <summary>
    /// Nullable, so null means no timeout was given; no default is applied here.
    /// </summary>
    public int? TimeoutSeconds { get; init; }
}
