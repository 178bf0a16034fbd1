/*
 * Drives every journal-backed operation on one database for one environment: deploy, revert,
 * verify, repair, baseline, provisioning, status and script generation. Every writing operation
 * follows the same path: take the provider's deploy lock (skipped on dry runs), create or check
 * the journal in the environment's state schema, claim or check the recorded environment name, and
 * read a StatusReport that compares the journal with the project. Scripts go through the shared
 * preprocessor, then the provider's parser, then the session, batch by batch. Each applied change
 * stores a chain id derived from its parent's. Most writes that change the schema end with a new
 * schema fingerprint, which verify later compares against a live capture.
 */
using System.Globalization;
using System.Text;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Preprocessing;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// Deploys, reverts and verifies a project against one environment of one fixed
/// provider. Holds no hidden platform knowledge: guards and journals persist in
/// the database and every object is qualified by the environment's state schema.
/// </summary>
public sealed class MigrationEngine
{
    private readonly MigrationProject project;
    private readonly IDatabaseProvider provider;
    private readonly DeploymentEnvironment environment;
    private readonly IDatabaseSession session;
    /// <summary>
    /// Values given on the command line; in CreatePreprocessor they replace any environment
    /// variable of the same name.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> commandLineVariables;
    /// <summary>
    /// Fixed once per engine, so every script rendered during one run sees the same start time and
    /// run id.
    /// </summary>
    private readonly DateTimeOffset runStartedUtc;
    private readonly string runId;
    /// <summary>
    /// Created lazily by the Preprocessor property and then reused for the engine's lifetime.
    /// </summary>
    private ScriptPreprocessor? preprocessor;
    private readonly IMigrationLog log;
    private readonly Actor actor;

    public MigrationEngine(MigrationProject project, IDatabaseProvider provider, DeploymentEnvironment environment, IDatabaseSession session,
        Actor actor, IMigrationLog log, IReadOnlyDictionary<string, string>? commandLineVariables = null)
    {
        this.project = project;
        this.provider = provider;
        this.environment = environment;
        this.session = session;
        this.actor = actor;
        this.log = log;
        // The default dictionary ignores case, so an override is matched to a config variable
        // regardless of case; a dictionary passed in keeps its own comparer.
        this.commandLineVariables = commandLineVariables ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        runStartedUtc = DateTimeOffset.UtcNow;
        runId = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Schema the older tool kept its journal in; ThrowIfLegacyJournalAsync refuses to run against
    /// it unless the environment itself points there.
    /// </summary>
    public const string LegacyStateSchema = "bsm";

    /// <summary>
    /// Caches only the result that no legacy journal exists; a found legacy journal throws on every
    /// call.
    /// </summary>
    private bool legacyChecked;

    /// <summary>
    /// Meta key under which the journal records which environment owns this database.
    /// </summary>
    public const string EnvironmentMetaKey = "environment";

    /// <summary>
    /// Meta key holding the provider's snapshot format version at the last fingerprint capture.
    /// </summary>
    public const string SchemaFormatMetaKey = "schema_format";

    /// <summary>
    /// Built lazily from the preprocessor by BuildScriptVariables.
    /// </summary>
    private IReadOnlyDictionary<string, string>? scriptVariables;

    private string Schema => environment.StateSchema;

    // Lanrafen Trek keeps its journal in its own state schema. Databases managed
    // by Lanrafen SQL Migrate have one in 'bsm'; Trek deliberately does not read
    // it, or the next deploy would see no applied changes and run them all
    // again.
    private async Task ThrowIfLegacyJournalAsync(CancellationToken cancellationToken)
    {
        // Nothing to check when the environment already uses the legacy schema as its own state
        // schema, or when an earlier call found no legacy journal.
        if (legacyChecked
            || string.Equals(Schema, LegacyStateSchema, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!await provider.StateStore.ExistsAsync(session, LegacyStateSchema, cancellationToken).ConfigureAwait(false))
        {
            legacyChecked = true;
            return;
        }

        // A legacy journal exists and the current state schema does not, so the run stops with the
        // move script instead of treating every change as pending.
        throw new MigrationException(LegacyJournalMessage(
            provider.StateStore.MoveScript(LegacyStateSchema, Schema),
            Schema,
            environment.Name));
    }

    internal static string LegacyJournalMessage(string moveScript, string schema, string environmentName)
    {
        // Each line of the move script is indented by four spaces: a script "A\nB" becomes "
        // A\n    B".
        return $"This database has a Lanrafen SQL Migrate journal (state schema '{LegacyStateSchema}') and no Lanrafen Trek journal (state schema '{schema}').\n"
            + $"Lanrafen Trek does not read the old journal: it would treat every change as pending, and a deploy would run them all again.\n"
            + $"Move the journal once (it keeps the full history), then run the command again:\n\n"
            + $"{moveScript.Replace("\n", "\n    ", StringComparison.Ordinal).Insert(0, "    ")}\n\n"
            + $"Or keep the journal where it is with 'stateSchema: {LegacyStateSchema}' on environment '{environmentName}' in trek.yaml.\n"
            + $"See https://migrations.example/docs/upgrading/";
    }

    public bool AllowEnvironmentMismatch { get; init; }

    public DeploymentEnvironment Environment => environment;

    public PreprocessorOptions Preprocessing { get; init; } = PreprocessorOptions.Default;

    /// <summary>
    /// Creation is deferred to first use, so the Preprocessing value set in the object initializer
    /// is already in place when the preprocessor is built.
    /// </summary>
    public ScriptPreprocessor Preprocessor => preprocessor ?? (preprocessor = CreatePreprocessor());

    /// <summary>Renders one script: expands the Lanrafen Trek placeholders.</summary>
    public RenderResult Render(string name, string kind, string script, string? scriptHash = null)
        => Preprocessor.Render(script, new ScriptContext(name, kind, scriptHash));

    /// <summary>The environment recorded on this database, or null when it has no journal yet.</summary>
    public async Task<string?> GetRecordedEnvironmentAsync(CancellationToken cancellationToken = default)
    {
        // JournalExistsAsync can throw the legacy-journal error, so even this read refuses a
        // database that only has the old journal.
        return await JournalExistsAsync(cancellationToken).ConfigureAwait(false)
            ? await provider.StateStore.GetMetaAsync(session, Schema, EnvironmentMetaKey, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>The dependency plan for this environment, without changing anything.</summary>
    public async Task<IReadOnlyList<ResourceAction>> PlanResourcesAsync(CancellationToken cancellationToken = default)
    {
        // A provider without resource support yields an empty plan rather than an error.
        return provider.Resources == null
            ? Array.Empty<ResourceAction>()
            : await provider.Resources.PlanAsync(session, environment, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Provisions the environment's declared resources, in dependency order.
    /// Change-created resources are reported, never touched.
    /// </summary>
    public async Task<IReadOnlyList<ResourceAction>> ProvisionAsync(bool dryRun, bool allowDestructive,
        CancellationToken cancellationToken = default)
    {
        await using var lockHandle = await AcquireLockAsync(dryRun, cancellationToken).ConfigureAwait(false);
        // A dry run neither creates the journal nor records the environment, so it leaves the
        // database untouched.
        if (!dryRun)
        {
            await EnsureJournalAsync(cancellationToken).ConfigureAwait(false);
            await ClaimEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        }

        // Unlike a deploy, provisioning passes the caller's allowDestructive through.
        return await ProvisionCoreAsync(dryRun, allowDestructive, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>What is deployed, what is pending, and what has drifted.</summary>
    public async Task<StatusReport> StatusAsync(CancellationToken cancellationToken = default)
    {
        // With no journal yet, every change in the plan is reported as pending.
        var applied = await JournalExistsAsync(cancellationToken).ConfigureAwait(false)
            ? await provider.StateStore.GetAppliedChangesAsync(session, Schema, cancellationToken).ConfigureAwait(false)
            : Array.Empty<AppliedChange>();
        return StatusReport.Build(project, applied);
    }

    /// <summary>Runs the provider's lint over every script of every change in the plan.</summary>
    public IReadOnlyList<(string Change, string Kind, LintDiagnostic Diagnostic)> Lint()
    {
        // Lints the raw scripts as written; LintOrThrow, used by deploy, lints the rendered text
        // instead.
        var issues = new List<(string, string, LintDiagnostic)>();
        foreach (var change in project.Changes)
        {
            foreach (var (kind, script) in ScriptsOf(change))
            {
                foreach (var diagnostic in provider.Linter.Lint(script, new LintContext(change.Name, kind, change.Plan.Flags)))
                {
                    issues.Add((change.Name, kind, diagnostic));
                }
            }
        }

        return issues;
    }

    /// <summary>Deploys pending changes, re-runs changed repeatables, and records both.</summary>
    public async Task<DeployResult> DeployAsync(DeployOptions options, CancellationToken cancellationToken = default)
    {
        // Project problems and the target are checked before the lock is taken, so an invalid
        // request never waits on the lock.
        EnsureProjectIsValid();

        // Without options.To, the target is the last change, so every pending change is eligible.
        var targetIndex = project.Changes.Count - 1;
        if (options.To != null)
        {
            targetIndex = ResolveTarget(options.To);
        }

        await using var lockHandle = await AcquireLockAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        if (!options.DryRun)
        {
            await EnsureJournalAsync(cancellationToken).ConfigureAwait(false);
            await ClaimEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A dry run only reads the recorded environment; it does not claim an unrecorded
            // database.
            await CheckEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        }

        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        // An applied change whose working copy was edited blocks the whole deploy, including
        // changes that are not involved.
        ThrowOnMismatch(status);

        // OnlyRepeatables empties the change list, so only repeatables and the fingerprint can be
        // touched.
        var pending = options.OnlyRepeatables
            ? new List<ChangeStatus>()
            : status.Changes.Where(c => c.State == ChangeState.Pending && c.PlanIndex <= targetIndex).ToList();

        // Highest plan index already applied, or -1 when nothing is. Example: applied indices 0, 1
        // and 3 with pending 2 and 4 give 3, so change 2 is out of order and change 4 is not.
        var maxAppliedIndex = status.Changes.Where(c => c.State != ChangeState.Pending).Select(c => c.PlanIndex).DefaultIfEmpty(-1).Max();
        var outOfOrder = pending.Where(p => p.PlanIndex < maxAppliedIndex)
            .Select(p => p.Change.Name).ToHashSet(StringComparer.Ordinal);

        // The ordering from the deploy options takes precedence over the environment's setting.
        var ordering = options.Ordering ?? environment.Ordering;
        if (outOfOrder.Count > 0)
        {
            // Strict ordering refuses before anything runs; dependency ordering carries on and
            // marks those rows as applied out of order.
            if (ordering == OrderingPolicy.Strict)
            {
                throw new MigrationException(
                    $"Changes {string.Join(", ", outOfOrder.Select(n => "'" + n + "'"))} come before changes already deployed to this database. " +
                    $"This profile uses strict ordering; revert the later changes first or deploy with ordering 'dependency'.");
            }

            log.Warn($"Deploying out of plan order (dependency ordering): {string.Join(", ", outOfOrder)}. " +
                     $"This database will not be certified against the plan head.");
        }

        // Linting happens before provisioning, so a lint error stops the deploy before any
        // resource is applied.
        LintOrThrow(pending.Select(p => p.Change));
        // Deploy never applies destructive resource actions; it only warns about them.
        await ProvisionCoreAsync(options.DryRun, false, cancellationToken).ConfigureAwait(false);

        var deployed = new List<string>();
        // The chain starts from the database's current head, so each new chain id is derived from
        // the row deployed just before it.
        var parentChainId = status.DatabaseHeadChainId;
        foreach (var pendingChange in pending)
        {
            var change = pendingChange.Change;
            if (options.DryRun)
            {
                log.Info($"would deploy {change.Name}" + (outOfOrder.Contains(change.Name) ? " (out of order)" : string.Empty));
                deployed.Add(change.Name);
                continue;
            }

            // Each change's chain id depends on its parent's, so a later change can only be
            // computed after the earlier one in this loop.
            var chainId = MigrationChange.ComputeChainId(provider.Id, change.Name, change.ScriptHash, parentChainId);
            await DeployChangeAsync(change, chainId, outOfOrder.Contains(change.Name), cancellationToken).ConfigureAwait(false);
            parentChainId = chainId;
            deployed.Add(change.Name);
        }

        // Repeatables run after all changes, because they are applied against the schema those
        // changes produce.
        var repeatables = options.SkipRepeatables
            ? Array.Empty<string>()
            : await DeployRepeatablesAsync(options.DryRun, cancellationToken).ConfigureAwait(false);

        // A deploy can be a no-op but still behind on fingerprints: a new
        // destination that already holds the tables, or a database certified
        // before drift detection. Catch that up without waiting for a schema
        // change.
        if (!options.DryRun
            && (deployed.Count > 0 || repeatables.Count > 0
                || await SnapshotMissingAsync(cancellationToken).ConfigureAwait(false)))
        {
            await CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
        }

        return new DeployResult(deployed, repeatables, options.DryRun);
    }

    /// <summary>Reverts applied changes in reverse order, stopping at the target when given.</summary>
    public async Task<RevertResult> RevertAsync(RevertOptions options, CancellationToken cancellationToken = default)
    {
        // This guard runs before the lock or any database read, so a forbidden revert never
        // touches the database.
        if (!environment.AllowRevert)
        {
            throw new MigrationException($"Environment '{environment.Name}' does not allow revert (allowRevert: false); fix forward instead.");
        }

        await using var lockHandle = await AcquireLockAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        // Revert only checks the recorded environment and never claims it.
        await CheckEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);

        var applied = status.Applied.ToList();
        // Named repeatables go back to their previous definition; no change is reverted.
        if (options.Repeatables.Count > 0)
        {
            // When repeatables are named, only they are restored, and the options for changes are
            // ignored.
            var restored = await RevertRepeatablesAsync(options.Repeatables, options.DryRun, options.Quiet, cancellationToken).ConfigureAwait(false);
            if (!options.DryRun && restored.Count > 0) await CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
            return new RevertResult([], options.DryRun) { Repeatables = restored };
        }

        // Last reverts the newest N applied rows. Example: five applied and Last = 2 skips three
        // and keeps the last two; Last = 9 skips none and reverts all five.
        if (options.Last is { } last)
            applied = applied.Skip(Math.Max(0, applied.Count - last)).ToList();
        else if (!options.All)
        {
            // A target change or tag stays applied; only rows with a higher sequence are reverted.
            var target = ResolveTarget(options.To!);
            var name = project.Changes.ElementAt(target).Name;
            var keep = applied.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.Ordinal));
            if (keep == null)
            {
                throw new MigrationException($"'{options.To}' is not applied to this database; nothing to revert to.");
            }

            applied = applied.Where(a => a.Sequence > keep.Sequence).ToList();
        }

        // The check covers the whole selection before any script runs, so one missing revert.sql
        // blocks the entire revert.
        var unrevertible = applied.Where(a => a.RevertScript == null).Select(a => a.Name).ToList();
        if (unrevertible.Count > 0)
        {
            throw new MigrationException($"These changes have no revert.sql: {string.Join(", ", unrevertible)}.");
        }

        // A revert script that renders differently now than at deploy would undo something else, so
        // it is refused unless drift is allowed; as in verify, a null render is no difference.
        var drifted = options.DryRun || options.AllowVariableDrift ? [] : applied.Where(a => a.RenderedRevertHash != null
            && RenderedHash(a.Name, a.ScriptHash, ("revert", a.RevertScript)) is { } rendered
            && !string.Equals(rendered, a.RenderedRevertHash, StringComparison.Ordinal)).Select(a => a.Name).ToList();
        if (drifted.Count > 0)
        {
            throw new MigrationException($"These changes' revert.sql renders differently now than when deployed (variable values changed): "
                + $"{string.Join(", ", drifted)}. Use --allow-variable-drift to revert anyway.");
        }

        // Repeatables are restored before the changes are reverted, so their previous definitions
        // run against the schema those changes still provide.
        var repeatables = options.SkipRepeatables
            ? Array.Empty<string>()
            : await RevertRepeatablesAsync(names: null, options.DryRun, quiet: options.Quiet, cancellationToken).ConfigureAwait(false);

        var reverted = new List<string>();
        // Newest first, so each revert runs against the schema its own deploy left behind.
        foreach (var row in ((IEnumerable<AppliedChange>)applied).Reverse())
        {
            if (options.DryRun)
            {
                if (!options.Quiet) log.Info("would revert " + row.Name);
                reverted.Add(row.Name);
                continue;
            }

            await RevertChangeAsync(row, cancellationToken).ConfigureAwait(false);
            reverted.Add(row.Name);
        }

        // A fresh fingerprint is taken only when something was actually undone, so a later verify
        // compares against the reverted schema.
        if (!options.DryRun && (reverted.Count > 0 || repeatables.Count > 0))
        {
            await CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
        }

        return new RevertResult(reverted, options.DryRun) { Repeatables = repeatables };
    }

    /// <summary>Checks that the database matches the working copy: edits, orphans, drift, and verify.sql.</summary>
    public async Task<VerifyResult> VerifyAsync(CancellationToken cancellationToken = default)
    {
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        var problems = new List<string>();

        foreach (var changed in status.Mismatched)
        {
            // Only mismatched rows are listed here, and they have an applied row, which is why the
            // stored hash can be dereferenced.
            problems.Add($"{changed.Change.Name}: deployed hash {Short(changed.Applied.ScriptHash!)} != working copy {Short(changed.Change.ScriptHash)}.");
        }

        foreach (var orphan in status.Orphans)
        {
            problems.Add($"{orphan.Name}: deployed but not in the plan.");
        }

        // A change edited since deploy is still applied=true by hash, so its
        // *bindings* are checked too: the preprocessor renders against what is
        // in effect right now, and a variable that no longer resolves (or is no
        // longer supplied for this environment) is caught here.
        foreach (var applied in status.Applied.Where(a => a.RenderedHash != null))
        {
            try
            {
                var rendered = RenderedHash(applied.Name, applied.ScriptHash, ("deploy", applied.DeployScript),
                    ("verify", applied.VerifyScript));
                // A null render means a volatile variable is used, which can never render the same
                // twice, so it is not counted as a difference.
                if (rendered != null && !string.Equals(rendered, applied.RenderedHash, StringComparison.Ordinal))
                {
                    problems.Add($"{applied.Name}: renders differently now than when deployed to this environment " +
                        "(variable values changed).");
                }
            }
            catch (MigrationException ex)
            {
                problems.Add($"{applied.Name}: {ex.Message}");
            }
        }

        string? recorded = null;
        string? live = null;
        // A database with no applied changes has no fingerprint to compare, so drift is not
        // checked there.
        if (provider.Capabilities.SupportsSchemaFingerprint && status.Applied.Count > 0)
        {
            var latest = await provider.StateStore.GetLatestSchemaSnapshotAsync(session, Schema, cancellationToken).ConfigureAwait(false);
            recorded = latest?.Fingerprint;
            var dump = await provider.Schema.CaptureAsync(session, Schema, cancellationToken).ConfigureAwait(false);
            // The live value is hashed the same way CaptureSnapshotCoreAsync hashes the dump it
            // stores, so equal schemas give equal strings.
            live = ContentHasher.Hash(dump);
            if (recorded == null)
            {
                log.Warn("no schema fingerprint is recorded for this database, so drift cannot be checked; 'trek deploy' records one.");
            }
            else if (!string.Equals(recorded, live, StringComparison.Ordinal))
            {
                // A fingerprint taken before a provider's snapshot format
                // changed takes a new hash of the same schema, so the mismatch
                // is a format change, not drift.
                if (await RecordedWithOtherSchemaFormatAsync(cancellationToken).ConfigureAwait(false))
                {
                    log.Warn("the recorded schema fingerprint was taken by an older version of trek whose "
                        + "fingerprint format differs, so drift cannot be checked; the next deploy records a new one.");
                }
                else
                {
                    problems.Add($"schema drift: live fingerprint {Short(live)} != recorded {Short(recorded)}. Something changed the schema outside trek.");
                }
            }
        }

        foreach (var row in status.Applied.Where(a => a.VerifyScript != null))
        {
            try
            {
                // Each verify script runs in its own transaction, and the finally block rolls it
                // back, so verify leaves no writes behind.
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                await RunScriptAsync(row.Name, "verify", row.VerifyScript!, cancellationToken).ConfigureAwait(false);
            }
            catch (MigrationException ex)
            {
                // RunScriptAsync wraps parser and batch failures into MigrationException, so a
                // failing verify becomes a reported problem and the loop moves on to the next row.
                problems.Add(ex.Message);
            }
            finally
            {
                if (session.InTransaction)
                {
                    await session.RollbackAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        return new VerifyResult(status, recorded, live, problems);
    }

    /// <summary>
    /// Re-records the stored script for changes whose working copy was edited after
    /// they were deployed. The hash, defined as immutable in the changes table, is
    /// overwritten: this is the only sanctioned history rewrite, so every repair is
    /// journalled. For genuine fixes - a broken revert, a missing verify, a comment.
    /// </summary>
    public async Task<RepairResult> RepairAsync(RepairOptions options, CancellationToken cancellationToken = default)
    {
        // Exactly one of the two forms is allowed: names with All, or neither, is refused.
        if ((options.Names.Count > 0) == options.All)
        {
            throw new MigrationException("Name the changes to repair, or pass --all to repair every edited change.");
        }

        await using var lockHandle = await AcquireLockAsync(options.DryRun, cancellationToken).ConfigureAwait(false);
        await CheckEnvironmentAsync(cancellationToken).ConfigureAwait(false);

        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by plan change name; orphans are not in this map, which the lookup below uses to
        // tell an orphan from an unknown name.
        var byName = status.Changes.ToDictionary(c => c.Change.Name, StringComparer.Ordinal);

        var targets = new List<ChangeStatus>();
        if (options.All)
        {
            targets.AddRange(status.Mismatched);
        }
        else
        {
            foreach (var name in options.Names.Distinct(StringComparer.Ordinal))
            {
                if (!byName.TryGetValue(name, out var target))
                {
                    throw new MigrationException(status.Orphans.Any(o => o.Name == name)
                        ? $"'{name}' is deployed but no longer in the plan; there is no working copy to repair it from."
                        : $"'{name}' is not a change in the plan.");
                }

                if (target.State == ChangeState.Pending)
                {
                    throw new MigrationException($"'{name}' is not deployed to this database; there is nothing to repair.");
                }

                // An Applied state means the stored hash already equals the working copy, so the
                // name is skipped with a message rather than an error.
                if (target.State == ChangeState.Applied)
                {
                    log.Info($"{name} already matches the working copy.");
                    continue;
                }

                targets.Add(target);
            }
        }

        var repairedChanges = targets.Select(t => new RepairedChange(t.Change.Name, DifferingScripts(t.Change, t.Applied!))).ToList();
        // A dry run, or nothing to repair, returns the list of differing scripts without opening a
        // transaction.
        if (options.DryRun || repairedChanges.Count == 0)
        {
            return new RepairResult(repairedChanges, options.DryRun);
        }

        var working = targets.ToDictionary(t => t.Change.Name, t => t.Change, StringComparer.Ordinal);
        // All row updates and repair events share one transaction, so a failure leaves the journal
        // as it was.
        await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? parent = null;
            // Every applied row is walked in journal order, not just the repaired ones, because a
            // changed hash changes that row's chain id and therefore every chain id after it.
            foreach (var row in status.Applied)
            {
                var updated = row;
                if (working.TryGetValue(row.Name, out var change))
                {
                    // Only the script, hash, flag and rendered-hash fields are taken from the
                    // working copy; the row's deploy time, author, duration and out-of-order mark
                    // stay as they were.
                    var fromWorkingCopy = NewApplied(change, row.ChainId, row.DurationMs, row.AppliedOutOfOrder);
                    updated = row with
                    {
                        ScriptHash = fromWorkingCopy.ScriptHash,
                        DeployScript = fromWorkingCopy.DeployScript,
                        RevertScript = fromWorkingCopy.RevertScript,
                        VerifyScript = fromWorkingCopy.VerifyScript,
                        Flags = fromWorkingCopy.Flags,
                        RenderedHash = fromWorkingCopy.RenderedHash,
                        RenderedRevertHash = fromWorkingCopy.RenderedRevertHash,
                    };
                }

                updated = updated with
                {
                    ChainId = MigrationChange.ComputeChainId(provider.Id, updated.Name, updated.ScriptHash, parent),
                };
                parent = updated.ChainId;

                // Rows whose content and chain id are both unchanged are not written.
                if (!updated.Equals(row))
                {
                    await provider.StateStore.UpdateChangeAsync(session, Schema, updated, cancellationToken).ConfigureAwait(false);
                }
            }

            foreach (var repaired in repairedChanges)
            {
                // The event message keeps the shortened hash from before the repair, so the
                // journal still shows what was replaced.
                var before = byName[repaired.Name].Applied!;
                var message = $"repaired {string.Join(", ", repaired.Scripts)} (was {Short(before.ScriptHash!)})"
                    + (options.Reason == null ? string.Empty : $": {options.Reason}");
                await AppendEventAsync(MigrationEventKind.Repair, repaired.Name, working[repaired.Name].ScriptHash, null, message, cancellationToken).ConfigureAwait(false);
                log.Success($"repaired {repaired.Name} ({string.Join(", ", repaired.Scripts)})");
            }

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            if (session.InTransaction)
            {
                await session.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }

            throw;
        }

        return new RepairResult(repairedChanges, options.DryRun);
    }

    /// <summary>The scripts whose text differs between a working copy and the stored copy, by file name.</summary>
    internal static IReadOnlyList<string> DifferingScripts(MigrationChange change, AppliedChange row)
    {
        var scripts = new List<string>();
        if (!string.Equals(change.DeployScript, row.DeployScript, StringComparison.Ordinal))
        {
            scripts.Add("deploy.sql");
        }

        if (!string.Equals(change.RevertScript, row.RevertScript, StringComparison.Ordinal))
        {
            scripts.Add("revert.sql");
        }

        if (!string.Equals(change.VerifyScript, row.VerifyScript, StringComparison.Ordinal))
        {
            scripts.Add("verify.sql");
        }

        // When no script text differs, the hash mismatch must come from the plan line, so it is
        // reported; differing flags also add it. Example: an edited revert.sql with the same flags
        // gives only "revert.sql".
        return scripts.Count == 0 || change.Plan.Flags != (ChangeFlags)row.Flags
            ? [.. scripts, "plan line"]
            : scripts;
    }

    /// <summary>Records the next pending change as applied without running its scripts.</summary>
    public async Task RecordAppliedAsync(string name, string? reason, CancellationToken cancellationToken = default)
    {
        EnsureProjectIsValid();
        await using var lockHandle = await AcquireLockAsync(false, cancellationToken).ConfigureAwait(false);
        await EnsureJournalAsync(cancellationToken).ConfigureAwait(false);
        await ClaimEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        ThrowOnMismatch(status);

        // Only the first pending change can be recorded, so the chain of ids stays contiguous with
        // the database head.
        var change = status.Pending.FirstOrDefault();
        if (change == null || !string.Equals(change.Change.Name, name, StringComparison.Ordinal))
        {
            throw new MigrationException($"'{name}' is not the next pending change in this database; deploy the changes before it first.");
        }

        var chainId = MigrationChange.ComputeChainId(provider.Id, change.Change.Name, change.Change.ScriptHash, status.DatabaseHeadChainId);
        await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The row is marked as baselined, and its duration is zero because no script ran.
        await provider.StateStore.InsertChangeAsync(session, Schema,
            NewApplied(change.Change, chainId, 0, false) with { Baselined = true }, cancellationToken).ConfigureAwait(false);
        await AppendEventAsync(MigrationEventKind.Baseline, name, change.Change.ScriptHash, chainId, reason, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);

        // The fingerprint is taken after the commit, so a capture failure cannot undo the recorded
        // row.
        await CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Captures the provider's schema fingerprint for this environment.</summary>
    public Task<string> CaptureSchemaAsync(CancellationToken cancellationToken = default)
    {
        if (!provider.Capabilities.SupportsSchemaFingerprint)
        {
            throw new MigrationException($"{provider.DisplayName} does not support schema fingerprints.");
        }

        // Returns the raw dump; callers that need the fingerprint hash it themselves.
        return provider.Schema.CaptureAsync(session, Schema, cancellationToken);
    }

    /// <summary>
    /// Whether this database's fingerprint was recorded under a different format
    /// of the provider's schema snapshot. Such a fingerprint is not comparable
    /// with a fresh capture, so a mismatch is not drift; the next capture
    /// replaces it.
    /// </summary>
    public async Task<bool> RecordedWithOtherSchemaFormatAsync(CancellationToken cancellationToken = default)
    {
        var recorded = await provider.StateStore
            .GetMetaAsync(session, Schema, SchemaFormatMetaKey, cancellationToken).ConfigureAwait(false);
        // A database with no recorded format is treated as format "1". Example: recorded null with
        // FormatVersion 2 returns true, so a mismatch is reported as a format change rather than
        // drift.
        return (recorded ?? "1") != provider.Schema.FormatVersion.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The schema fingerprint recorded by the last deploy, or null when the database has none.</summary>
    public async Task<SchemaSnapshot?> GetRecordedSchemaAsync(CancellationToken cancellationToken = default)
    {
        return await JournalExistsAsync(cancellationToken).ConfigureAwait(false)
            ? await provider.StateStore.GetLatestSchemaSnapshotAsync(session, Schema, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>Records the plan, up to and including a change, as already applied, without running any script.</summary>
    public async Task<IReadOnlyList<string>> BaselineAsync(string? to, CancellationToken cancellationToken = default)
    {
        // The target index is resolved before the lock, so an unknown target fails without
        // touching the database.
        EnsureProjectIsValid();
        var targetIndex = to == null ? project.Changes.Count - 1 : ResolveTarget(to);

        await using var lockHandle = await AcquireLockAsync(false, cancellationToken).ConfigureAwait(false);
        await EnsureJournalAsync(cancellationToken).ConfigureAwait(false);
        await ClaimEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        // Baseline refuses any database that already has applied rows, so it cannot splice into an
        // existing chain.
        if (status.Applied.Count > 0)
        {
            throw new MigrationException("Baseline is only allowed on a database with no deployed changes.");
        }

        string? parent = null;
        var recorded = new List<string>();
        // Changes from the first up to and including the target are recorded, each in its own
        // transaction, and the chain id starts from no parent.
        foreach (var change in project.Changes.Take(targetIndex + 1))
        {
            var chainId = MigrationChange.ComputeChainId(provider.Id, change.Name, change.ScriptHash, parent);
            await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await provider.StateStore.InsertChangeAsync(session, Schema,
                NewApplied(change, chainId, 0, false) with { Baselined = true }, cancellationToken).ConfigureAwait(false);
            await AppendEventAsync(MigrationEventKind.Baseline, change.Name, change.ScriptHash, chainId, null, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            parent = chainId;
            recorded.Add(change.Name);
        }

        await CaptureSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return recorded;
    }

    /// <summary>
    /// Records repeatable scripts as applied without running them, for a database
    /// that already matches the working copy (restored, or built by another tool).
    /// </summary>
    public async Task<IReadOnlyList<string>> BaselineRepeatablesAsync(IReadOnlyCollection<string> names,
        CancellationToken cancellationToken = default)
    {
        // Names that are not repeatables in the project are ignored, and an empty match returns
        // before the lock is taken.
        var scripts = project.Repeatables.Where(r => names.Contains(r.Name)).ToList();
        if (scripts.Count == 0)
        {
            return Array.Empty<string>();
        }

        await using var lockHandle = await AcquireLockAsync(false, cancellationToken).ConfigureAwait(false);
        await EnsureJournalAsync(cancellationToken).ConfigureAwait(false);
        await ClaimEnvironmentAsync(cancellationToken).ConfigureAwait(false);
        var existing = (await provider.StateStore.GetRepeatablesAsync(session, Schema, cancellationToken).ConfigureAwait(false))
            .Select(r => r.Name).ToHashSet(StringComparer.Ordinal);

        var recorded = new List<string>();
        // Repeatables already in the journal are left alone, so running this twice records nothing
        // new.
        foreach (var script in scripts.Where(s => !existing.Contains(s.Name)))
        {
            await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // No previous hash or script is stored, so a repeatable baselined here cannot be
            // restored by a repeatable revert.
            await provider.StateStore.UpsertRepeatableAsync(session, Schema, new AppliedRepeatable
            {
                Name = script.Name,
                Hash = script.Hash,
                Script = script.Script,
                AppliedAtUtc = DateTimeOffset.UtcNow,
                AppliedBy = actor.User,
            }, cancellationToken).ConfigureAwait(false);
            await AppendEventAsync(MigrationEventKind.Baseline, script.Name, script.Hash, null, "repeatable", cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            recorded.Add(script.Name);
        }

        return recorded;
    }

    /// <summary>The most recent journal events, newest first.</summary>
    public async Task<IReadOnlyList<MigrationEvent>> LogAsync(int limit, CancellationToken cancellationToken = default)
    {
        // With no journal there are no events, and the result is an empty list.
        return await JournalExistsAsync(cancellationToken).ConfigureAwait(false)
            ? await provider.StateStore.GetEventsAsync(session, Schema, limit, cancellationToken).ConfigureAwait(false)
            : Array.Empty<MigrationEvent>();
    }

    /// <summary>Renders the pending changes up to a change or tag as a script, without running it or touching the journal.</summary>
    public async Task<string> GenerateScriptAsync(string? to, CancellationToken cancellationToken = default)
    {
        // Script generation takes no lock and writes nothing; it still refuses when applied
        // changes were edited, as deploy does.
        EnsureProjectIsValid();
        var targetIndex = to == null ? project.Changes.Count - 1 : ResolveTarget(to);
        var status = await StatusAsync(cancellationToken).ConfigureAwait(false);
        ThrowOnMismatch(status);

        var builder = new StringBuilder();
        builder.AppendLine(provider.FormatComment($"Lanrafen Trek {actor.ToolVersion} - generated {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss}Z for {session.Description}"));
        builder.AppendLine(provider.FormatComment("Review script only: running it does not record changes in the trek journal. Use 'trek deploy' or 'trek baseline' afterwards."));

        foreach (var change in status.Changes.Where(c => c.State == ChangeState.Pending && c.PlanIndex <= targetIndex))
        {
            builder.AppendLine();
            builder.AppendLine(provider.FormatComment($"---- {change.Change.Name}  hash {change.Change.ScriptHash}"));
            // Each change is rendered and then split exactly as RunScriptAsync would, and each
            // batch is followed by the provider's batch separator.
            foreach (var batch in provider.Parser.Split(Render(change.Change.Name, "deploy", change.Change.DeployScript, change.Change.ScriptHash).Text, ScriptVariables))
            {
                builder.AppendLine(batch.Text.TrimEnd());
                builder.AppendLine(provider.FormatBatchSeparator());
            }
        }

        return builder.ToString();
    }

    // Variables the parser can as well expand in a change's own scripts:
    // everything the preprocessor itself can resolve without a change's name,
    // its scripts or the command line.
    public IReadOnlyDictionary<string, string> ScriptVariables =>
        scriptVariables ?? (scriptVariables = BuildScriptVariables());

    /// <summary>
    /// Variables are resolved with no change context, because the result is shared by every script.
    /// </summary>
    private Dictionary<string, string> BuildScriptVariables()
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Volatile variables and the change built-ins are left out, because these values
        // are resolved once, with no change context, and shared by every script.
        foreach (var variable in Preprocessor.Describe()
                     .Where(v => !v.Volatile && !ScriptPreprocessor.IsChangeVariable(v.Name)))
        {
            try
            {
                // Resolve is called with no change, so a variable that depends on a change would
                // fail; such variables are already filtered out above.
                variables[variable.Name] = Preprocessor.Resolve(variable.Name, null);
            }
            catch (MigrationException)
            {
                // A project-defaults variable that needs the environment to
                // resolve; the parser then fails where it is used.
            }
        }

        return variables;
    }

    private ScriptPreprocessor CreatePreprocessor()
    {
        // Host and port are passed as null when the endpoint cannot be resolved.
        var endpoint = SafeEndpoint();
        var builtIns = ScriptPreprocessor.BuiltIns(
            environment.Name, environment.Description, provider.ResolveDatabaseName(environment),
            endpoint?.Host, endpoint?.Port, provider.Id, actor.ToolVersion, environment.StateSchema,
            project.HeadChainId, actor.User, actor.Host, runStartedUtc, runId);

        // A config variable with the same name as a command-line variable is dropped, so the
        // command-line value is the only one left for it.
        var userSupplied = environment.Variables
            .Select(kv => new VariableInfo(kv.Key, kv.Value, VariableSource.Config, null, false))
            .Where(v => !commandLineVariables.ContainsKey(v.Name))
            .Concat(commandLineVariables.Select(kv => new VariableInfo(kv.Key, kv.Value, VariableSource.CommandLine, null, false)));

        return new ScriptPreprocessor(builtIns, userSupplied, Preprocessing);
    }

    private Endpoint? SafeEndpoint()
    {
        try
        {
            // With neither a host nor a connection string, there is nothing to resolve, and null
            // is returned without asking the provider.
            return environment.Host == null && environment.ConnectionString == null
                ? null
                : provider.ResolveEndpoint(environment);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private async Task DeployChangeAsync(MigrationChange change, string chainId, bool outOfOrder, CancellationToken cancellationToken)
    {
        // The change runs in a single transaction only when the provider supports transactional
        // DDL and the plan line does not opt out with NoTransaction.
        var useTransaction = provider.Capabilities.TransactionalDdl &&
                             !change.Plan.Flags.HasFlag(ChangeFlags.NoTransaction);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        log.Info("deploying " + change.Name);
        try
        {
            if (useTransaction)
            {
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            }

            // The verify script runs in the same transaction as deploy, so when useTransaction is
            // set, a failing verify undoes the deploy too.
            await RunScriptAsync(change.Name, "deploy", change.DeployScript, cancellationToken).ConfigureAwait(false);
            if (change.VerifyScript != null)
            {
                await RunScriptAsync(change.Name, "verify", change.VerifyScript, cancellationToken).ConfigureAwait(false);
            }

            // Without a transaction for the scripts, one is opened now so that the journal row and
            // the deploy event are still committed together.
            if (!useTransaction)
            {
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            }

            await provider.StateStore.InsertChangeAsync(session, Schema,
                NewApplied(change, chainId, stopwatch.ElapsedMilliseconds, outOfOrder), cancellationToken).ConfigureAwait(false);
            await AppendEventAsync(MigrationEventKind.Deploy, change.Name, change.ScriptHash, chainId,
                outOfOrder ? "out of order" : null, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here, so a cancelled deploy records no Fail event.
            await FailAsync(change.Name, change.ScriptHash, ex, useTransaction, cancellationToken).ConfigureAwait(false);
            throw;
        }

        log.Success($"deployed {change.Name} ({stopwatch.ElapsedMilliseconds} ms)");
    }

    // A failed batch rolls back its own transaction when there is one, but a
    // script with NoTransaction (or a provider without transactional DDL) can
    // have applied some statements before failing. Keep a record of the failure
    // - the journal is the only place that can say what happened - and give the
    // next attempt every reason to run from a known state.
    private async Task FailAsync(string name, string? hash, Exception ex, bool wasTransactional,
        CancellationToken cancellationToken)
    {
        // Any open transaction is rolled back first, so the Fail event is written outside it and
        // survives.
        if (session.InTransaction)
        {
            await session.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!wasTransactional)
        {
            log.Warn(name + " ran without a transaction; the database may be partially changed. " +
                "Fix the script so it can be re-run safely.");
        }

        // A failure to record the event is only logged, so the original exception is the one the
        // caller sees.
        try
        {
            await AppendEventAsync(MigrationEventKind.Fail, name, hash, null, ex.Message, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception journal) when (journal is not OperationCanceledException)
        {
            log.Warn("could not record the failure event: " + journal.Message);
        }
    }

    private async Task RevertChangeAsync(AppliedChange row, CancellationToken cancellationToken)
    {
        // The flags stored at deploy time decide the revert's transaction mode, not the current
        // plan line.
        var useTransaction = provider.Capabilities.TransactionalDdl &&
                             !((ChangeFlags)row.Flags).HasFlag(ChangeFlags.NoTransaction);

        log.Info("reverting " + row.Name);
        try
        {
            if (useTransaction)
            {
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            }

            await RunScriptAsync(row.Name, "revert", row.RevertScript!, cancellationToken).ConfigureAwait(false);
            if (!useTransaction)
            {
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            }

            // Deleting the row together with the Revert event in one commit makes the change
            // pending again.
            await provider.StateStore.DeleteChangeAsync(session, Schema, row.Name, cancellationToken).ConfigureAwait(false);
            await AppendEventAsync(MigrationEventKind.Revert, row.Name, row.ScriptHash, row.ChainId, null, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await FailAsync(row.Name, row.ScriptHash, ex, useTransaction, cancellationToken).ConfigureAwait(false);
            throw;
        }

        log.Success("reverted " + row.Name);
    }

    private async Task<IReadOnlyList<string>> DeployRepeatablesAsync(bool dryRun, CancellationToken cancellationToken)
    {
        if (project.Repeatables.Count == 0)
        {
            return Array.Empty<string>();
        }

        // In a dry run against a database with no journal, the state store is not read and every
        // repeatable counts as new.
        var existing = dryRun && !await JournalExistsAsync(cancellationToken).ConfigureAwait(false)
            ? new Dictionary<string, AppliedRepeatable>()
            : (await provider.StateStore.GetRepeatablesAsync(session, Schema, cancellationToken).ConfigureAwait(false))
                .ToDictionary(r => r.Name, StringComparer.Ordinal);

        var applied = new List<string>();
        foreach (var script in project.Repeatables)
        {
            existing.TryGetValue(script.Name, out var previous);
            // A repeatable is skipped only when the stored hash equals the current one; a new or
            // edited script runs.
            if (previous != null && string.Equals(previous.Hash, script.Hash, StringComparison.Ordinal))
            {
                continue;
            }

            if (dryRun)
            {
                log.Info("would apply repeatable " + script.Name);
                applied.Add(script.Name);
                continue;
            }

            log.Info("applying repeatable " + script.Name);
            try
            {
                // Repeatables always run inside a transaction, whatever the provider's DDL
                // support, which is why FailAsync is told they were transactional.
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                await RunScriptAsync(script.Name, "repeatable", script.Script, cancellationToken).ConfigureAwait(false);
                // The replaced hash and script are kept as the previous values, which lets one
                // repeatable revert go back exactly one step.
                await provider.StateStore.UpsertRepeatableAsync(session, Schema, new AppliedRepeatable
                {
                    Name = script.Name,
                    Hash = script.Hash,
                    Script = script.Script,
                    PreviousHash = previous?.Hash,
                    PreviousScript = previous?.Script,
                    AppliedAtUtc = DateTimeOffset.UtcNow,
                    AppliedBy = actor.User,
                }, cancellationToken).ConfigureAwait(false);
                await AppendEventAsync(MigrationEventKind.Repeatable, script.Name, script.Hash, null, null, cancellationToken).ConfigureAwait(false);
                await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await FailAsync(script.Name, script.Hash, ex, wasTransactional: true, cancellationToken).ConfigureAwait(false);
                throw;
            }

            applied.Add(script.Name);
        }

        return applied;
    }

    private async Task<IReadOnlyList<string>> RevertRepeatablesAsync(IReadOnlyList<string>? names,
        bool dryRun, bool quiet, CancellationToken cancellationToken)
    {
        var applied = await provider.StateStore.GetRepeatablesAsync(session, Schema, cancellationToken).ConfigureAwait(false);
        // Only repeatables with a stored previous script can be restored; a null name list selects
        // all of them.
        var targets = applied.Where(a => a.PreviousScript != null &&
            (names == null || names.Contains(a.Name, StringComparer.Ordinal))).ToList();

        var reverted = new List<string>();
        foreach (var row in targets)
        {
            if (dryRun)
            {
                if (!quiet)
                {
                    log.Info("would revert repeatable " + row.Name);
                }

                reverted.Add(row.Name);
                continue;
            }

            log.Info("reverting repeatable " + row.Name);
            try
            {
                await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                await RunScriptAsync(row.Name, "repeatable-revert", row.PreviousScript!, cancellationToken).ConfigureAwait(false);
                // The restored row stores no previous script, so a second revert finds nothing to
                // restore for it.
                await provider.StateStore.UpsertRepeatableAsync(session, Schema, new AppliedRepeatable
                {
                    Name = row.Name,
                    Hash = row.PreviousHash!,
                    Script = row.PreviousScript,
                    AppliedAtUtc = DateTimeOffset.UtcNow,
                    AppliedBy = actor.User,
                }, cancellationToken).ConfigureAwait(false);
                await AppendEventAsync(MigrationEventKind.Repeatable, row.Name, row.PreviousHash, null, "reverted", cancellationToken).ConfigureAwait(false);
                await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await FailAsync(row.Name, row.PreviousHash, ex, wasTransactional: true, cancellationToken).ConfigureAwait(false);
                throw;
            }

            reverted.Add(row.Name);
        }

        return reverted;
    }

    private async Task RunScriptAsync(string name, string kind, string script, CancellationToken cancellationToken)
    {
        // The preprocessor runs first, so it sees the whole script: a
        // repeatable block header must survive to where the parser can see it.
        var text = Render(name, kind, script, project.Find(name)?.ScriptHash).Text;

        IReadOnlyList<ScriptBatch> batches;
        try
        {
            batches = provider.Parser.Split(text, ScriptVariables);
        }
        catch (MigrationException ex)
        {
            // Parser errors are rethrown with the script's name and kind so the caller can tell
            // which file failed.
            throw new MigrationException($"{name} ({kind}): {ex.Message}", ex);
        }

        foreach (var batch in batches)
        {
            // A batch runs RepeatCount times, so a count of zero means it is not executed at all.
            for (var i = 0; i < batch.RepeatCount; i++)
            {
                try
                {
                    await session.ExecuteBatchAsync(batch, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not MigrationException)
                {
                    throw new MigrationException(
                        $"{name} ({kind}) failed in the batch starting at line {batch.StartLine}: {ex.Message}", ex);
                }
            }
        }
    }

    // The databases migrated before drift detection: applied changes but no
    // fingerprint to check them against. A no-op deploy backfills one, so
    // upgrading trek improves the safety of deploys that change nothing.
    private async Task<bool> SnapshotMissingAsync(CancellationToken cancellationToken)
    {
        // The cheaper checks come first, and the chain stops at the first false, so the state
        // store is not read for providers without fingerprints.
        return provider.Capabilities.SupportsSchemaFingerprint
               && await JournalExistsAsync(cancellationToken).ConfigureAwait(false)
               && (await provider.StateStore.GetAppliedChangesAsync(session, Schema, cancellationToken).ConfigureAwait(false)).Count > 0
               && await provider.StateStore.GetLatestSchemaSnapshotAsync(session, Schema, cancellationToken).ConfigureAwait(false) == null;
    }

    // Failure is deliberate and harmless: the change is already recorded and a
    // missing fingerprint only weakens drift detection until the next capture.
    private async Task CaptureSnapshotAsync(CancellationToken cancellationToken)
    {
        if (!provider.Capabilities.SupportsSchemaFingerprint)
        {
            return;
        }

        try
        {
            await CaptureSnapshotCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (session.InTransaction)
            {
                // CancellationToken.None is used so the rollback is not skipped because of the
                // caller's token.
                await session.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            log.Warn("the changes are applied, but the schema fingerprint could not be recorded: "
                + ex.Message.Split('\n')[0]
                + " Drift detection needs it: fix the cause and run 'trek deploy' again, which records it.");
        }
    }

    private async Task CaptureSnapshotCoreAsync(CancellationToken cancellationToken)
    {
        var dump = await provider.Schema.CaptureAsync(session, Schema, cancellationToken).ConfigureAwait(false);
        var applied = await provider.StateStore.GetAppliedChangesAsync(session, Schema, cancellationToken).ConfigureAwait(false);
        // The snapshot is tied to the chain id of the last applied row returned, or null when none
        // are applied.
        var snapshot = new SchemaSnapshot(
            Fingerprint: ContentHasher.Hash(dump),
            Dump: dump,
            CapturedAtUtc: DateTimeOffset.UtcNow,
            HeadChainId: applied.Count == 0 ? null : applied[^1].ChainId);
        await provider.StateStore.InsertSchemaSnapshotAsync(session, Schema, snapshot, cancellationToken).ConfigureAwait(false);
        // The format version is stored each time, so RecordedWithOtherSchemaFormatAsync can tell a
        // later format change from drift.
        await provider.StateStore.SetMetaAsync(session, Schema, SchemaFormatMetaKey,
            provider.Schema.FormatVersion.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        log.Detail("schema fingerprint " + Short(snapshot.Fingerprint));
    }

    private async Task<bool> JournalExistsAsync(CancellationToken cancellationToken)
    {
        if (await provider.StateStore.ExistsAsync(session, Schema, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        // The legacy check only runs when the current journal is missing, and it throws if the old
        // journal exists.
        await ThrowIfLegacyJournalAsync(cancellationToken).ConfigureAwait(false);
        return false;
    }

    private async Task EnsureJournalAsync(CancellationToken cancellationToken)
    {
        // The existence check runs before creating the journal because once the new state schema
        // exists, JournalExistsAsync no longer looks for a legacy journal.
        await JournalExistsAsync(cancellationToken).ConfigureAwait(false);
        await provider.StateStore.EnsureCreatedAsync(session, Schema, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ResourceAction>> ProvisionCoreAsync(bool dryRun, bool allowDestructive,
        CancellationToken cancellationToken)
    {
        if (provider.Resources == null)
        {
            return Array.Empty<ResourceAction>();
        }

        var plan = await provider.Resources.PlanAsync(session, environment, cancellationToken).ConfigureAwait(false);
        // Any conflict aborts before anything is applied, so the plan runs either fully or not at
        // all with respect to conflicts.
        var conflicts = plan.Where(a => a.Kind == ResourceActionKind.Conflict).ToList();
        if (conflicts.Count > 0)
        {
            throw new MigrationException($"Environment '{environment.Name}' resources conflict with the database:\n  " +
                                         string.Join("\n  ", conflicts.Select(c => $"{c.ResourceType} {c.Name}: {c.Description}")));
        }

        // Destructive actions are applied only with allowDestructive; otherwise they are warned
        // about below and left alone.
        var toApply = plan.Where(a => a.Kind == ResourceActionKind.Apply ||
                                      (allowDestructive && a.Kind == ResourceActionKind.Destructive)).ToList();

        foreach (var destructive in plan.Where(a => a.Kind == ResourceActionKind.Destructive && !allowDestructive))
        {
            log.Warn($"{destructive.ResourceType} {destructive.Name}: {destructive.Description} (run 'trek env provision --allow-destructive' when every client can use the new key)");
        }

        foreach (var info in plan.Where(a => a.Kind == ResourceActionKind.Info))
        {
            log.Detail($"{info.ResourceType} {info.Name}: {info.Description}");
        }

        if (toApply.Count == 0)
        {
            return Array.Empty<ResourceAction>();
        }

        if (dryRun)
        {
            foreach (var action in toApply)
            {
                log.Info($"would {action.Description} ({action.ResourceType} {action.Name})");
            }

            // A dry run reports the actions that would run and applies none of them.
            return toApply;
        }

        foreach (var action in toApply)
        {
            log.Info($"{action.Description} ({action.ResourceType} {action.Name})");
            try
            {
                // Actions are applied one at a time, so a failure leaves the earlier ones applied
                // and journalled.
                await provider.Resources.ApplyAsync(session, environment, [action], cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not MigrationException)
            {
                throw new MigrationException($"{action.ResourceType} {action.Name}: {ex.Message}", ex);
            }

            // The event name combines type and name, e.g. a resource type "role" named "app" is
            // recorded as "role:app".
            await AppendEventAsync(MigrationEventKind.Resource, action.ResourceType + ":" + action.Name, null, null,
                action.Description, cancellationToken).ConfigureAwait(false);
        }

        return toApply;
    }

    private async Task ClaimEnvironmentAsync(CancellationToken cancellationToken)
    {
        var recorded = await provider.StateStore.GetMetaAsync(session, Schema, EnvironmentMetaKey, cancellationToken).ConfigureAwait(false);
        // An unrecorded database is claimed; a different recorded name is overwritten only when a
        // mismatch is allowed. A matching name falls through to the check, which then does
        // nothing.
        if (recorded == null || (AllowEnvironmentMismatch && !string.Equals(recorded, environment.Name, StringComparison.Ordinal)))
        {
            if (recorded != null)
            {
                log.Warn($"database was recorded as environment '{recorded}'; re-recording it as '{environment.Name}'.");
            }

            await provider.StateStore.SetMetaAsync(session, Schema, EnvironmentMetaKey, environment.Name, cancellationToken).ConfigureAwait(false);
            return;
        }

        ThrowOnEnvironmentMismatch(recorded);
    }

    private async Task CheckEnvironmentAsync(CancellationToken cancellationToken)
    {
        // Unlike ClaimEnvironmentAsync, this never writes, and allowing a mismatch skips the read
        // altogether.
        if (!AllowEnvironmentMismatch)
        {
            var recorded = await GetRecordedEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            ThrowOnEnvironmentMismatch(recorded);
        }
    }

    private void ThrowOnEnvironmentMismatch(string? recorded)
    {
        // A database with no recorded environment never fails this check.
        if (recorded != null && !string.Equals(recorded, environment.Name, StringComparison.Ordinal))
        {
            throw new MigrationException(
                $"This database belongs to environment '{recorded}', but you are running as '{environment.Name}'. " +
                "Check --env and the connection settings. If the database was intentionally copied (e.g. prod restored into test), pass --claim-environment.");
        }
    }

    private async Task<IAsyncDisposable> AcquireLockAsync(bool dryRun, CancellationToken cancellationToken)
    {
        // A dry run, or a provider without deploy locks, gets a no-op handle, so callers can use
        // the same await using either way.
        if (dryRun || !provider.Capabilities.SupportsDeployLock)
        {
            return NoopDisposable.Instance;
        }

        return await provider.Lock.AcquireAsync(session, Schema,
            TimeSpan.FromSeconds(environment.LockTimeoutSeconds), cancellationToken).ConfigureAwait(false);
    }

    private Task AppendEventAsync(MigrationEventKind kind, string? name, string? hash, string? chainId, string? message,
        CancellationToken cancellationToken)
    {
        // Every event is stamped with the actor, host, tool version and environment name, so the
        // journal shows who ran what where.
        return provider.StateStore.AppendEventAsync(session, Schema, new MigrationEvent
        {
            Kind = kind,
            Name = name,
            ScriptHash = hash,
            ChainId = chainId,
            Message = message,
            AtUtc = DateTimeOffset.UtcNow,
            Actor = actor.User,
            Host = actor.Host,
            ToolVersion = actor.ToolVersion,
            Environment = environment.Name,
        }, cancellationToken);
    }

    private AppliedChange NewApplied(MigrationChange change, string chainId, long durationMs, bool outOfOrder) => new()
    {
        RenderedHash = RenderedHash(change.Name, change.ScriptHash, ("deploy", change.DeployScript),
            ("verify", change.VerifyScript)),
        RenderedRevertHash = RenderedHash(change.Name, change.ScriptHash, ("revert", change.RevertScript)),
        Name = change.Name,
        ScriptHash = change.ScriptHash,
        ChainId = chainId,
        DeployScript = change.DeployScript,
        RevertScript = change.RevertScript,
        VerifyScript = change.VerifyScript,
        Flags = (int)change.Plan.Flags,
        DeployedAtUtc = DateTimeOffset.UtcNow,
        DeployedBy = actor.User,
        Host = actor.Host,
        ToolVersion = actor.ToolVersion,
        DurationMs = durationMs,
        AppliedOutOfOrder = outOfOrder,
    };

    /// <summary>
    /// Hashes the rendered form of each script by kind, so a change of variable values changes the
    /// result even when the source text does not.
    /// </summary>
    private string? RenderedHash(string name, string? scriptHash, params (string Kind, string? Script)[] scripts)
    {
        var parts = new List<(string, string?)>();
        foreach (var (kind, script) in scripts)
        {
            if (script == null)
            {
                // A missing script is still included as a null part, so adding or removing a
                // verify script changes the hash.
                parts.Add((kind, null));
                continue;
            }

            var rendered = Render(name, kind, script, scriptHash);
            if (rendered.UsesVolatile)
            {
                // A script that uses a volatile variable never renders the same twice, so there is
                // no stable hash and the whole result is null.
                return null;
            }

            // When the parser expands text itself, the hash covers the split batches joined by
            // "\n;\n", with each batch's copy data appended.
            parts.Add((kind, provider.Parser.ExpandsText
                ? string.Join("\n;\n", provider.Parser.Split(rendered.Text, ScriptVariables)
                    .Select(b => b.Text + (b.CopyData == null ? string.Empty : "\n" + b.CopyData)))
                : rendered.Text));
        }

        return ContentHasher.HashParts(parts.ToArray());
    }

    private void LintOrThrow(IEnumerable<MigrationChange> changes)
    {
        var errors = new List<string>();
        foreach (var change in changes)
        {
            foreach (var (kind, script) in ScriptsOf(change))
            {
                var rendered = Render(change.Name, kind, script, change.ScriptHash).Text;
                foreach (var diagnostic in provider.Linter.Lint(rendered, new LintContext(change.Name, kind, change.Plan.Flags)))
                {
                    var message = $"{change.Name}/{kind}.sql line {diagnostic.Line}: {diagnostic.Message} [{diagnostic.Code}]";
                    if (diagnostic.Severity == LintSeverity.Error)
                    {
                        errors.Add(message);
                    }
                    else if (diagnostic.Severity == LintSeverity.Warning)
                    {
                        log.Warn(message);
                    }
                }
            }
        }

        if (errors.Count > 0)
        {
            throw new MigrationException("Lint errors:\n  " + string.Join("\n  ", errors));
        }
    }

    private static IEnumerable<(string Kind, string Script)> ScriptsOf(MigrationChange change)
    {
        // Deploy is always yielded; revert and verify only when the change has them.
        yield return ("deploy", change.DeployScript);
        if (change.RevertScript != null)
        {
            yield return ("revert", change.RevertScript);
        }

        if (change.VerifyScript != null)
        {
            yield return ("verify", change.VerifyScript);
        }
    }

    private void EnsureProjectIsValid()
    {
        // Any recorded project problem blocks every operation that calls this check.
        if (project.Problems.Count > 0)
        {
            throw new MigrationException("The project has problems; fix them before deploying:\n  " + string.Join("\n  ", project.Problems));
        }
    }

    private static void ThrowOnMismatch(StatusReport status)
    {
        var mismatched = status.Mismatched.ToList();
        if (mismatched.Count > 0)
        {
            throw new MigrationException(
                $"These changes were edited after they were deployed (hash mismatch): {string.Join(", ", mismatched.Select(m => m.Change.Name))}. " +
                "Deployed changes are immutable: put the edit in a new change ('trek rework <change>'), or if the edit is harmless (a revert or verify fix, a comment), accept it with 'trek repair <change>'.");
        }
    }

    private int ResolveTarget(string target)
    {
        // The plan resolves a change or a tag to an index; a negative result means neither
        // matched.
        var index = project.Plan.ResolveTarget(target);
        if (index < 0)
        {
            throw new MigrationException($"'{target}' is not a change or tag in the plan.");
        }

        var name = project.Plan.Changes[index].Name;
        // The plan index is translated, by change name, into the position in project.Changes that
        // the callers compare against.
        return project.Changes.Select((c, i) => (Change: c, Index: i)).First(x => x.Change.Name == name).Index;
    }

    /// <summary>
    /// Example: a 64-character hash becomes its first 12 characters; a hash of 12 characters or
    /// fewer is returned unchanged.
    /// </summary>
    private static string Short(string hash) => hash.Length <= 12 ? hash : hash[..12];

    private void LogDetail(string message) => log.Detail(message);

    /// <summary>
    /// Stands in for a lock when none is taken; one shared instance is enough because disposing it
    /// does nothing.
    /// </summary>
    private sealed class NoopDisposable : IAsyncDisposable
    {
        public static readonly NoopDisposable Instance = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
