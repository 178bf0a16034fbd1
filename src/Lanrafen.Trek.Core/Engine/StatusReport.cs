using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Engine;


public sealed record ChangeStatus(
    MigrationChange   Change,
    /// <summary>
    /// Position of the change in the plan.
    /// </summary>
    int               PlanIndex,
    ChangeState       State,
    /// <summary>
    /// The journal row recorded for the change, when it has been applied.
    /// </summary>
    AppliedChange?    Applied);


/// <summary>
/// The comparison between a migration plan and the journal of applied changes.
///
/// <para>
/// Each change in the plan is one of: pending, when the plan holds a change with no journal row; in
/// sync, when the journal's recorded script hash matches the plan's current script; or a hash
/// mismatch, when the journal's recorded script hash differs from the plan's current script.
/// </para>
///
/// <para>
/// The database is <see cref="Certified"/> when its journal is empty, or when the chain id of its last
/// journal row matches the chain id of the plan's change at the same position, so the database's head
/// lies on the plan's chain.  A journal longer than the plan is never certified.
/// </para>
///
/// <para>
/// Orphans are journal rows for changes the plan no longer names — a plan that has deliberately
/// dropped a change — so a database that applied the full history is still flagged when the project
/// shrinks below the journal's own record.  An orphan is reported even when the database itself is
/// not certified, because the row is present regardless of whether the chain through it holds.
/// </para>
/// </summary>
public sealed class StatusReport
{
    private StatusReport(
        IReadOnlyList<ChangeStatus>        changes,
        IReadOnlyList<AppliedChange>       orphans,
        IReadOnlyList<AppliedChange>       applied,
        bool                               certified,
        string?                            databaseHeadChainId,
        string?                            planHeadChainId)
    {
        Changes             = changes;
        Orphans             = orphans;
        Applied             = applied;
        Certified           = certified;
        DatabaseHeadChainId = databaseHeadChainId;
        PlanHeadChainId     = planHeadChainId;
    }


    public IReadOnlyList<ChangeStatus>        Changes             { get; }
    public IReadOnlyList<AppliedChange>       Orphans             { get; }
    public IReadOnlyList<AppliedChange>       Applied             { get; }
    public bool                               Certified           { get; }
    public string?                            DatabaseHeadChainId { get; }
    public string?                            PlanHeadChainId     { get; }

    public IEnumerable<ChangeStatus> Pending    => Changes.Where(c => c.State == ChangeState.Pending);
    public IEnumerable<ChangeStatus> Mismatched => Changes.Where(c => c.State == ChangeState.HashMismatch);
    public bool                      UpToDate   => !Pending.Any() && !Mismatched.Any() && Orphans.Count == 0;


    public static StatusReport Build(MigrationProject project, IReadOnlyList<AppliedChange> applied)
    {
        // Journal names are matched ordinally, so names differing only in case are distinct
        // changes; a repeated name in the journal makes ToDictionary throw rather than pick one
        // row.
        var byName = applied.ToDictionary(a => a.Name, StringComparer.Ordinal);

        var changes = new List<ChangeStatus>(project.Changes.Count);

        // The plan index i is kept on each status so callers can relate a pending or mismatched
        // change back to its position in the plan.
        for (var i = 0; i < project.Changes.Count; i++)
        {
            var change = project.Changes[i];

            if (byName.TryGetValue(change.Name, out var a))
            {
                // Only the stored hash is compared; the journal's chain id plays no part in the
                // per-change state.
                var state = string.Equals(a.ScriptHash, change.ScriptHash, StringComparison.Ordinal)
                    ? ChangeState.Applied
                    : ChangeState.HashMismatch;

                changes.Add(new ChangeStatus(change, i, state, a));
            }
            else
                changes.Add(new ChangeStatus(change, i, ChangeState.Pending, null));
        }

        // Orphans keep journal order, because the filter below runs over the journal rather than
        // the plan.
        var planNames = project.Changes.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);

        var orphans = applied.Where(a => !planNames.Contains(a.Name)).ToList();

        // The journal is taken to be in application order, so its last row is the database head.
        var databaseHead = applied.Count == 0 ? null : applied[^1].ChainId;
        // Certification compares the head row against the plan change at the same position, e.g. 3
        // journal rows against a 5-change plan compares row 3's chain id with Changes[2].ChainId;
        // the count guard keeps that index inside the plan.
        var certified    = applied.Count == 0
            || (applied.Count <= project.Changes.Count
                && string.Equals(databaseHead, project.Changes[applied.Count - 1].ChainId, StringComparison.Ordinal));

        return new StatusReport(changes, orphans, applied, certified, databaseHead, project.HeadChainId);
    }
}
