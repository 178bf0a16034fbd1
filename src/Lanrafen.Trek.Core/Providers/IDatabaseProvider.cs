using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>A database platform. Non-generic on purpose: the orchestration layer only speaks <see cref="ScriptBatch"/>.</summary>
public interface IDatabaseProvider
{
    /// <summary>
    /// Lowercase key that names the provider; the examples show it kept apart from the human-facing
    /// DisplayName.
    /// </summary>
    string Id { get; }                          // "postgresql"
    string DisplayName { get; }                 // "PostgreSQL"
    /// <summary>
    /// Checked before ValidateEnvironment runs, so an environment asking for transactional DDL,
    /// locking, fingerprinting or an unsupported auth method fails before any database-level
    /// checks.
    /// </summary>
    ProviderCapabilities Capabilities { get; }

    /// <summary>Validates DB-level settings (capabilities already checked). Empty list = valid.</summary>
    IReadOnlyList<string> ValidateEnvironment(DeploymentEnvironment environment);

    /// <summary>Opens a live session; providers apply their own settings in here.</summary>
    Task<IDatabaseSession> OpenSessionAsync(DeploymentEnvironment environment, SessionContext context, CancellationToken cancellationToken);

    /// <summary>Where the target is, for display and for the host safety check. Resolved from the environment's settings.</summary>
    Endpoint ResolveEndpoint(DeploymentEnvironment environment);

    /// <summary>The database a deploy targets, resolved from settings (database, then url). Null if neither names one.</summary>
    string? ResolveDatabaseName(DeploymentEnvironment environment);

    /// <summary>Server-level resource management; null when the provider doesn't support it. The orchestrator manages resources through this, sessions stay clean.</summary>
    IEnvironmentResources? Resources { get; }

    /// <summary>
    /// These five are required on every provider, unlike the optional surfaces below that default
    /// to null.
    /// </summary>
    IScriptParser Parser { get; }
    IScriptLinter Linter { get; }
    IStateStore StateStore { get; }
    IDeployLock Lock { get; }
    ISchemaInspector Schema { get; }

    /// <summary>Optional script library: provider-native includes (\ir) or synthesized from the manifest is the orchestrator's problem.</summary>
    IScriptIncludes? Includes => null;

    /// <summary>Optional schema extraction; null when the provider has none yet.</summary>
    ISchemaScripter? Scripter => null;

    /// <summary>Optional scratch database lifecycle; null when the provider hasn't got one yet.</summary>
    IScratchDatabases? ScratchDatabases => null;

    /// <summary>Optional schema conversion source (live database → schema); null when the provider has none.</summary>
    Lanrafen.Trek.Core.Conversion.ISchemaExporter? Exporter => null;

    /// <summary>Optional portable data transfer surface; null when the provider can't move data portably yet.</summary>
    Lanrafen.Trek.Core.Conversion.IDataTransfer? Data => null;

    /// <summary>Read-only structured facts for info/doctor/who: label, value pairs.</summary>
    Task<IReadOnlyList<KeyValuePair<string, string>>> DescribeAsync(IDatabaseSession session, CancellationToken cancellationToken);

    /// <summary>The provider's default schema, the one a SCHEMA-scope script's --schema: may name.</summary>
    string DefaultSchema => "dbo";

    /// <summary>Quote one identifier for this provider ("t", [t], `t`). Pure, no session needed; the orchestrator uses it to render --schema params.</summary>
    string QuoteIdentifier(string name) => $"\"{name.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";

    /// <summary>
    /// Text written between batches when scripts are rendered, so its form must match what this
    /// provider's Parser splits on.
    /// </summary>
    string FormatBatchSeparator();              // Postgres: "". SQL Server: "GO".
    /// <summary>
    /// Must wrap any text as a comment in this provider's dialect, because the console header is
    /// sanitized through it.
    /// </summary>
    string FormatComment(string text);          // "-- text" vs "/* text */"; console sanitizing uses this for the header.
}

/// <summary>Where the target lives. Hashable so tooling can guard against pointing at prod by accident.</summary>
public sealed record Endpoint(string Host, int Port);

/// <summary>
/// Immutable capability flags; the three booleans are required so a provider must state each one
/// rather than inherit a false default.
/// </summary>
public sealed record ProviderCapabilities
{
    /// <summary>
    /// When false, a failed migration can leave partial DDL committed even after RollbackAsync.
    /// </summary>
    public required bool TransactionalDdl { get; init; }               // Postgres true; SQL Server DDL is implicit-commit
    public required bool SupportsDeployLock { get; init; }             // IDeployLock.AcquireAsync (Postgres advisory lock; SQL Server sp_getapplock)
    public required bool SupportsSchemaFingerprint { get; init; }     // ISchemaInspector.CaptureAsync

    /// <summary>The auth methods this provider implements. Environments may not ask for others.</summary>
    public IReadOnlySet<AuthenticationKind> SupportedAuthentication { get; init; } = new HashSet<AuthenticationKind>();
}
