namespace Lanrafen.Trek.Core.Providers;

/// <summary>One applied migration, as recorded in the target database's state tables.</summary>
public sealed record AppliedChange
{
    /// <summary>
    /// Parsed from the migration name, so V002 has Sequence 2; order checks compare it against the
    /// chain's tip.
    /// </summary>
    public long Sequence { get; init; }          // the number in the name: V001, V002...
    public required string Name { get; init; }
    /// <summary>
    /// Hash of the raw script; RenderedHash below covers the script after placeholders are
    /// resolved, so a changed environment value shows up there and not here.
    /// </summary>
    public required string ScriptHash { get; init; }
    public required string ChainId { get; init; }
    public required string DeployScript { get; init; }
    public string? RevertScript { get; init; }
    public string? VerifyScript { get; init; }
    public required int Flags { get; init; }
    public required DateTimeOffset DeployedAtUtc { get; init; }
    public required string DeployedBy { get; init; }
    public required string Host { get; init; }
    public required string ToolVersion { get; init; }
    /// <summary>
    /// A baselined row ran no script, so 0 here means no runtime, not an instant deploy.
    /// </summary>
    public long DurationMs { get; init; }        // migration runtime, measured during deploy; 0 for baselined rows
    /// <summary>
    /// A V003 applied after V005 was recorded gets true, since 3 is below the tip of 5.
    /// </summary>
    public bool AppliedOutOfOrder { get; init; } // true when Sequence was below the chain's current tip at apply time
    public string? RenderedHash { get; init; }   // hash of the deploy script after env placeholders resolved; null on older rows
    public string? RenderedRevertHash { get; init; } // hash of the revert script as rendered; null when no revert or an older row

    /// <summary>True when this row was recorded by <c>baseline</c> rather than by deploying: no script ran in this state, so the row carries makeshift metadata.</summary>
    public bool Baselined { get; init; }
}
