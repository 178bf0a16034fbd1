using System.Globalization;
using System.Text.RegularExpressions;

using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Reads the migration journals of the other migration tools, so an existing database
/// can be brought under Trek without rebuilding it ("adopting" it). Each tool records
/// something per script; the head of that record is where the adoption goes.
/// </summary>
public static partial class ForeignJournal
{
	/// <summary>The table Flyway keeps in the database's default schema.</summary>
	public const string FlywayDefaultTable = "flyway_schema_history";

	/// <summary>The table DbUp keeps its journal in, by default.</summary>
	public const string DbUpDefaultTable = "SchemaVersions";

	/// <summary>The schema grate uses when none is given.</summary>
	public const string GrateDefaultSchema = "grate";

	/// <summary>The schema Sqitch uses when none is given.</summary>
	public const string SqitchDefaultSchema = "sqitch";

	/// <summary>The Sqitch change registry's table.</summary>
	public const string SqitchDefaultTable = "changes";

	/// <summary>grate's run-script table.</summary>
	public const string GrateDefaultTable = "ScriptsRun";

	/// <summary>Flyway's applied versions, in the order it applied them.</summary>
	public static async Task<IReadOnlyList<FlywayHistoryRow>> ReadFlywayAsync(
		IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
	{
		var rows = await Query(session,
			$"SELECT installed_rank, version, type, checksum, success, script FROM " +
			$"{provider.QuoteIdentifier(schema)}.{provider.QuoteIdentifier(table)} ORDER BY installed_rank",
			schema, table, "Flyway", cancellationToken).ConfigureAwait(false);
		// A null checksum stays null rather than becoming 0, so it won't equal a note's checksum
		// of 0.
		return rows.Select(r => new FlywayHistoryRow(
			Convert.ToInt32(r["installed_rank"], CultureInfo.InvariantCulture),
			r["version"] as string,
			(string)r["type"]!,
			r["checksum"] is null ? null : Convert.ToInt32(r["checksum"], CultureInfo.InvariantCulture),
			Convert.ToBoolean(r["success"], CultureInfo.InvariantCulture),
			(string)r["script"]!)).ToList();
	}

	/// <summary>EF Core's applied migration ids, oldest first.</summary>
	public static async Task<IReadOnlyList<string>> ReadEfAsync(
		IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
	{
		// The id is quoted through the provider because the column name is mixed case, and it is
		// aliased so the row can be read under a fixed key whatever case the provider returns.
		string idColumn = provider.QuoteIdentifier("MigrationId");
		var rows = await Query(session,
			$"SELECT {idColumn} AS migration_id FROM {provider.QuoteIdentifier(schema)}." +
			$"{provider.QuoteIdentifier(table)} ORDER BY {idColumn}",
			schema, table, "Entity Framework", cancellationToken).ConfigureAwait(false);
		// Sorting by MigrationId gives oldest first only because EF ids start with a timestamp.
		return rows.Select(r => (string)r["migration_id"]!).ToList();
	}

	/// <summary>
	/// The change EF last applied, or null if EF has applied nothing from the project. The
	/// plan must record EF's whole applied history in its order; anything in the database
	/// that this project didn't apply is a problem, and anything else is left for EF.
	/// </summary>
	public static string? EfTarget(MigrationProject project, IReadOnlyList<string> history)
	{
		var changes = project.Changes.Select(c => (Name: c.Name,
			Id: c.Plan.Note is null ? null : EfNote().Match(c.Plan.Note) is { Success: true } m ? m.Groups["id"].Value : null)).ToList();
		var problems = new List<string>();
		var applied = history.ToHashSet(StringComparer.Ordinal);

		// EF applied these, but the plan has no change for them.
		foreach (string id in history.Where(id => changes.All(c => c.Id != id)))
			problems.Add($"EF applied migration '{id}', but no change in the plan has the note 'ef {id}'. Import again from a script that includes it.");

		// Changes up to and including the last one EF applied must all have been applied by EF;
		// those after it are left for EF to apply. When EF applied none of the plan's changes,
		// last is -1, the loop does nothing and the result is null.
		int last = changes.FindLastIndex(c => c.Id is not null && applied.Contains(c.Id));
		for (int i = 0; i < last; i++)
			if (changes[i].Id is null || !applied.Contains(changes[i].Id!))
				problems.Add(changes[i].Id is null
					? $"'{changes[i].Name}' comes before migrations EF applied but did not come from EF; move it after them in the plan."
					: $"'{changes[i].Name}' ({changes[i].Id}) was not applied by EF, but later migrations were. Apply it with EF first, or move it later in the plan.");
		if (problems.Count > 0)
			throw new MigrationException("This database's __EFMigrationsHistory does not match the plan:\n  "
				+ string.Join("\n  ", problems));
		return last < 0 ? null : changes[last].Name;
	}

	/// <summary>DbUp's journal entries: the script names it has run, in order.</summary>
	public static async Task<IReadOnlyList<string>> ReadDbUpAsync(
		IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
	{
		// This query has no ORDER BY, so the rows come back in whatever order the database returns
		// them.
		var rows = await Query(session,
			$"SELECT ScriptName FROM {provider.QuoteIdentifier(schema)}.{provider.QuoteIdentifier(table)}",
			schema, table, "DbUp", cancellationToken).ConfigureAwait(false);
		return rows.Select(r => (string)r["ScriptName"]!).ToList();
	}

	/// <summary>grate's most recent run of each script.</summary>
	public static async Task<IReadOnlyList<GrateScriptRun>> ReadGrateAsync(
		IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
	{
		// The latest run of each script wins; a script run again is recorded again.
		string full = provider.QuoteIdentifier(schema) + "." + provider.QuoteIdentifier(table);
		// Each script's latest row is chosen by the highest id, because grate adds a new row every
		// time a script runs again.
		var rows = await Query(session,
			$"SELECT script_name, text_hash, one_time_script FROM {full} sr WHERE id = (SELECT MAX(id) FROM {full} sr2 WHERE sr2.script_name = sr.script_name)",
			schema, table, GrateImporter.Tool, cancellationToken).ConfigureAwait(false);
		// A null one_time_script counts as false, which makes the run repeatable.
		return rows.Select(r => new GrateScriptRun((string)r["script_name"]!, r["text_hash"] as string, Convert.ToBoolean(r["one_time_script"] ?? false, CultureInfo.InvariantCulture))).ToList();
	}

	/// <summary>
	/// The last change in the plan that grate ran; null if grate ran none of them — an
	/// empty database simply takes the whole plan.
	/// </summary>
	public static string? GrateTarget(MigrationProject project, IReadOnlyList<GrateScriptRun> runs, Func<MigrationChange, string>? render)
	{
		var problems = new List<string>();
		var mapped = project.Changes.Select(c => (c, note: c.Plan.Note is null ? null
			: GrateNote().Match(c.Plan.Note) is { Success: true } m ? (folder: m.Groups["folder"].Value, script: m.Groups["script"].Value) : ((string folder, string script)?)null)).ToList();
		var ran = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (change, note) in mapped)
		{
			if (note is null)
				continue;
			bool oneTime = note.Value.folder.Equals("up", StringComparison.OrdinalIgnoreCase);
			// grate's "up" folder holds its one-time scripts, so a note's folder chooses whether
			// to match one-time or repeatable runs by script name.
			var run = runs.FirstOrDefault(r => r.OneTime == oneTime && string.Equals(r.ScriptName, note.Value.script, StringComparison.Ordinal));
			if (run is null)
				continue;
			ran.Add(change.Name);
			// The check only runs when a render function is given; with null, only the script
			// names are compared.
			if (render is not null && !GrateImporter.HashMatches(render(change), run.TextHash))
				problems.Add($"'{change.Name}' ({note.Value.folder}/{note.Value.script}): grate recorded a different script (text_hash {run.TextHash}). The database ran another version of it, or a token now has a different value.");
		}
		var known = mapped.Where(c => c.note is { folder: var f } && f.Equals("up", StringComparison.OrdinalIgnoreCase))
			.Select(c => c.note!.Value.script).ToHashSet(StringComparer.Ordinal);
		// Scripts whose names contain ".ENV." are exempt from this check, so environment-specific
		// one-time scripts may be missing from the plan.
		foreach (var run in runs.Where(r => r.OneTime && !known.Contains(r.ScriptName) && !r.ScriptName.Contains(".ENV.", StringComparison.OrdinalIgnoreCase)))
			problems.Add($"grate ran the one-time script '{run.ScriptName}', but no change in the plan has the note 'grate up/{run.ScriptName}'.");
		int last = mapped.FindLastIndex(c => ran.Contains(c.c.Name));
		// The loop runs up to and including last, unlike the EF, Sqitch and DbUp checks. That is
		// harmless here because the change at last is in ran and is skipped. A
		// runAfterCreateDatabase script grate didn't run before that point is not a problem.
		for (int i = 0; i <= last; i++)
		{
			var (change, note) = mapped[i];
			if (ran.Contains(change.Name))
				continue;
			if (note is null)
				problems.Add($"'{change.Name}' comes before scripts grate ran but did not come from grate; move it after them in the plan.");
			else if (!note.Value.folder.Equals("runAfterCreateDatabase", StringComparison.OrdinalIgnoreCase))
				problems.Add($"'{change.Name}' ({note.Value.folder}/{note.Value.script}) was not run by grate, but scripts after it were. Run it with grate first, or move it later in the plan.");
		}
		if (problems.Count > 0)
			throw new MigrationException("This database's grate journal does not match the plan:\n  " + string.Join("\n  ", problems));
		return last < 0 ? null : mapped[last].c.Name;
	}

	/// <summary>
	/// The plan's repeatables grate has already run, unchanged — skipped rather than run
	/// again. A repeatable whose content has changed since is left out, so it runs again.
	/// </summary>
	public static IReadOnlyList<string> GrateRepeatables(
		MigrationProject project, IReadOnlyList<GrateScriptRun> runs, Func<RepeatableScript, string> render)
		=> [.. project.Repeatables
			.Where(r =>
			{
				// Removes a leading "@..." segment up to the first slash, then anything up to the
				// next slash, leaving the bare script name. For example, "@x/folder/a.sql" becomes
				// "a.sql". A grate run of the same name in any folder can match.
				string script = r.Name.StartsWith('@') ? r.Name[(r.Name.IndexOf('/', StringComparison.Ordinal) + 1)..] : r.Name;
				int slash = script.IndexOf('/', StringComparison.Ordinal);
				string scriptName = slash < 0 ? script : script[(slash + 1)..];
				return runs.Any(run => string.Equals(run.ScriptName, scriptName, StringComparison.Ordinal)
					&& GrateImporter.HashMatches(render(r), run.TextHash));
			})
			.Select(r => r.Name)];

	/// <summary>
	/// The plan's repeatables Flyway has applied, unchanged. A repeatable Flyway ran whose
	/// content has since changed is left out, so it runs again.
	/// </summary>
	public static IReadOnlyList<string> FlywayRepeatables(
		MigrationProject project, IReadOnlyList<FlywayHistoryRow> history, Func<RepeatableScript, string> render)
	{
		// Keeps only the most recent successful run of each repeatable script by rank, so an older
		// run with an outdated checksum can't make a changed repeatable look unchanged.
		var latest = history
			.Where(h => h.Version is null && h.Success)
			.GroupBy(h => h.Script, StringComparer.Ordinal)
			.Select(g => g.OrderBy(h => h.Rank).Last())
			.ToList();
		return [.. project.Repeatables
			.Where(r => latest.Any(h => h.Script.EndsWith("__" + r.Name, StringComparison.Ordinal)
				&& h.Checksum == Crc32.Flyway(render(r))))
			.Select(r => r.Name)];
	}

	/// <summary>The Sqitch change registry, in commit order.</summary>
	public static async Task<IReadOnlyList<SqitchChangeRow>> ReadSqitchAsync(
		IDatabaseSession session, IDatabaseProvider provider, string schema, string table, CancellationToken cancellationToken)
	{
		// change_id breaks ties between changes committed at the same moment, so the order is
		// stable.
		var rows = await Query(session,
			$"SELECT change, project, script_hash FROM {provider.QuoteIdentifier(schema)}." +
			$"{provider.QuoteIdentifier(table)} ORDER BY committed_at, change_id",
			schema, table, "Sqitch", cancellationToken).ConfigureAwait(false);
		return rows.Select(r => new SqitchChangeRow((string)r["change"]!, (string)r["project"]!, r["script_hash"] as string)).ToList();
	}

	/// <summary>
	/// The change Sqitch last deployed, or null if it deployed nothing from the project.
	/// A change counts as applied once for every row in the registry, matched by the
	/// occurrence the plan's note names; the plan must have applied everything of its
	/// project that Sqitch applied, in that order. Scripts are matched by name, and their
	/// hashes are compared only if <paramref name="checkHashes"/>.
	/// </summary>
	public static string? SqitchTarget(MigrationProject project, IReadOnlyList<SqitchChangeRow> registry, bool checkHashes)
	{
		var mapped = project.Changes.Select(change => (change.Name, note: change.Plan.Note is null ? null
			: SqitchNote().Match(change.Plan.Note) is { Success: true } m
				? (project: m.Groups["project"].Success ? m.Groups["project"].Value : null,
					change: m.Groups["change"].Value,
					n: m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 1,
					hash: m.Groups["sha1"].Success ? m.Groups["sha1"].Value : null) : ((string? project, string change, int n, string? hash)?)null)).ToList();

		// Only the registry rows of the projects the plan's notes name are checked; with no
		// project named, all of them are.
		var projects = mapped.Where(c => c.note?.project is not null).Select(c => c.note!.Value.project!).Distinct(StringComparer.Ordinal).ToList();
		// A registry row belonging to a project the notes don't name is never examined, so it
		// can't cause a problem.
		var applied = registry.Where(r => projects.Count == 0 || projects.Contains(r.Project, StringComparer.Ordinal)).ToList();

		var problems = new List<string>();
		var ran = new HashSet<string>(StringComparer.Ordinal);
		var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (var row in applied)
		{
			// Counts how many times this change name has appeared so far, so the n-th registry row
			// for a name matches the plan note with "#n". The note defaults to n = 1. For example,
			// the rows a, b, a match the notes "sqitch a", "sqitch b" and "sqitch a#2".
			int occurrence = occurrences[row.Change] = occurrences.GetValueOrDefault(row.Change) + 1;
			// The deconstruction pattern only matches a non-null note. A plan change without a
			// sqitch note is therefore never matched and can only show up later as out of order.
			var match = mapped.FirstOrDefault(c => c.note is (_, var change, var n, _) && change == row.Change && n == occurrence);
			if (match.Name is null)
			{
				problems.Add($"Sqitch deployed '{row.Project}:{row.Change}'{(occurrence > 1 ? $" (version {occurrence})" : string.Empty)}, but no change in the plan has a matching 'sqitch ...' note.");
				continue;
			}
			ran.Add(match.Name);
			if (checkHashes)
			{
				// The hashes are compared only when both sides have one. A note without sha1, or a
				// registry row without script_hash, passes without a check.
				if (match.note!.Value.hash is string planned && row.ScriptHash is string recorded
					&& !string.Equals(planned, recorded, StringComparison.OrdinalIgnoreCase))
					problems.Add($"'{match.Name}': Sqitch recorded script hash {recorded}, but the imported deploy script has {planned}. The database ran a different version of it.");
			}
		}
		int last = mapped.FindLastIndex(c => ran.Contains(c.Name));
		for (int i = 0; i < last; i++)
			if (!ran.Contains(mapped[i].Name))
				problems.Add(mapped[i].note is null
					? $"'{mapped[i].Name}' comes before changes Sqitch deployed but did not come from Sqitch; move it after them in the plan."
					: $"'{mapped[i].Name}' was not deployed by Sqitch, but changes after it were. Deploy it with Sqitch first, or move it later in the plan.");
		if (problems.Count > 0)
			throw new MigrationException("This database's Sqitch registry does not match the plan:\n  " + string.Join("\n  ", problems));
		return last < 0 ? null : mapped[last].Name;
	}

	/// <summary>
	/// The version Flyway last applied, or null if it applied nothing from the project.
	/// The plan must apply, in its order, everything of the project's versions that Flyway
	/// applied; versions the plan has but Flyway hasn't are left for it. Matched by version
	/// number.
	/// </summary>
	public static string? FlywayTarget(MigrationProject project, IReadOnlyList<FlywayHistoryRow> history, bool checkChecksums)
	{
		var applied = new Dictionary<FlywayImporter.Version, FlywayHistoryRow>();
		FlywayImporter.Version? baseline = null;
		// Undos and deletions take a version back out; the last event is what the
		// database ran most recently.
		foreach (var row in history.Where(r => r.Success && r.Version is not null).OrderBy(r => r.Rank))
		{
			var version = FlywayImporter.Version.Parse(row.Version!);
			switch (row.Type.ToUpperInvariant())
			{
				case "BASELINE" or "SQL_BASELINE" or "JDBC_BASELINE":
					baseline = version; applied[version] = row; break;
				// An undo or delete event takes the version back out of applied but leaves
				// baseline as it is, so versions at or below the baseline still count as applied.
				case var type when type.StartsWith("UNDO", StringComparison.Ordinal) || type == "DELETE":
					applied.Remove(version); break;
				case "SQL" or "JDBC" or "SPRING_JDBC" or "SCRIPT":
					applied[version] = row; break;
			}
		}
		var problems = new List<string>();
		var mapped = new List<(string name, FlywayImporter.Version? version, int? checksum)>();
		foreach (var change in project.Changes)
		{
			var m = change.Plan.Note is null ? null : FlywayNote().Match(change.Plan.Note);
			mapped.Add(m is { Success: true }
				? (change.Name, FlywayImporter.Version.Parse(m.Groups["v"].Value), m.Groups["c"].Success ? int.Parse(m.Groups["c"].Value, CultureInfo.InvariantCulture) : null)
				: (change.Name, null, null));
		}
		var known = mapped.Where(c => c.version is not null).Select(c => c.version!.Value).ToHashSet();
		// Versions Flyway applied that the plan doesn't have at all block the adoption.
		foreach (var (version, row) in applied.Where(kv => !known.Contains(kv.Key) && !IsBaselineRow(kv.Value)))
			problems.Add($"Flyway applied V{version} ({row.Script}), but no change in the plan has the note 'flyway V{version}'.");
		// Uses IsApplied rather than the recorded rows alone, so a change at or below the baseline
		// counts as applied even though Flyway has no row for its version. Such a change can
		// therefore be the target, and it is never reported as skipped out of order.
		int last = mapped.FindLastIndex(c => c.version is { } v && IsApplied(v));
		for (int i = 0; i <= last; i++)
		{
			var (name, version, checksum) = mapped[i];
			if (version is null)
			{
				problems.Add($"'{name}' comes before changes Flyway applied but did not come from Flyway; move it after them in the plan.");
				continue;
			}
			if (!IsApplied(version.Value))
				problems.Add($"'{name}' (V{version}) was not applied by Flyway, but later versions were (outOfOrder). Apply it with Flyway first, or move it after V{mapped[last].version} in the plan.");
			else if (checkChecksums && checksum is int expected && applied.TryGetValue(version.Value, out var dbRow)
				&& !IsBaselineRow(dbRow) && dbRow.Checksum != expected)
				problems.Add($"'{name}' (V{version}): Flyway recorded checksum {dbRow.Checksum} but the imported script has {expected}. The database ran a different version of {dbRow.Script}.");
		}
		if (problems.Count > 0)
			throw new MigrationException("This database's Flyway history does not match the plan:\n  " + string.Join("\n  ", problems));
		return last < 0 ? null : mapped[last].name;

		// A version counts as applied if Flyway recorded it or it is at or below the baseline.
		bool IsApplied(FlywayImporter.Version v) => applied.ContainsKey(v)
			|| (baseline is { } b && v.CompareTo(b) <= 0);
	}

	private static bool IsBaselineRow(FlywayHistoryRow row) => row.Type.Contains("BASELINE", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The latest script DbUp ran that the plan also has. Journal entries are matched to
	/// plan scripts by name, or by a name ending in "." and the script, the longest match
	/// winning. An entry matching one of the plan's repeatables is not reported; if nothing
	/// in the journal matches the plan, the whole plan runs.
	/// </summary>
	public static string? DbUpTarget(MigrationProject project, IReadOnlyList<string> journal)
	{
		var mapped = project.Changes.Select(c => (c.Name, script: c.Plan.Note is null ? null
			: DbUpNote().Match(c.Plan.Note) is { Success: true } m ? m.Groups["s"].Value : null)).ToList();
		var problems = new List<string>();
		var ran = new HashSet<string>(StringComparer.Ordinal);
		foreach (var entry in journal)
		{
			// When several plan scripts match an entry, the longest name wins. For example, the
			// entry "App.Scripts.001.sql" matches both "001.sql" and "Scripts.001.sql", and
			// "Scripts.001.sql" is chosen.
			var match = mapped.Where(c => c.script is not null && (entry == c.script || entry.EndsWith("." + c.script, StringComparison.Ordinal)))
				.OrderByDescending(c => c.script!.Length).FirstOrDefault();
			if (match.Name is not null)
			{
				ran.Add(match.Name);
				continue;
			}
			// An entry that matches a repeatable is accepted without being reported, because
			// repeatables are not part of the ordered plan.
			if (!project.Repeatables.Any(r => entry == r.Name || entry.EndsWith(r.Name.Replace('/', '.'), StringComparison.Ordinal)
				|| entry.EndsWith(Path.GetFileName(r.Name), StringComparison.Ordinal)))
				problems.Add($"DbUp ran '{entry}', but no change in the plan has a matching 'dbup ...' note.");
		}
		// A plan change DbUp didn't run is only a problem if it comes before the last one DbUp did
		// run; when nothing in the journal matches, last is -1 and nothing is checked.
		int last = mapped.FindLastIndex(c => ran.Contains(c.Name));
		for (int i = 0; i < last; i++)
			if (!ran.Contains(mapped[i].Name))
				problems.Add(mapped[i].script is null
					? $"'{mapped[i].Name}' comes before scripts DbUp ran but did not come from DbUp; move it after them in the plan."
					: $"'{mapped[i].Name}' ({mapped[i].script}) was not run by DbUp, but scripts after it were. Run it with DbUp first, or move it later in the plan.");
		if (problems.Count > 0)
			throw new MigrationException("This database's DbUp journal does not match the plan:\n  " + string.Join("\n  ", problems));
		return last < 0 ? null : mapped[last].Name;
	}

	private static async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> Query(
		IDatabaseSession session, string sql, string schema, string table, string tool, CancellationToken cancellationToken)
	{
		try
		{
			return await session.QueryAsync(sql, null, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException and not MigrationException)
		{
			throw new MigrationException($"Could not read {tool}'s journal {schema}.{table}: {ex.Message}", ex);
		}
	}

	/// <summary>
	/// The match isn't anchored, so the note can appear anywhere in the text. The checksum is
	/// signed because Flyway stores its CRC32 as a signed int.
	/// </summary>
	[GeneratedRegex(@"\bflyway V(?<v>[0-9][0-9._]*)(?: checksum (?<c>-?[0-9]+))?")]
	private static partial Regex FlywayNote();

	/// <summary>
	/// The project prefix, the "#n" occurrence and the sha1 are all optional. The change name can't
	/// contain '#', ':' or whitespace, so those characters separate it from the parts around it.
	/// </summary>
	[GeneratedRegex(@"^\s*sqitch (?:(?<project>[^:\s]+):)?(?<change>[^#\s:]+)(?:#(?<n>\d+))?(?: sha1 (?<sha1>[0-9a-f]{40}))?")]
	private static partial Regex SqitchNote();

	/// <summary>
	/// The folder ends at the first slash. The script name is trimmed of trailing whitespace and
	/// can itself contain slashes.
	/// </summary>
	[GeneratedRegex(@"^\s*grate (?<folder>[^/]+)/(?<script>.+?)\s*$")]
	private static partial Regex GrateNote();

	[GeneratedRegex(@"^\s*dbup (?<s>.+?)\s*$")]
	private static partial Regex DbUpNote();

	[GeneratedRegex(@"^\s*ef (?<id>\S+)\s*$")]
	private static partial Regex EfNote();
}
