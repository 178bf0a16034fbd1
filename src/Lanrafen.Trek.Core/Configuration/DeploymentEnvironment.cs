using System.Text.Json.Nodes;

namespace Lanrafen.Trek.Core.Configuration;

/// <summary>
/// Normalized, vendor-independent definition of a named deployment target. The CLI's `--env` flag resolves
/// against this type. Providers accept additional vendor-specific state via ProviderSettings, which is a
/// free-form JSON node (deserialized lazily by the provider) — [Trek] Provider owns its own record.
/// </summary>
public sealed record DeploymentEnvironment
{
    /// <summary>Unique environment name as used with `--env &lt;name&gt;`.</summary>
    public required string Name { get; init; }

    /// <summary>Optional human-readable description shown by `env list` / `env show`.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Provider-native connection string. If present it is used verbatim (after password precedence
    /// from the Password field); no structure is assumed on it.
    /// </summary>
    public string? ConnectionString { get; init; }

    /// <summary>
    /// Host name. When ConnectionString is omitted, a connection string is synthesized from these fields
    /// and the provider's own syntax.
    /// </summary>
    public string? Host { get; init; }

    /// <summary>TCP port. Defaults to the provider's well-known port when omitted.</summary>
    public int? Port { get; init; }

    /// <summary>Database / catalog name.</summary>
    public string? Database { get; init; }

    /// <summary>Authentication mode. When not supplied, the per-provider/global default (SQL Server: Entra) is used.</summary>
    public AuthenticationKind? Authentication { get; init; }

    /// <summary>User name for SQL authentication.</summary>
    public string? User { get; init; }

    /// <summary>
    /// Password for this environment; trek.yaml usually gives it as ${env:NAME}, read from an environment
    /// variable. Password-based connections whose resolved password is the empty string are rejected at
    /// provider setup time.
    /// </summary>
    public string? Password { get; init; }

    /// <summary>Microsoft Entra options, from the environment's entra section in trek.yaml.</summary>
    public EntraOptions Entra { get; init; } = new();

    /// <summary>TLS options.</summary>
    public TlsOptions Tls { get; init; } = new();

    /// <summary>SSH tunnel options.</summary>
    public SshOptions? Ssh { get; init; }

    /// <summary>
    /// Provider-defined connection properties appended to and/or used to build the connection string.
    /// Keys and values are passed through as-is.
    /// </summary>
    public IReadOnlyDictionary<string, string> ConnectionProperties { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Script ordering policy: dependency (default) versus strict plan order.</summary>
    public OrderingPolicy Ordering { get; init; } = OrderingPolicy.Dependency;

    /// <summary>When true, destructive operations require explicit confirmation.</summary>
    public bool Protected { get; init; } = false;

    /// <summary>
    /// When false, MigrationEngine.RevertAsync refuses to operate against this environment with a
    /// MigrationException, regardless of provider capability or backup artifact presence.
    /// Defaults to true.
    /// </summary>
    public bool AllowRevert { get; init; } = true;

    /// <summary>Schema name for tracking-table placement. Providers may have a fixed default.</summary>
    public string StateSchema { get; init; } = "trek";

    /// <summary>Per-command timeout in seconds. 0 means unlimited.</summary>
    public int? CommandTimeoutSeconds { get; init; }

    /// <summary>Seconds to wait when acquiring the advisory lock.</summary>
    public int LockTimeoutSeconds { get; init; } = 300;

    /// <summary>Substitution variables injected into scripts at runtime, unioned with bundle parameters.</summary>
    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Provider-specific settings, free-form. Providers deserialize this into their own state records.</summary>
    public JsonObject ProviderSettings { get; init; } = [];
}
