/*
 * Shows deployment status for the connected target. It connects, asks the engine for a status
 * report, and then either writes one JSON document of the report or prints a colored per-change
 * listing, the head chain ids and a summary. The exit code reflects pending work only when the
 * caller asks for it.
 */
using System.Linq;
using Lanrafen.Trek.Core.Engine;
using Lanrafen.Trek.Core.Providers;
namespace Lanrafen.Trek.Cli;

/// <summary>
/// Thin adapter: parse a command line, call the core engine, render the result.
/// </summary>
public static partial class Commands
{
	public static async Task<int> Status(GlobalOptions g, bool exitCode, CancellationToken ct)
	{
		// await using disposes the connection context when the method returns, including when an
		// engine call below throws.
		await using ConnectedContext context = await Connect(g, ct);
		StatusReport report = await context.Engine.StatusAsync(ct);
		if (g.Out.Json)
		{
			g.Out.WriteJson(new
			{
				target = context.Session.Description,
				environment = context.Environment.Name,
				databaseName = await context.Engine.GetRecordedEnvironmentAsync(ct),
				upToDate = report.UpToDate,
				certified = report.Certified,
				databaseHead = report.DatabaseHeadChainId,
				planHead = report.PlanHeadChainId,
				changes = report.Changes.Select(c => new
				{
					name = c.Change.Name,
					state = c.State.ToString().ToLowerInvariant(),
					// History context: when, who, and whether it landed out of order.
					deployedAtUtc = c.Applied?.DeployedAtUtc,
					deployedBy = c.Applied?.DeployedBy,
					appliedOutOfOrder = c.Applied?.AppliedOutOfOrder ?? false,
				}),
				// Deployed but no longer in plan (archived, deleted).
				orphans = report.Orphans.Select(o => o.Name),
			});
		}
		else
		{
			// The text branch reads the recorded environment here; the JSON branch reads it inline
			// into databaseName.
			string? recorded = await context.Engine.GetRecordedEnvironmentAsync(ct);
			// The suffix appears only when the database records a different name. For example,
			// environment 'test' against a database recorded as 'prod' prints "test (database
			// belongs to 'prod')". A null record prints the name alone.
			g.Out.Line("environment", context.Environment.Name + (recorded is not null && recorded != context.Environment.Name ? $" (database belongs to '{recorded}')" : string.Empty));
			g.Out.Line("target", context.Session.Description);
			// Plan order, so the list reads as the deploy sequence.
			foreach (ChangeStatus change in report.Changes)
			{
				(string glyph, string color) = change.State switch
				{
					ChangeState.Applied => ("+", "\x1b[32m"),
					ChangeState.HashMismatch => ("!", "\x1b[31m"),
					_ => ("-", "\x1b[33m"),
				};
				// Applied is dereferenced with ! only for Applied; HashMismatch and pending rows
				// never read it.
				string detail = change.State switch
				{
					ChangeState.Applied =>
						$"{change.Applied!.DeployedAtUtc:yyyy-MM-dd HH:mm}Z {change.Applied.DeployedBy}{(change.Applied.AppliedOutOfOrder ? " (out of order)" : string.Empty)}{(change.Applied.Baselined ? " (baseline)" : string.Empty)}",
					ChangeState.HashMismatch => "EDITED AFTER DEPLOY (hash mismatch)",
					_ => "pending",
				};
				// Names are left-aligned in a 40-character column so the details line up; a longer
				// name pushes its detail to the right.
				Console.WriteLine($"  {g.Out.Paint(glyph, color)} {change.Change.Name,-40} {detail}");
			}
			foreach (AppliedChange orphan in report.Orphans)
				Console.WriteLine($"  {g.Out.Paint("?", "\x1b[35m")} {orphan.Name,-40} deployed but not in plan");
			g.Out.Info(string.Empty);
			g.Out.Line("database head", Short(report.DatabaseHeadChainId));
			g.Out.Line("plan head", Short(report.PlanHeadChainId));
			// There are three outcomes: up to date and certified succeeds, up to date alone warns
			// about history order, and anything else counts pending, edited and orphaned changes.
			if (report.UpToDate && report.Certified)
				g.Out.Success("up to date and certified: database history is identical to the plan.");
			else if (report.UpToDate)
				g.Out.Warn("all changes applied, but not in plan order; contents match, history order differs (not certified).");
			else g.Out.Info($"{report.Pending.Count()} pending, {report.Mismatched.Count()} edited, {report.Orphans.Count} not in plan" + (report.Certified ? string.Empty : "; history not certified") + ".");
		}
		// Without the exitCode flag, Ok is returned even when changes are pending.
		return exitCode && !report.UpToDate ? NotUpToDate : Ok;
	}
}
