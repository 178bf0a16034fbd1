/*
 * Builds access-token providers for the token-based authentication kinds and hands out tokens from
 * them. Create maps each kind to an Azure.Identity credential configured from EntraOptions
 * (authority, extra tenants, cache persistence, timeout), or to a static provider for a configured
 * token, and returns null for SQL-auth kinds. For browser and device-code sign-in, an
 * authentication record is kept in a file whose name is a hash of the identity settings. When no
 * record loads and the cache is persistent, a one-time sign-in delegate runs before the first
 * token request. GetTokenAsync serialises that sign-in, applies the optional timeout and wraps
 * credential failures in MigrationException, while ClearSavedSignIns deletes the stored records.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Azure.Core;
using Azure.Identity;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Connectivity;

/// <summary>
/// IAccessTokenProvider backed by the Azure.Identity credential chain. Interactive modes
/// (browser sign-in / device code) persist the AuthenticationRecord and the MSAL refresh-token
/// cache, so once signed in the tool acquires tokens silently.
/// </summary>
public sealed class EntraTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// Name of the persistent MSAL token cache; the authentication record files under AuthDirectory
    /// are stored separately.
    /// </summary>
    private const string CacheName = "trek";
    /// <summary>
    /// Used when options.Scope is null and the caller passes no scopes.
    /// </summary>
    private const string DefaultSqlScope = "https://database.windows.net/.default";
    private readonly TokenCredential credential;
    private readonly EntraOptions options;
    /// <summary>
    /// Set only for browser or device-code sign-in when no record was loaded and the cache is
    /// persistent; null means GetTokenAsync goes straight to the credential.
    /// </summary>
    private readonly Func<CancellationToken, Task>? signIn;
    /// <summary>
    /// Lets only one caller run the sign-in delegate at a time.
    /// </summary>
    private readonly SemaphoreSlim signInLock = new(1, 1);
    /// <summary>
    /// Set only after the delegate completes, and never reset, so later calls skip sign-in; a
    /// failed sign-in leaves it false and the next call tries again.
    /// </summary>
    private bool signedIn;

    private EntraTokenProvider(TokenCredential credential, EntraOptions options, Func<CancellationToken, Task>? signIn)
    {
        this.credential = credential;
        this.options = options;
        this.signIn = signIn;
    }

    public string DefaultScope => options.Scope ?? DefaultSqlScope;

    public TokenCredential Credential => credential;

    /// <summary>
    /// Null and the four password or integrated kinds count as SQL authentication; every other
    /// value, including one with no case in Create, counts as token-based.
    /// </summary>
    public static bool IsTokenBased(AuthenticationKind? kind) => kind is not (
        null or AuthenticationKind.Password or AuthenticationKind.Integrated
        or AuthenticationKind.EntraPassword or AuthenticationKind.EntraIntegrated);

    /// <summary>Builds a provider for a token-based authentication kind; null for SQL-auth kinds.</summary>
    public static IAccessTokenProvider? Create(AuthenticationKind? kind, EntraOptions options, string cacheKey, Action<string> prompt)
    {
        if (!IsTokenBased(kind))
        {
            return null;
        }

        var authority = ResolveAuthority(options.AuthorityHost);
        // Persistent cache options are built only for TokenCacheMode.Persistent; any other mode
        // passes null, so tokens are not written to a named cache.
        var persistence = options.TokenCache != TokenCacheMode.Persistent
            ? null
            : new TokenCachePersistenceOptions { Name = CacheName, UnsafeAllowUnencryptedStorage = options.AllowUnencryptedTokenCache };
        // Unset TimeoutSeconds gives null, which leaves the process-based credentials at their own
        // default timeout; 30 becomes a 30-second TimeSpan.
        var timeout = options.TimeoutSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;

        switch (kind)
        {
            case AuthenticationKind.EntraInteractive:
            {
                // The record file depends on the cache key and the identity settings, so each
                // distinct sign-in target gets its own record.
                var recordPath = RecordPath(cacheKey, options);
                var browserOptions = new InteractiveBrowserCredentialOptions
                {
                    TenantId = options.TenantId,
                    ClientId = options.ClientId,
                    LoginHint = options.LoginHint,
                    AuthorityHost = authority,
                    TokenCachePersistenceOptions = persistence,
                    AuthenticationRecord = LoadRecord(recordPath),
                    DisableAutomaticAuthentication = false,
                };
                // WithTenants has no case for the browser and device-code option types, so extra
                // tenants are appended here directly.
                AddTenants(browserOptions.AdditionallyAllowedTenants, options);
                var browser = new InteractiveBrowserCredential(browserOptions);
                // Runs a full sign-in and saves the resulting record, so the next run loads it
                // through LoadRecord and acquires tokens silently from the persistent cache.
                async Task PromptToSignInAsync(CancellationToken ct)
                {
                    prompt("Opening a browser for Entra ID sign-in (MFA supported)...");
                    var record = await browser.AuthenticateAsync(
                        new TokenRequestContext([options.Scope ?? DefaultSqlScope], tenantId: options.TenantId),
                        ct).ConfigureAwait(false);
                    await SaveRecordAsync(recordPath, record, ct).ConfigureAwait(false);
                }
                // With a cached record MSAL acquires silently; without one, interactively sign in first.
                return new EntraTokenProvider(browser, options,
                    browserOptions.AuthenticationRecord is null && persistence is not null ? PromptToSignInAsync : null);
            }

            case AuthenticationKind.EntraDeviceCode:
            {
                var recordPath = RecordPath(cacheKey, options);
                var deviceOptions = new DeviceCodeCredentialOptions
                {
                    TenantId = options.TenantId,
                    ClientId = options.ClientId,
                    AuthorityHost = authority,
                    TokenCachePersistenceOptions = persistence,
                    AuthenticationRecord = LoadRecord(recordPath),
                    DeviceCodeCallback = (info, _) =>
                    {
                        // The device-code message, which tells the user where to enter the code,
                        // is passed to the caller's prompt callback; the callback is synchronous,
                        // so a completed task is returned.
                        prompt(info.Message);
                        return Task.CompletedTask;
                    },
                };
                AddTenants(deviceOptions.AdditionallyAllowedTenants, options);
                var device = new DeviceCodeCredential(deviceOptions);
                // No extra prompt is written here because DeviceCodeCallback already shows the
                // code message during AuthenticateAsync.
                async Task PromptToSignInAsync(CancellationToken ct)
                {
                    var record = await device.AuthenticateAsync(
                        new TokenRequestContext([options.Scope ?? DefaultSqlScope], tenantId: options.TenantId),
                        ct).ConfigureAwait(false);
                    await SaveRecordAsync(recordPath, record, ct).ConfigureAwait(false);
                }
                return new EntraTokenProvider(device, options,
                    deviceOptions.AuthenticationRecord is null && persistence is not null ? PromptToSignInAsync : null);
            }

            case AuthenticationKind.EntraDefault:
            {
                // DefaultAzureCredential picks up env credentials, managed identity, then cached dev logins.
                var chainOptions = WithTenants(new DefaultAzureCredentialOptions
                {
                    TenantId = options.TenantId,
                    ManagedIdentityClientId = options.ClientId,
                    AuthorityHost = authority,
                    // No browser pop-ups from the background chain; interactive sign-in is an explicit authentication setting.
                    ExcludeInteractiveBrowserCredential = true,
                    CredentialProcessTimeout = timeout,
                }, options);
                return new EntraTokenProvider(new DefaultAzureCredential(chainOptions), options, null);
            }

            case AuthenticationKind.EntraServicePrincipal:
            {
                // Require throws for a missing or blank value, so incomplete settings fail here
                // while the provider is built, before any token request.
                var tenant = Require(options.TenantId, "tenantId");
                var clientId = Require(options.ClientId, "clientId");
                var secret = Require(options.ClientSecret, "clientSecret");
                var secretOptions = WithTenants(new ClientSecretCredentialOptions
                {
                    AuthorityHost = authority,
                    TokenCachePersistenceOptions = persistence,
                }, options);
                return new EntraTokenProvider(new ClientSecretCredential(tenant, clientId, secret, secretOptions), options, null);
            }

            case AuthenticationKind.EntraServicePrincipalCertificate:
            {
                var tenant = Require(options.TenantId, "tenantId");
                var clientId = Require(options.ClientId, "clientId");
                // The certificate is loaded while the provider is built, so a bad thumbprint or
                // path fails at this point.
                var certificate = LoadCertificate(options);
                var certificateOptions = WithTenants(new ClientCertificateCredentialOptions
                {
                    AuthorityHost = authority,
                    SendCertificateChain = options.SendCertificateChain,
                    TokenCachePersistenceOptions = persistence,
                }, options);
                return new EntraTokenProvider(new ClientCertificateCredential(tenant, clientId, certificate, certificateOptions), options, null);
            }

            case AuthenticationKind.EntraWorkloadIdentity:
            {
                // No token cache persistence is configured for workload identity.
                var workloadOptions = WithTenants(new WorkloadIdentityCredentialOptions
                {
                    TenantId = options.TenantId,
                    ClientId = options.ClientId,
                    AuthorityHost = authority,
                }, options);
                return new EntraTokenProvider(new WorkloadIdentityCredential(workloadOptions), options, null);
            }

            case AuthenticationKind.EntraAzureCli:
            {
                // Tool-based credentials take a tenant and a process timeout but no authority
                // host.
                var cliOptions = WithTenants(new AzureCliCredentialOptions
                {
                    TenantId = options.TenantId,
                    ProcessTimeout = timeout,
                }, options);
                return new EntraTokenProvider(new AzureCliCredential(cliOptions), options, null);
            }

            case AuthenticationKind.EntraAzurePowerShell:
            {
                var psOptions = WithTenants(new AzurePowerShellCredentialOptions
                {
                    TenantId = options.TenantId,
                    ProcessTimeout = timeout,
                }, options);
                return new EntraTokenProvider(new AzurePowerShellCredential(psOptions), options, null);
            }

            case AuthenticationKind.EntraAzureDeveloperCli:
            {
                var azdOptions = WithTenants(new AzureDeveloperCliCredentialOptions
                {
                    TenantId = options.TenantId,
                    ProcessTimeout = timeout,
                }, options);
                return new EntraTokenProvider(new AzureDeveloperCliCredential(azdOptions), options, null);
            }

            case AuthenticationKind.EntraAzurePipelines:
            {
                // All four pipeline values are required; the first missing one stops construction
                // with its setting name.
                var tenant = Require(options.TenantId, "tenantId");
                var clientId = Require(options.ClientId, "clientId");
                var serviceConnectionId = Require(options.ServiceConnectionId, "serviceConnectionId");
                var systemToken = Require(options.SystemAccessToken, "systemAccessToken");
                var pipelineOptions = WithTenants(new AzurePipelinesCredentialOptions { AuthorityHost = authority }, options);
                return new EntraTokenProvider(new AzurePipelinesCredential(tenant, clientId, serviceConnectionId, systemToken, pipelineOptions), options, null);
            }

            case AuthenticationKind.EntraAccessToken:
                // The access token is supplied directly through configuration.
                return new StaticTokenProvider(
                    options.AccessToken ?? throw new MigrationException("entraAccessToken requires entra.accessToken (e.g. ${env:SQL_ACCESS_TOKEN})."),
                    options.Scope);

            case AuthenticationKind.EntraEnvironment:
            {
                // Only the authority host is set; the credential reads everything else from
                // environment variables, and no extra tenants are added.
                var envOptions = new EnvironmentCredentialOptions { AuthorityHost = authority };
                return new EntraTokenProvider(new EnvironmentCredential(envOptions), options, null);
            }

            case AuthenticationKind.EntraManagedIdentity:
            {
                // ManagedIdentity chooses which identity from the configured ids, falling back to
                // system-assigned.
                return new EntraTokenProvider(new ManagedIdentityCredential(ManagedIdentity(options)), options, null);
            }

            default:
                // Reached for a token-based kind that has no case above, since IsTokenBased
                // accepts every kind except the SQL-auth ones.
                throw new MigrationException($"Authentication '{kind}' is not an Entra token flow.");
        }
    }

    /// <summary>
    /// A single deadline from TimeoutSeconds covers both the sign-in wait and the token request;
    /// with no timeout configured, only the caller's token can cancel.
    /// </summary>
    public async Task<AccessTokenResult> GetTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken)
    {
        // One bounded deadline is shared by any interactive sign-in and the token
        // acquisition that follows. A headless wait is therefore released instead of
        // hanging at a prompt nobody is watching.
        using var timeout = options.TimeoutSeconds is { } seconds
            ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds))
            : null;
        // The linked source cancels when either the caller cancels or the timeout fires.
        using var linked = timeout is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var ct = linked?.Token ?? cancellationToken;

        // Unlocked check first, so calls made after a successful sign-in never touch the
        // semaphore.
        if (signIn is not null && !signedIn)
        {
            // Waiting for the lock also honours the deadline, so a caller stuck behind a long
            // prompt is released when it expires.
            await signInLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Re-check inside the lock: a concurrent caller may already have signed in, and
                // only one sign-in prompt should be shown however many callers are parked here.
                if (!signedIn)
                {
                    await signIn(ct).ConfigureAwait(false);
                    // If signIn throws, this assignment is skipped and the exception propagates
                    // unwrapped to the caller.
                    signedIn = true;
                }
            }
            finally
            {
                // Released in finally so a failed or cancelled sign-in does not leave later
                // callers blocked.
                signInLock.Release();
            }
        }

        // An empty scope list falls back to DefaultScope; with options.Scope unset, [] becomes the
        // single SQL .default scope.
        var scopeArray = scopes.Count > 0 ? scopes.ToArray() : [DefaultScope];
        try
        {
            // The configured tenant is passed on every request, so tokens are requested for that
            // tenant rather than the credential's home tenant.
            var access = await credential.GetTokenAsync(
                new TokenRequestContext(scopeArray, tenantId: options.TenantId), ct).ConfigureAwait(false);
            return new AccessTokenResult(access.Token, access.ExpiresOn);
        }
        catch (CredentialUnavailableException ex)
        {
            // Only the first line of the library message goes into the MigrationException message;
            // the full exception remains as the inner exception.
            throw new MigrationException($"Entra ID credential unavailable: {ex.Message.Split('\n')[0]}", ex);
        }
        catch (AuthenticationFailedException ex)
        {
            throw new MigrationException($"Entra ID sign-in failed: {ex.Message.Split('\n')[0]}", ex);
        }
    }

    /// <summary>Forget cached interactive sign-ins (tenant moved or consent revoked).</summary>
    public static int ClearSavedSignIns()
    {
        // Deletes every .json file in the auth directory and returns how many there were; a
        // missing directory gives 0.
        var directory = AuthDirectory();
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        var files = Directory.GetFiles(directory, "*.json");
        foreach (var file in files)
        {
            File.Delete(file);
        }

        return files.Length;
    }

    /// <summary>
    /// Names are matched case-insensitively; null, empty or a public-cloud name gives null, leaving
    /// the library's public authority. "USGov" maps to AzureGovernment, any other absolute URI is
    /// used as given, and anything else throws.
    /// </summary>
    internal static Uri? ResolveAuthority(string? host) => host?.ToLowerInvariant() switch
    {
        null or "" or "azurepubliccloud" or "public" => null,
        "azuregovernment" or "usgov" => AzureAuthorityHosts.AzureGovernment,
        "china" or "azurechina" => AzureAuthorityHosts.AzureChina,
        _ => Uri.TryCreate(host, UriKind.Absolute, out var url)
            ? url
            : throw new MigrationException($"Unknown entra.authorityHost '{host}'. Use azurePublicCloud, azureGovernment, azureChina or a URL."),
    };

    private static ManagedIdentityId ManagedIdentity(EntraOptions o)
    {
        // Precedence is client id, then object id, then resource id, and only when all are null is
        // the system-assigned identity used; the same ClientId setting serves as the managed
        // identity client id in the default chain.
        if (o.ClientId is not null)
        {
            return ManagedIdentityId.FromUserAssignedClientId(o.ClientId);
        }

        if (o.ManagedIdentityObjectId is not null)
        {
            return ManagedIdentityId.FromUserAssignedObjectId(o.ManagedIdentityObjectId);
        }

        if (o.ManagedIdentityResourceId is not null)
        {
            return ManagedIdentityId.FromUserAssignedResourceId(new ResourceIdentifier(o.ManagedIdentityResourceId));
        }

        return ManagedIdentityId.SystemAssigned;
    }

    private static X509Certificate2 LoadCertificate(EntraOptions o)
    {
        // A thumbprint takes precedence over certificatePath; the path is read only when no
        // thumbprint is set.
        if (!string.IsNullOrEmpty(o.CertificateThumbprint))
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new MigrationException("entra.certificateThumbprint (certificate store lookup) is Windows only; use entra.certificatePath on macOS/Linux.");
            }

            // CurrentUser is searched before LocalMachine, and the first match found is returned.
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                // Spaces are removed from the thumbprint before the lookup; validOnly is false, so
                // matching certificates are returned without chain validation.
                var matches = store.Certificates.Find(X509FindType.FindByThumbprint, o.CertificateThumbprint.Replace(" ", string.Empty, StringComparison.Ordinal), false);
                if (matches.Count > 0)
                {
                    return matches[0];
                }
            }

            throw new MigrationException($"Certificate with thumbprint {o.CertificateThumbprint} not found in CurrentUser\\My or LocalMachine\\My.");
        }

        // The ~ prefix is expanded before the existence check; Require names both settings because
        // either one would satisfy this mode.
        var path = SshTunnel.ExpandHome(Require(o.CertificatePath, "certificatePath or certificateThumbprint"));
        if (!File.Exists(path))
        {
            throw new MigrationException($"entra.certificatePath '{path}' does not exist.");
        }

        // The .pem extension, in any letter case, selects the PEM loaders; a non-empty password
        // selects the encrypted-PEM path.
        if (path.EndsWith(".pem", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrEmpty(o.CertificatePassword)
                ? X509Certificate2.CreateFromPemFile(path)
                : X509Certificate2.CreateFromEncryptedPemFile(path, o.CertificatePassword);
        }

        // EphemeralKeySet keeps the private key in memory rather than in a persistent key store.
        return X509CertificateLoader.LoadPkcs12FromFile(path, o.CertificatePassword, X509KeyStorageFlags.EphemeralKeySet);
    }

    // DefaultAzureCredential also honours entra.additionallyAllowedTenants.
    private static T WithTenants<T>(T credentialOptions, EntraOptions o) where T : TokenCredentialOptions
    {
        // Picks the AdditionallyAllowedTenants list of each option type that has one; any other
        // type gets no tenants. The same object is returned so callers can wrap an initialiser in
        // this call.
        IList<string>? allowed = credentialOptions switch
        {
            DefaultAzureCredentialOptions d => d.AdditionallyAllowedTenants,
            ClientSecretCredentialOptions c => c.AdditionallyAllowedTenants,
            ClientCertificateCredentialOptions cc => cc.AdditionallyAllowedTenants,
            WorkloadIdentityCredentialOptions w => w.AdditionallyAllowedTenants,
            AzureCliCredentialOptions cli => cli.AdditionallyAllowedTenants,
            AzurePowerShellCredentialOptions ps => ps.AdditionallyAllowedTenants,
            AzureDeveloperCliCredentialOptions dev => dev.AdditionallyAllowedTenants,
            AzurePipelinesCredentialOptions pipe => pipe.AdditionallyAllowedTenants,
            _ => null,
        };
        if (allowed is not null)
        {
            AddTenants(allowed, o);
        }

        return credentialOptions;
    }

    private static void AddTenants(IList<string> list, EntraOptions o)
    {
        // Tenants are appended as configured, with no duplicate filtering.
        foreach (var tenant in o.AdditionallyAllowedTenants)
        {
            list.Add(tenant);
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values throw, naming the entra.* setting; any other value is
    /// returned untrimmed.
    /// </summary>
    private static string Require(string? value, string name)
        => string.IsNullOrWhiteSpace(value)
            ? throw new MigrationException($"This Entra authentication mode requires entra.{name}.")
            : value;

    /// <summary>
    /// TREK_HOME, when set, replaces the ~/.trek base; the auth subfolder is always appended.
    /// </summary>
    private static string AuthDirectory()
        => Path.Combine(
            Environment.GetEnvironmentVariable("TREK_HOME")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".trek"),
            "auth");

    private static string RecordPath(string cacheKey, EntraOptions o)
    {
        // Null parts join as empty strings, so a missing login hint still yields a stable key;
        // changing any of these settings gives a new file and so needs a new sign-in.
        var key = string.Join('|', cacheKey, o.TenantId, o.ClientId, o.LoginHint, o.AuthorityHost);
        // The first 24 hex characters keep 96 bits of the SHA-256 hash as the file name.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 24);
        return Path.Combine(AuthDirectory(), hash + ".json");
    }

    /// <summary>
    /// A missing file, or one that cannot be read or parsed, gives null, which makes Create set up
    /// the sign-in delegate again.
    /// </summary>
    private static AuthenticationRecord? LoadRecord(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return AuthenticationRecord.Deserialize(stream, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task SaveRecordAsync(string path, AuthenticationRecord record, CancellationToken ct)
    {
        // The directory is created on first save; the path always has a directory part because
        // RecordPath builds it with Path.Combine.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Create overwrites an existing record for the same key.
        await using var stream = File.Create(path);
        await record.SerializeAsync(stream, ct).ConfigureAwait(false);
        // On non-Windows systems the record is limited to owner read and write (0600) after it has
        // been written.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>A pre-acquired Azure SQL access token supplied through configuration.</summary>
    private sealed class StaticTokenProvider(string token, string? scope) : IAccessTokenProvider
    {
        /// <summary>
        /// Falls back to the SQL default scope when no scope is configured.
        /// </summary>
        public string DefaultScope => scope ?? DefaultSqlScope;

        /// <summary>
        /// The requested scopes are ignored, and every call returns the same configured token.
        /// </summary>
        public Task<AccessTokenResult> GetTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken)
            => Task.FromResult(new AccessTokenResult(token, ReadExpiry(token)));

        /// <summary>
        /// Takes the JWT payload segment, turns base64url into base64 and pads it to a multiple of
        /// 4. A 10-character payload gets (4 - 2) % 4 = 2 '=' characters, and a 12-character one
        /// gets none. The exp claim is then read as Unix seconds.
        /// </summary>
        private static DateTimeOffset ReadExpiry(string jwt)
        {
            try
            {
                var payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
                return DateTimeOffset.FromUnixTimeSeconds(document.RootElement.GetProperty("exp").GetInt64());
            }
            catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
            {
                // A token that is not a parsable JWT, or has no exp claim, is treated as valid for
                // one hour from now.
                return DateTimeOffset.UtcNow.AddHours(1);
            }
        }
    }
}
