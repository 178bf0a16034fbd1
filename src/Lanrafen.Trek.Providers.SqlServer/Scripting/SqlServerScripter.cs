using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

/// <summary>
/// Scripts the difference between two SQL Server databases as DDL batches. The up and the down
/// script are generated separately, each by comparing one database against the other.
/// </summary>
public sealed partial class SqlServerScripter : ISchemaScripter
{
	public async Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken)
	{
		// The same exclusion applies to both databases, so an excluded object is neither created
		// nor dropped on either side.
		Func<ObjectName, bool> excluded = Excluder(options);
		SqlServerModel source = await SqlServerModel.ReadAsync(from, options.StateSchema, excluded, cancellationToken).ConfigureAwait(false);
		SqlServerModel target = await SqlServerModel.ReadAsync(to, options.StateSchema, excluded, cancellationToken).ConfigureAwait(false);

		// A view, function, procedure or trigger that a repeatable script re-creates belongs to
		// that script, so neither direction scripts it.
		HashSet<string> owned = OwnedModules(options.RepeatableScripts);

		// The down script is a fresh comparison with the sides swapped, not an inversion of the up
		// steps, so it has its own phases and renames.
		Result up = new Generator(source, target, owned).Run();
		Result down = new Generator(target, source, owned).Run();
		// Summary, warnings and the data-loss flag describe the up direction only; the down run's
		// ones are discarded.
		return new SchemaScript(up.Script, down.Script, up.Summary, up.Warnings, up.DataLoss);
	}

	/// <summary>
	/// The modules the repeatable scripts define, by name: every CREATE of a view, procedure,
	/// function or trigger found in the scripts, keyed by schema and name, with dbo as the schema
	/// when none is given.
	/// </summary>
	public static HashSet<string> OwnedModules(IEnumerable<string> scripts)
	{
		// Names compare case-insensitively, matching the keys the model uses elsewhere.
		HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
		foreach (string script in scripts)
		{
			foreach (Match match in ModuleDefinitionRegex().Matches(script))
			{
				// A bracketed part has its doubled ]] turned back into ]; a bare part is taken as
				// written. For example "[my]]x].[v]" gives the parts "my]x" and "v".
				var parts = NamePartRegex().Matches(match.Groups["name"].Value)
					.Select(p => p.Groups["b"].Success ? p.Groups["b"].Value.Replace("]]", "]", StringComparison.Ordinal) : p.Groups["w"].Value)
					.ToList();
				// With more than two parts only the last two count, so a three-part name still
				// maps to schema and name. A single part falls back to the dbo schema.
				result.Add(parts.Count >= 2 ? new ObjectName(parts[^2], parts[^1]).Key : new ObjectName("dbo", parts[0]).Key);
			}
		}
		return result;
	}

	private static Func<ObjectName, bool> Excluder(SchemaScriptOptions options)
	{
		// A pattern is a glob over "schema.name": * matches any run of characters, ? matches one,
		// everything else is literal, case-insensitive. For example "audit.*" matches audit.Log
		// but not dbo.audit.
		var patterns = options.Exclude.Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
		// An empty exclude list excludes nothing, since Any over no patterns is false.
		return name => patterns.Any(p => p.IsMatch(name.Schema + "." + name.Name));
	}

	/// <summary>
	/// A CREATE (or CREATE OR ALTER) of a view, procedure, function or trigger, with its name bare
	/// or in square brackets and optionally prefixed by its schema. Two-part names only.
	/// </summary>
	[GeneratedRegex(@"\bCREATE\s+(?:OR\s+ALTER\s+)?(?:VIEW|PROC|PROCEDURE|FUNCTION|TRIGGER)\s+(?<name>(?:(?:\[(?:[^\]]|\]\])+\]|[\w@#$]+)\s*\.\s*)?(?:\[(?:[^\]]|\]\])+\]|[\w@#$]+))", RegexOptions.IgnoreCase)]
	private static partial Regex ModuleDefinitionRegex();

	[GeneratedRegex(@"\[(?<b>(?:[^\]]|\]\])+)\]|(?<w>[\w@#$]+)")]
	private static partial Regex NamePartRegex();

	private sealed record Step(int Phase, string Sql);

	private sealed record Result(string Script, IReadOnlyList<string> Summary, IReadOnlyList<string> Warnings, bool DataLoss);

	/// <summary>Steps carry a phase number; the generator emits them sorted, so the order the methods run in does not matter.</summary>
	private sealed partial class Generator
	{
		private readonly SqlServerModel source;
		private readonly SqlServerModel target;
		private readonly List<Step> steps = [];
		private readonly List<string> summary = [];
		private readonly List<string> warnings = [];
		private readonly HashSet<string> rebuildForeignKeys = new(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> droppedForeignKeys = new(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> owned;
		private bool dataLoss;

		public Generator(SqlServerModel source, SqlServerModel target, HashSet<string> owned)
		{
			this.source = source;
			this.target = target;
			this.owned = owned;
		}

		public Result Run()
		{
			Tables();
			Modules();
			Types();
			Sequences();
			Synonyms();
			Partitions();
			Schemas();

			// Steps are stable-sorted by phase; the original index breaks ties, so steps of one
			// phase keep the order they were added in (this is what keeps module creates in
			// dependency order).
			List<string> ordered = [.. steps.Select((s, i) => (s, i)).OrderBy(x => x.s.Phase).ThenBy(x => x.i).Select(x => x.s.Sql.Trim())];
			// Each step becomes its own batch ended by GO, so a CREATE OR ALTER of a module is
			// always the first statement of its batch. With no steps the script is empty, not a
			// lone GO.
			string script = ordered.Count == 0 ? string.Empty : string.Join("\nGO\n\n", ordered) + "\nGO\n";
			return new Result(script, summary, warnings, dataLoss);
		}

		/// <summary>
		/// Drops run in the low phases and creates in the high ones. Foreign keys go first and
		/// schemas last, since a schema can only be dropped once it is empty.
		/// </summary>
		private const int DropForeignKey = 10;
		private const int DropModule = 20;
		private const int DropSynonym = 22;
		private const int DropCheck = 25;
		private const int DropDefault = 27;
		private const int DropIndex = 30;
		private const int DropKey = 35;
		private const int RenameColumn = 38;
		private const int DropColumn = 40;
		private const int DropTable = 45;
		private const int DropType = 50;
		private const int DropSequence = 52;
		/// <summary>
		/// The gap between DropScheme and DropFunction drops a partition scheme before the function
		/// it is built on.
		/// </summary>
		private const int DropScheme = 55;
		private const int DropFunction = 56;
		/// <summary>
		/// Schemas, types, sequences and partition objects come before tables, which may use them.
		/// Modules and synonyms come after the tables they refer to.
		/// </summary>
		private const int CreateSchema = 60;
		private const int CreateType = 62;
		private const int CreateSequence = 63;
		private const int CreatePartitionFunction = 64;
		private const int CreateScheme = 65;
		/// <summary>Split and merge of the function's boundaries, before tables are partitioned on it.</summary>
		private const int AlterPartitions = 66;
		/// <summary>
		/// Create phases run keys, then checks, then indexes, then foreign keys, so a foreign key
		/// only points at keys that already exist.
		/// </summary>
		private const int CreateTable = 70;
		private const int AddColumn = 74;
		private const int AlterColumn = 75;
		private const int AddDefault = 78;
		private const int AddKey = 80;
		private const int AddCheck = 82;
		private const int CreateIndex = 84;
		private const int AddForeignKey = 86;
		private const int AlterTemporal = 88;
		private const int CreateModule = 90;
		private const int CreateSynonym = 95;
		private const int DropSchema = 99;

		private void Add(int phase, string sql) => steps.Add(new Step(phase, sql));

		private void Loss(string what)
		{
			dataLoss = true;
			warnings.Add($"DATA LOSS: {what}.");
		}

		private void Schemas()
		{
			foreach (string name in target.Schemas.Keys.Where(n => !source.Schemas.ContainsKey(n)))
			{
				Add(CreateSchema, $"CREATE SCHEMA {Sql.Quote(name)};");
				summary.Add($"+ schema {name}");
			}
			foreach (string name in source.Schemas.Keys.Where(n => !target.Schemas.ContainsKey(n)))
			{
				Add(DropSchema, $"DROP SCHEMA {Sql.Quote(name)};");
				summary.Add($"- schema {name}");
			}
		}

		private void Tables()
		{
			// History tables are skipped here; they are created and dropped only as part of their
			// temporal table.
			foreach ((string name, Table table) in target.Tables.Where(t => t.Value.HistoryOf is null))
			{
				if (!source.Tables.TryGetValue(name, out Table? before))
				{
					CreateTableStatement(table);
					summary.Add($"+ table {table.Name}");
					continue;
				}
				// A table that was a history table on the old side and is an ordinary table now is
				// neither altered nor created.
				if (before.HistoryOf is null)
				{
					AlterTable(before, table);
				}
			}

			// Foreign keys first: a table that referenced a dropped table would otherwise fail.
			foreach ((_, Table table) in source.Tables.Where(t => t.Value.HistoryOf is null && !target.Tables.ContainsKey(t.Key)))
			{
				foreach (ForeignKey fk in table.ForeignKeys)
				{
					Add(DropForeignKey, DropForeignKeySql(table.Name, fk));
				}
				StringBuilder drop = new();
				// Dropping a temporal table also drops its history table, so the data-loss warning
				// covers both of them.
				if (table.Temporal?.History is { } history)
				{
					// The history table has to stop recording before either of them can go.
					drop.Append($"ALTER TABLE {table.Name.Quoted} SET (SYSTEM_VERSIONING = OFF);\n");
					drop.Append($"DROP TABLE {table.Name.Quoted};\n");
					drop.Append($"DROP TABLE {history.Quoted};");
				}
				else
				{
					drop.Append($"DROP TABLE {table.Name.Quoted};");
				}
				Add(DropTable, drop.ToString());
				summary.Add($"- table {table.Name}");
				Loss($"drops table {table.Name} and its rows");
			}

			// A foreign key that references a table whose key was rebuilt is dropped before the
			// rebuild and created again after it.
			foreach (Table table in source.Tables.Values.Where(t => target.Tables.ContainsKey(t.Name.Key)))
			{
				Table after = target.Tables[table.Name.Key];
				foreach (ForeignKey fk in table.ForeignKeys)
				{
					// Only referencing keys in this table are looked at, by the referenced table's
					// key; other foreign keys are left to AlterTable.
					if (!rebuildForeignKeys.Contains(fk.Referenced.Key))
					{
						continue;
					}
					// Foreign keys are matched by their Match key, not by their position in the
					// list.
					ForeignKey? other = after.ForeignKeys.FirstOrDefault(f => f.Match.Equals(fk.Match, StringComparison.OrdinalIgnoreCase));
					if (other is not null && other.Shape == fk.Shape && !droppedForeignKeys.Contains(table.Name.Key + "\n" + fk.Match))
					{
						// A changed or removed foreign key is handled with its own table.
						Add(DropForeignKey, DropForeignKeySql(table.Name, fk));
						Add(AddForeignKey, AddForeignKeySql(after.Name, other));
					}
				}
			}
		}

		private void CreateTableStatement(Table table)
		{
			List<string> elements = [.. table.Columns.Select(ColumnDefinition)];
			if (table.Temporal is { } temporal)
			{
				elements.Add($"PERIOD FOR SYSTEM_TIME ({Sql.Quote(temporal.Start)}, {Sql.Quote(temporal.End)})");
			}
			if (table.PrimaryKey is { } primary)
			{
				elements.Add(KeyClause(primary));
			}
			elements.AddRange(table.Uniques.Select(KeyClause));
			elements.AddRange(table.Checks.Select(c => (c.Name is null ? string.Empty : "CONSTRAINT " + Sql.Quote(c.Name) + " ") + "CHECK " + c.Definition));

			// ENCRYPTED WITH must be in the column list, so it is added in ColumnDefinition.
			StringBuilder sql = new($"CREATE TABLE {table.Name.Quoted} (\n    {string.Join(",\n    ", elements)})");
			if (table.DataSpace is { } space && (space.PartitionColumn is not null || !space.Name.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)))
			{
				// A straight ON PRIMARY is the database default and is left off, so scripts stay
				// diffable against tables that never said where they live.
				sql.Append($"\nON {space.Script}");
			}

			List<string> options = [];
			if (table.Temporal is { } t)
			{
				List<string> versioning = [];
				if (t.History is { } history && !t.HistoryNamedBySystem)
				{
					// A history table SQL Server named itself is left for SQL Server to name again.
					versioning.Add($"HISTORY_TABLE = {history.Quoted}");
				}
				if (t.Retention is { } retention)
				{
					versioning.Add($"HISTORY_RETENTION_PERIOD = {retention}");
				}
				options.Add(versioning.Count == 0 ? "SYSTEM_VERSIONING = ON" : $"SYSTEM_VERSIONING = ON ({string.Join(", ", versioning)})");
			}
			if (table.Compression is { } compression)
			{
				options.Add($"DATA_COMPRESSION = {compression}");
			}
			if (options.Count > 0)
			{
				sql.Append($"\nWITH ({string.Join(", ", options)})");
			}
			Add(CreateTable, sql.Append(';').ToString());

			foreach (IndexDefinition index in table.Indexes)
			{
				Add(CreateIndex, CreateIndexSql(table.Name, index));
			}
			foreach (ForeignKey fk in table.ForeignKeys)
			{
				Add(AddForeignKey, AddForeignKeySql(table.Name, fk));
			}
			foreach (string lost in table.Unsupported)
			{
				warnings.Add($"{table.Name}: {lost} is not scripted; add it by hand.");
			}
		}

		private void AlterTable(Table old, Table now)
		{
			ObjectName name = now.Name;
			Dictionary<string, Column> oldColumns = old.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
			Dictionary<string, Column> newColumns = now.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
			List<Column> removed = [.. old.Columns.Where(c => !newColumns.ContainsKey(c.Name))];
			List<Column> added = [.. now.Columns.Where(c => !oldColumns.ContainsKey(c.Name))];

			// A column that was renamed reappears as an "added"/"dropped" pair, but dropping data
			// to rename a column would be a lie: when exactly one of each has the same shape,
			// sp_rename preserves it and the summary says so.
			Dictionary<string, string> renames = new(StringComparer.OrdinalIgnoreCase);
			// Iterates over a copy, because matched columns are removed from removed and added
			// inside the loop.
			foreach (Column gone in removed.ToList())
			{
				List<Column> candidates = added.Where(c => c.Shape == gone.Shape).ToList();
				// A rename is assumed only when exactly one dropped column and exactly one added
				// column share a shape. Two or more of the same shape stay as drop and add, since
				// the pairing would be a guess.
				if (candidates.Count == 1 && removed.Count(r => r.Shape == gone.Shape) == 1)
				{
					Column renamedTo = candidates[0];
					renames[gone.Name] = renamedTo.Name;
					removed.Remove(gone);
					added.Remove(renamedTo);
					// sp_rename takes the old name as 'table.column' in a literal, and the new
					// name bare, without brackets; quotes are doubled for the literal.
					Add(RenameColumn, $"EXEC sp_rename N'{Escape(name.Quoted)}.{Escape(Sql.Quote(gone.Name))}', N'{Escape(renamedTo.Name)}', 'COLUMN';");
					summary.Add($"~ column {name}.{gone.Name} renamed to {renamedTo.Name}");
					warnings.Add($"{name}: column {gone.Name} was replaced by {renamedTo.Name} with the same definition; scripted as a rename (sp_rename). If it really is a new column, replace the rename with DROP/ADD.");
					if (!Equals(gone.Default, renamedTo.Default))
					{
						// sp_rename keeps the default, but with a different name on each side.
						if (gone.Default is not null)
						{
							Add(DropDefault, DropDefaultSql(name, gone));
						}
						if (renamedTo.Default is not null)
						{
							Add(AddDefault, AddDefaultSql(name, renamedTo));
						}
					}
				}
			}

			// Columns whose definition changed in place: type, nullability, collation and mask can
			// be altered; any other change needs the table rebuilt and is only reported.
			HashSet<string> retyped = new(StringComparer.OrdinalIgnoreCase);
			foreach (Column column in now.Columns.Where(c => oldColumns.ContainsKey(c.Name)))
			{
				Column before = oldColumns[column.Name];
				if (before.Shape == column.Shape)
				{
					continue;
				}
				if (SameExceptAlterable(before, column))
				{
					retyped.Add(column.Name);
					string nullability = column.Nullable ? "NULL" : "NOT NULL";
					string collation = column.Collation is null ? string.Empty : " COLLATE " + column.Collation;
					// A mask-only change skips the ALTER COLUMN and is handled by the mask branch
					// below.
					if (before.Type != column.Type || before.Nullable != column.Nullable || before.Collation != column.Collation)
					{
						// The collation and nullability are always restated, because ALTER COLUMN
						// resets whatever is left out.
						Add(AlterColumn, $"ALTER TABLE {name.Quoted} ALTER COLUMN {Sql.Quote(column.Name)} {column.Type}{collation} {nullability};");
						summary.Add($"~ column {name}.{column.Name}: {before.Type}{(before.Nullable ? " NULL" : " NOT NULL")} -> {column.Type} {nullability}");
						if (before.Type != column.Type)
						{
							// Any type change is counted as possible data loss, even a widening
							// one, because the comparison is on the type text alone.
							Loss($"{name}.{column.Name} changes from {before.Type} to {column.Type}; values that do not fit fail the deploy or are converted");
						}
						if (before.Nullable && !column.Nullable)
						{
							// Not data loss -- the deploy fails rather than losing data -- but the
							// script cannot do it by itself, so the warning names the fix.
							warnings.Add($"{name}.{column.Name} becomes NOT NULL: the deploy fails if any row holds NULL. Update those rows first in the same script.");
						}
					}
					if (before.Mask != column.Mask)
					{
						Add(AlterColumn, column.Mask is null
							? $"ALTER TABLE {name.Quoted} ALTER COLUMN {Sql.Quote(column.Name)} DROP MASKED;"
							: $"ALTER TABLE {name.Quoted} ALTER COLUMN {Sql.Quote(column.Name)} ADD MASKED WITH (FUNCTION = {Sql.Literal(column.Mask)});");
						summary.Add($"~ mask {name}.{column.Name}");
					}
				}
				else if (before.Computed is not null && column.Computed is not null)
				{
					// A computed column's expression cannot be altered: the column is dropped and
					// added back, and what depends on it is rebuilt around it.
					retyped.Add(column.Name);
					// The drop and the add are separate phases (40 and 74), so the column's
					// indexes and constraints, rebuilt in between, see the new column.
					Add(DropColumn, $"ALTER TABLE {name.Quoted} DROP COLUMN {Sql.Quote(column.Name)};");
					Add(AddColumn, $"ALTER TABLE {name.Quoted} ADD {ColumnDefinition(column)};");
					summary.Add($"~ computed column {name}.{column.Name}");
				}
				else
				{
					warnings.Add($"{name}.{column.Name}: changing identity, computed, sparse, ROWGUIDCOL, period or encryption settings needs the table rebuilt; not scripted. Write this part by hand.");
				}
			}

			foreach (Column removedColumn in removed)
			{
				if (removedColumn.Default is not null)
				{
					Add(DropDefault, DropDefaultSql(name, removedColumn));
				}
				Add(DropColumn, $"ALTER TABLE {name.Quoted} DROP COLUMN {Sql.Quote(removedColumn.Name)};");
				summary.Add($"- column {name}.{removedColumn.Name}");
				// Dropping a computed column loses no stored data, so it is listed in the summary
				// but not flagged as data loss.
				if (removedColumn.Computed is null)
				{
					Loss($"drops column {name}.{removedColumn.Name} and its data");
				}
			}
			foreach (Column column in added)
			{
				Add(AddColumn, $"ALTER TABLE {name.Quoted} ADD {ColumnDefinition(column)};");
				summary.Add($"+ column {name}.{column.Name} {column.Type}");
				// Identity, computed and generated-always columns fill existing rows themselves,
				// so they need no default.
				if (!column.Nullable && column.Default is null && column.Identity is null && column.Computed is null && column.GeneratedAlways is null)
				{
					warnings.Add($"{name}.{column.Name} is added NOT NULL without a default: the deploy fails if the table has rows. Add a default, or add it NULL, fill it, then make it NOT NULL.");
				}
			}
			// Compares the order of surviving columns with each renamed column mapped back to its
			// old name. For example old (a,b,c) and new (a,x,c), where b was renamed to x, maps
			// back to (a,b,c) and gives no warning.
			if (!now.Columns.Where(c => oldColumns.ContainsKey(c.Name) || renames.ContainsValue(c.Name)).Select(c => renames.FirstOrDefault(r => r.Value == c.Name).Key ?? c.Name).SequenceEqual(old.Columns.Where(c => newColumns.ContainsKey(c.Name) || renames.ContainsKey(c.Name)).Select(c => c.Name), StringComparer.OrdinalIgnoreCase))
			{
				warnings.Add($"{name}: the column order differs; trek does not reorder columns (it needs a table rebuild). Queries should name columns.");
			}

			foreach (Column column in now.Columns.Where(c => oldColumns.ContainsKey(c.Name)))
			{
				Column before = oldColumns[column.Name];
				// Includes retyped columns because SQL Server refuses ALTER COLUMN while a default
				// is bound to it.
				if (!Equals(before.Default, column.Default) || retyped.Contains(column.Name))
				{
					// A retyped column's default is dropped and re-created around the change even
					// when the definition read back identical.
					if (before.Default is not null && before.Computed is null)
					{
						Add(DropDefault, DropDefaultSql(name, before));
					}
					if (column.Default is not null && column.Computed is null)
					{
						Add(AddDefault, AddDefaultSql(name, column));
					}
					// Changes that only rebuild a default, with the same definition on both sides,
					// are left out of the summary.
					if (!Equals(before.Default?.Definition, column.Default?.Definition))
					{
						summary.Add($"~ default {name}.{column.Name}: {before.Default?.Definition ?? "none"} -> {column.Default?.Definition ?? "none"}");
					}
				}
			}

			// True when any of the given columns was retyped or renamed, on either its old or its
			// new name.
			bool Touched(IEnumerable<string> columns) => columns.Any(c => retyped.Contains(c) || renames.ContainsKey(c) || renames.ContainsValue(c));

			// A key is rebuilt when it changed, or when one of its columns was retyped or renamed,
			// because ALTER COLUMN cannot change a key column while the key exists.
			if (!KeyChanged(old.PrimaryKey, now.PrimaryKey) && (old.PrimaryKey is not { } o || !Touched(o.Columns.Select(c => c.Name))))
			{
				// the key and its columns are unchanged
			}
			else
			{
				// Foreign keys in other tables that point at this table are dropped around the key
				// rebuild.
				rebuildForeignKeys.Add(name.Key);
				if (old.PrimaryKey is not null)
				{
					Add(DropKey, DropKeySql(name, old.PrimaryKey));
				}
				if (now.PrimaryKey is not null)
				{
					Add(AddKey, $"ALTER TABLE {name.Quoted} ADD {KeyClause(now.PrimaryKey)};");
				}
				// A key that is rebuilt only around a column change is left out of the summary.
				if (KeyChanged(old.PrimaryKey, now.PrimaryKey))
				{
					summary.Add($"~ primary key {name}");
				}
			}

			// An unnamed unique constraint has no name to match, so its shape stands in as the
			// key.
			Pair(old.Uniques, now.Uniques, u => u.Name ?? "<uq>" + u.Shape, (u1, u2) => !KeyChanged(u1, u2) && !Touched(u1.Columns.Select(c => c.Name)),
				u => { Add(DropKey, DropKeySql(name, u)); rebuildForeignKeys.Add(name.Key); },
				u => Add(AddKey, $"ALTER TABLE {name.Quoted} ADD {KeyClause(u)};"),
				u => $"unique constraint {name}.{u.Name ?? string.Join(",", u.Columns.Select(c => c.Name))}");
			Pair(old.Indexes, now.Indexes, i => i.Name, (i1, i2) => i1.Shape == i2.Shape && !Touched(i1.Columns.Select(c => c.Name).Concat(i1.Included)),
				i => { Add(DropIndex, $"DROP INDEX {Sql.Quote(i.Name)} ON {name.Quoted};"); rebuildForeignKeys.Add(name.Key); },
				i => Add(CreateIndex, CreateIndexSql(name, i)), i => $"index {name}.{i.Name}");
			// A check that names a retyped column is rebuilt, matched on the bracketed column name
			// inside its definition.
			Pair(old.Checks, now.Checks, c => c.Match, (c1, c2) => c1.Definition == c2.Definition && c1.Disabled == c2.Disabled && !retyped.Any(r => c1.Definition.Contains("[" + r + "]", StringComparison.OrdinalIgnoreCase)),
				c => Add(DropCheck, DropCheckSql(name, c)), c => Add(AddCheck, AddCheckSql(name, c)), c => $"check {name}.{c.Name ?? c.Definition}");
			Pair(old.ForeignKeys, now.ForeignKeys, f => f.Match, (f1, f2) => f1.Shape == f2.Shape && !Touched(f1.Columns),
				f => { Add(DropForeignKey, DropForeignKeySql(name, f)); droppedForeignKeys.Add(name.Key + "\n" + f.Match); }, f => Add(AddForeignKey, AddForeignKeySql(name, f)), f => $"foreign key {name}.{f.Name ?? string.Join(",", f.Columns)}");

			if (retyped.Count > 0 || renames.Count > 0)
			{
				// Foreign keys in other tables may reference the retyped or renamed columns, so
				// they are rebuilt around the change.
				rebuildForeignKeys.Add(name.Key);
			}

			// Only the data space name and partition column are compared, so a change that keeps
			// both of these is not reported.
			if (!Equals(old.DataSpace?.Name, now.DataSpace?.Name) || old.DataSpace?.PartitionColumn != now.DataSpace?.PartitionColumn || old.Compression != now.Compression)
			{
				warnings.Add($"{name}: moving the table to another filegroup or partition scheme, or changing its compression, rebuilds it; not scripted. Rebuild the clustered index by hand (ALTER INDEX ... REBUILD / CREATE ... WITH (DROP_EXISTING = ON)).");
			}
			// Turning system versioning on or off, or changing its period or history table, is a
			// different statement than any option; it is left out rather than emitted half-right.
			bool versioningChanged = (old.Temporal is null) != (now.Temporal is null)
				|| old.Temporal is { } oldPeriod && now.Temporal is { } newPeriod
					&& (oldPeriod.Start != newPeriod.Start || oldPeriod.End != newPeriod.End
						|| !Equals(oldPeriod.History?.Key, newPeriod.History?.Key) && !(oldPeriod.HistoryNamedBySystem && newPeriod.HistoryNamedBySystem));
			if (versioningChanged)
			{
				warnings.Add($"{name}: turning system versioning on or off, or changing its period or history table, is not scripted. Write it by hand (see 'Temporal tables and partitions' in the docs).");
			}
			else if (old.Temporal is { } oldTemporal && now.Temporal is { } newTemporal && oldTemporal.Retention != newTemporal.Retention)
			{
				// Retention is the one part that is scripted.
				Add(AlterTemporal, $"ALTER TABLE {name.Quoted} SET (SYSTEM_VERSIONING = ON ({(newTemporal.History is { } h && !newTemporal.HistoryNamedBySystem ? $"HISTORY_TABLE = {h.Quoted}, " : string.Empty)}HISTORY_RETENTION_PERIOD = {newTemporal.Retention ?? "INFINITE"}));");
				summary.Add($"~ history retention {name}: {oldTemporal.Retention ?? "infinite"} -> {newTemporal.Retention ?? "infinite"}");
			}
			// Only unsupported features that are new since the old side are reported.
			foreach (string lost in now.Unsupported.Except(old.Unsupported))
			{
				warnings.Add($"{name}: {lost} is not scripted; add it by hand.");
			}
		}

		private static bool SameExceptAlterable(Column before, Column after) =>
			before.Identity == after.Identity && before.Computed == after.Computed && before.Persisted == after.Persisted
			&& before.Sparse == after.Sparse && before.RowGuid == after.RowGuid && before.GeneratedAlways == after.GeneratedAlways
			&& before.Hidden == after.Hidden && Equals(before.Encryption, after.Encryption);

		private static bool KeyChanged(KeyConstraint? before, KeyConstraint? after) =>
			before is null != (after is null) || before is not null && (before.Shape != after!.Shape || before.Name != after.Name);

		/// <summary>
		/// Compares named things by identity, not by position: an index or constraint that only
		/// moved in the list is not a change. What appears on only one side is dropped or added.
		/// </summary>
		private void Pair<T>(IReadOnlyList<T> before, IReadOnlyList<T> after, Func<T, string> key, Func<T, T, bool> same, Action<T> drop, Action<T> create, Func<T, string> describe)
		{
			// When two items share a key, only the first one is kept and the others are ignored.
			Dictionary<string, T> old = before.GroupBy(key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
			Dictionary<string, T> @new = after.GroupBy(key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
			foreach ((string name, T value) in old)
			{
				if (!@new.TryGetValue(name, out T? other))
				{
					drop(value);
					summary.Add($"- {describe(value)}");
				}
				else if (!same(value, other))
				{
					drop(value);
					create(other);
					// One that is rebuilt but otherwise identical is left out of the summary.
					if (!same(other, value) || !EqualityComparer<T>.Default.Equals(value, other))
					{
						summary.Add($"~ {describe(other)}");
					}
				}
			}
			foreach ((string name, T value) in @new.Where(kv => !old.ContainsKey(kv.Key)))
			{
				create(value);
				summary.Add($"+ {describe(value)}");
			}
		}

		/// <summary>A column as it is declared in CREATE TABLE or ADD; both allow the full set.</summary>
		private static string ColumnDefinition(Column c)
		{
			if (c.Computed is not null)
			{
				// NOT NULL is only allowed on a persisted computed column.
				return $"{Sql.Quote(c.Name)} AS {c.Computed}{(c.Persisted ? " PERSISTED" : string.Empty)}{(c.Persisted && !c.Nullable ? " NOT NULL" : string.Empty)}";
			}
			StringBuilder sql = new(Sql.Quote(c.Name) + " " + c.Type);
			if (c.Collation is not null)
			{
				sql.Append(" COLLATE ").Append(c.Collation);
			}
			if (c.Identity is { } identity)
			{
				sql.Append($" IDENTITY({identity.Seed}, {identity.Increment})");
			}
			if (c.Sparse)
			{
				sql.Append(" SPARSE");
			}
			if (c.RowGuid)
			{
				sql.Append(" ROWGUIDCOL");
			}
			if (c.GeneratedAlways is { } always)
			{
				// GENERATED ALWAYS before NULL/NOT NULL.
				sql.Append(" GENERATED ALWAYS AS ").Append(always).Append(c.Hidden ? " HIDDEN" : string.Empty);
			}
			if (c.Mask is { } mask)
			{
				sql.Append($" MASKED WITH (FUNCTION = {Sql.Literal(mask)})");
			}
			if (c.Encryption is { } encryption)
			{
				// The algorithm is written as the literal it was read as, without its leading N.
				sql.Append($" ENCRYPTED WITH (COLUMN_ENCRYPTION_KEY = {Sql.Quote(encryption.Key)}, ENCRYPTION_TYPE = {encryption.Type}, ALGORITHM = {Sql.Literal(encryption.Algorithm)[1..]})");
			}
			sql.Append(c.Nullable ? " NULL" : " NOT NULL");
			if (c.Default is { } @default)
			{
				sql.Append(@default.Name is null ? string.Empty : " CONSTRAINT " + Sql.Quote(@default.Name)).Append(" DEFAULT ").Append(@default.Definition);
			}
			return sql.ToString();
		}

		/// <summary>A PRIMARY KEY or UNIQUE clause, for both CREATE TABLE and ADD CONSTRAINT.</summary>
		private static string KeyClause(KeyConstraint k)
		{
			StringBuilder sql = new((k.Name is null ? string.Empty : "CONSTRAINT " + Sql.Quote(k.Name) + " ") + (k.Primary ? "PRIMARY KEY" : "UNIQUE") + (k.Clustered ? " CLUSTERED" : " NONCLUSTERED"));
			sql.Append(" (").Append(string.Join(", ", k.Columns.Select(c => Sql.Quote(c.Name) + (c.Descending ? " DESC" : string.Empty)))).Append(')');
			// A key is placed on a data space only when that space is a partition scheme; a
			// filegroup is left to the table.
			if (k.DataSpace is { PartitionColumn: not null } space)
			{
				sql.Append(" ON ").Append(space.Script);
			}
			return sql.ToString();
		}

		private static string CreateIndexSql(ObjectName table, IndexDefinition i)
		{
			StringBuilder sql = new("CREATE ");
			if (i.Kind.EndsWith("COLUMNSTORE", StringComparison.Ordinal))
			{
				sql.Append($"{i.Kind} INDEX {Sql.Quote(i.Name)} ON {table.Quoted}");
				if (i.Kind.StartsWith("NONCLUSTERED", StringComparison.Ordinal))
				{
					// A nonclustered columnstore lists its columns; the clustered keeps the table's.
					sql.Append(" (").Append(string.Join(", ", i.Included.Select(Sql.Quote))).Append(')');
				}
			}
			else
			{
				sql.Append(i.Unique ? "UNIQUE " : string.Empty).Append(i.Kind);
				sql.Append($" INDEX {Sql.Quote(i.Name)} ON {table.Quoted} (");
				sql.Append(string.Join(", ", i.Columns.Select(c => Sql.Quote(c.Name) + (c.Descending ? " DESC" : string.Empty)))).Append(')');
				if (i.Included.Count > 0)
				{
					sql.Append(" INCLUDE (").Append(string.Join(", ", i.Included.Select(Sql.Quote))).Append(')');
				}
				if (i.Filter is not null)
				{
					sql.Append(" WHERE ").Append(i.Filter);
				}
			}
			if (i.Compression is { } compression)
			{
				sql.Append($" WITH (DATA_COMPRESSION = {compression})");
			}
			if (i.DataSpace is { } space && (space.PartitionColumn is not null || !space.Name.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)))
			{
				// ON PRIMARY is the database default and is left off, as in CREATE TABLE.
				sql.Append(" ON ").Append(space.Script);
			}
			return sql.Append(';').ToString();
		}

		private static string AddForeignKeySql(ObjectName table, ForeignKey f)
		{
			StringBuilder sql = new($"ALTER TABLE {table.Quoted} WITH {(f.NotTrusted ? "NOCHECK" : "CHECK")} ADD ");
			sql.Append(f.Name is null ? string.Empty : "CONSTRAINT " + Sql.Quote(f.Name) + " ");
			sql.Append($"FOREIGN KEY ({string.Join(", ", f.Columns.Select(Sql.Quote))}) REFERENCES {f.Referenced.Quoted} ({string.Join(", ", f.ReferencedColumns.Select(Sql.Quote))})");
			if (f.OnDelete != "NO ACTION")
			{
				sql.Append(" ON DELETE ").Append(f.OnDelete);
			}
			if (f.OnUpdate != "NO ACTION")
			{
				sql.Append(" ON UPDATE ").Append(f.OnUpdate);
			}
			sql.Append(';');
			// A disabled key is only re-disabled when it has a name, since NOCHECK CONSTRAINT has
			// to name it.
			if (f.Disabled && f.Name is not null)
			{
				sql.Append($"\nALTER TABLE {table.Quoted} NOCHECK CONSTRAINT {Sql.Quote(f.Name)};");
			}
			return sql.ToString();
		}

		private static string AddCheckSql(ObjectName table, CheckConstraint c)
		{
			string sql = $"ALTER TABLE {table.Quoted} WITH CHECK ADD {(c.Name is null ? string.Empty : "CONSTRAINT " + Sql.Quote(c.Name) + " ")}CHECK {c.Definition};";
			// A disabled check is added WITH CHECK and then disabled, so existing rows are
			// validated before it is turned off.
			return c.Disabled && c.Name is not null ? sql + $"\nALTER TABLE {table.Quoted} NOCHECK CONSTRAINT {Sql.Quote(c.Name)};" : sql;
		}

		private static string AddDefaultSql(ObjectName table, Column c) =>
			$"ALTER TABLE {table.Quoted} ADD {(c.Default!.Name is null ? string.Empty : "CONSTRAINT " + Sql.Quote(c.Default.Name) + " ")}DEFAULT {c.Default.Definition} FOR {Sql.Quote(c.Name)};";

		/// <summary>
		/// Drops the constraint found by SQL at run time. An inline default constraint gets a
		/// system-generated name, so the name is looked up rather than guessed.
		/// </summary>
		private static string DropByLookup(ObjectName table, string lookup) =>
			$"DECLARE @name sysname = ({lookup});\n" +
			$"DECLARE @drop nvarchar(max) = N'ALTER TABLE {Escape(table.Quoted)} DROP CONSTRAINT ' + QUOTENAME(@name);\n" +
			"IF @name IS NOT NULL EXEC (@drop);";

		private static string DropDefaultSql(ObjectName table, Column c) =>
			c.Default!.Name is { } name
				? $"ALTER TABLE {table.Quoted} DROP CONSTRAINT {Sql.Quote(name)};"
				: DropByLookup(table, "SELECT d.name FROM sys.default_constraints d JOIN sys.columns c ON c.object_id = d.parent_object_id AND c.column_id = d.parent_column_id" +
					$" WHERE d.parent_object_id = OBJECT_ID(N'{Escape(table.Quoted)}') AND c.name = {Sql.Literal(c.Name)}");

		private static string DropKeySql(ObjectName table, KeyConstraint k) =>
			k.Name is { } name
				? $"ALTER TABLE {table.Quoted} DROP CONSTRAINT {Sql.Quote(name)};"
				: DropByLookup(table, !k.Primary
					? $"SELECT k.name FROM sys.key_constraints k WHERE k.parent_object_id = OBJECT_ID(N'{Escape(table.Quoted)}') AND k.type = 'UQ' AND {ColumnList("sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id WHERE ic.object_id = k.parent_object_id AND ic.index_id = k.unique_index_id AND ic.key_ordinal > 0", "ic.key_ordinal")} = {Sql.Literal(string.Join(",", k.Columns.Select(c => c.Name)))}"
					: "SELECT name FROM sys.key_constraints WHERE parent_object_id = OBJECT_ID(N'" + Escape(table.Quoted) + "') AND type = 'PK'");

		private static string DropCheckSql(ObjectName table, CheckConstraint c) =>
			c.Name is { } name
				? $"ALTER TABLE {table.Quoted} DROP CONSTRAINT {Sql.Quote(name)};"
				: DropByLookup(table, "SELECT name FROM sys.check_constraints WHERE parent_object_id = OBJECT_ID(N'" + Escape(table.Quoted) + "') AND definition = " + Sql.Literal(c.Definition));

		private static string DropForeignKeySql(ObjectName table, ForeignKey f) =>
			f.Name is { } name
				? $"ALTER TABLE {table.Quoted} DROP CONSTRAINT {Sql.Quote(name)};"
				: DropByLookup(table, $"SELECT fk.name FROM sys.foreign_keys fk WHERE fk.parent_object_id = OBJECT_ID(N'{Escape(table.Quoted)}') AND fk.referenced_object_id = OBJECT_ID(N'{Escape(f.Referenced.Quoted)}')" +
					$" AND {ColumnList("sys.foreign_key_columns fkc JOIN sys.columns c ON c.object_id = fkc.parent_object_id AND c.column_id = fkc.parent_column_id WHERE fkc.constraint_object_id = fk.object_id", "fkc.constraint_column_id")} = {Sql.Literal(string.Join(",", f.Columns))}");

		private static string ColumnList(string fromWhere, string orderBy) =>
			$"STUFF((SELECT N',' + c.name FROM {fromWhere} ORDER BY {orderBy} FOR XML PATH(''), TYPE).value(N'.', N'nvarchar(max)'), 1, 1, N'')";

		private static string Escape(string text) => text.Replace("'", "''", StringComparison.Ordinal);

		/// <summary>
		/// Programmability is re-created as CREATE OR ALTER, in dependency order, and a scripted
		/// object that disappeared is dropped. A module whose type changed is dropped first, since
		/// OR ALTER cannot change it.
		/// </summary>
		private void Modules()
		{
			// Objects a repeatable script defines are left to that script; a difference in one is
			// only reported.
			foreach (string name in source.Modules.Keys.Union(target.Modules.Keys).Where(owned.Contains))
			{
				Module? before = source.Modules.GetValueOrDefault(name);
				Module? after = target.Modules.GetValueOrDefault(name);
				// Compares whole definition text, so even a whitespace difference counts as a
				// change.
				if (before?.Definition != after?.Definition)
				{
					warnings.Add($"{(after ?? before)!.Name} is defined by a repeatable script, so it is not part of the change; edit the repeatable instead.");
				}
			}

			List<Module> changes = [];
			foreach ((string name, Module after) in target.Modules.Where(m => !owned.Contains(m.Key)))
			{
				if (!source.Modules.TryGetValue(name, out Module? before))
				{
					changes.Add(after);
					summary.Add($"+ {Kind(after.Type)} {after.Name}");
					continue;
				}
				if (before.Definition == after.Definition)
				{
					continue;
				}
				if (before.Type != after.Type)
				{
					// OR ALTER cannot change a module's type.
					Add(DropModule, DropModuleSql(before));
				}
				changes.Add(after);
				summary.Add($"~ {Kind(after.Type)} {after.Name}");
			}
			// Dropped modules are ordered by the old model's references and then reversed, so a
			// dependent module is dropped before what it uses.
			foreach (Module dropped in Ordered(source.Modules.Values.Where(m => !owned.Contains(m.Name.Key) && !target.Modules.ContainsKey(m.Name.Key)), source).Reverse())
			{
				// Reverse the dependency order so dependents go before what they depend on.
				Add(DropModule, DropModuleSql(dropped));
				summary.Add($"- {Kind(dropped.Type)} {dropped.Name}");
			}
			foreach (Module module in Ordered(changes, target))
			{
				Add(CreateModule, CreateOrAlter(module.Definition));
			}

			// SCHEMABINDING blocks some changes to the tables it names, so the script says how to
			// work around it.
			if (changes.Any(m => SchemaBindingRegex().IsMatch(m.Definition))
				|| source.Modules.Values.Any(m => SchemaBindingRegex().IsMatch(m.Definition) && m.References.Any(r => target.Tables.ContainsKey(r) && source.Tables.ContainsKey(r) && source.Tables[r] != target.Tables[r])))
			{
				warnings.Add("schema-bound views or functions reference changed tables; SQL Server refuses some table changes while they exist. If the deploy fails, drop and re-create those modules around the change.");
			}
		}

		/// <summary>
		/// Orders modules so that what a module references comes before it, with triggers last.
		/// Only the given set is ordered.
		/// </summary>
		private static IEnumerable<Module> Ordered(IEnumerable<Module> modules, SqlServerModel model)
		{
			Dictionary<string, Module> set = modules.ToDictionary(m => m.Name.Key, StringComparer.OrdinalIgnoreCase);
			HashSet<string> done = new(StringComparer.OrdinalIgnoreCase);
			List<Module> result = [];
			void Visit(Module m, HashSet<string> path)
			{
				// A name already on the current path is a cycle and is cut short there, so the
				// walk always ends.
				if (done.Contains(m.Name.Key) || !path.Add(m.Name.Key))
				{
					return;
				}
				// Only references inside the set are followed; references are sorted so the output
				// order is stable between runs.
				foreach (string reference in m.References.Where(set.ContainsKey).Order(StringComparer.OrdinalIgnoreCase))
				{
					Visit(set[reference], path);
				}
				done.Add(m.Name.Key);
				result.Add(m);
			}
			// Triggers start after the other modules, and names are sorted, so the same input
			// always gives the same order.
			foreach (Module m in set.Values.OrderBy(m => m.Type == "TR" ? 1 : 0).ThenBy(m => m.Name.Key, StringComparer.OrdinalIgnoreCase))
			{
				Visit(m, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
			}
			return result;
		}

		private static string Kind(string type) => type switch { "V" => "view", "P" => "procedure", "TR" => "trigger", _ => "function" };

		/// <summary>
		/// The drop uses IF EXISTS, so it also runs when the module was dropped earlier in the
		/// script.
		/// </summary>
		private static string DropModuleSql(Module m) => $"DROP {Kind(m.Type).ToUpperInvariant()} IF EXISTS {m.Name.Quoted};";

		/// <summary>
		/// Turns a definition's CREATE into CREATE OR ALTER so a statement can be applied whether or
		/// not the object exists, without a branch in the script. A definition that already says OR
		/// ALTER, or that does not start with CREATE at all, is returned untouched. The match is on
		/// the first CREATE word past any leading whitespace and comments, so a header comment does
		/// not stop the rewrite, and OR ALTER lands right after CREATE.
		/// </summary>
		internal static string CreateOrAlter(string definition)
		{
			Match match = LeadingCreateRegex().Match(definition);
			if (!match.Success || match.Groups["orAlter"].Success)
			{
				return definition;
			}
			// Only the CREATE word is rewritten; everything before it, such as comments, and
			// everything after it is kept exactly.
			return definition[..match.Groups["create"].Index] + match.Groups["create"].Value + " OR ALTER" + definition[(match.Groups["create"].Index + match.Groups["create"].Length)..];
		}

		/// <summary>
		/// Leading whitespace, line comments and block comments are skipped; Singleline lets a
		/// block comment span lines.
		/// </summary>
		[GeneratedRegex(@"\A(?:\s+|--[^\n]*\n|/\*.*?\*/)*(?<create>CREATE)(?<orAlter>\s+OR\s+ALTER)?\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
		private static partial Regex LeadingCreateRegex();

		[GeneratedRegex(@"\bSCHEMABINDING\b", RegexOptions.IgnoreCase)]
		private static partial Regex SchemaBindingRegex();

		/// <summary>
		/// Alias types are created and dropped; one whose definition changed is reported rather than
		/// scripted, because the columns using it must change first. Table types are dropped and
		/// created again when they change.
		/// </summary>
		private void Types()
		{
			foreach ((string name, AliasType type) in target.AliasTypes)
			{
				if (!source.AliasTypes.TryGetValue(name, out AliasType? before))
				{
					Add(CreateType, $"CREATE TYPE {type.Name.Quoted} FROM {type.BaseType}{(type.Nullable ? " NULL" : " NOT NULL")};");
					summary.Add($"+ type {type.Name}");
				}
				else if (before != type)
				{
					warnings.Add($"type {type.Name} changed ({before.BaseType} -> {type.BaseType}); columns using it must be changed first. Not scripted.");
				}
			}
			foreach (AliasType type in source.AliasTypes.Values.Where(t => !target.AliasTypes.ContainsKey(t.Name.Key)))
			{
				Add(DropType, $"DROP TYPE {type.Name.Quoted};");
				summary.Add($"- type {type.Name}");
			}
			foreach ((string name, TableType type) in target.TableTypes)
			{
				if (source.TableTypes.TryGetValue(name, out TableType? before) && before.Shape == type.Shape)
				{
					continue;
				}
				// A table type cannot be altered: it is dropped and created again, which SQL Server
				// refuses while a procedure uses it.
				List<string> columns = [.. type.Columns.Select(ColumnDefinition)];
				if (type.PrimaryKey is { } primary)
				{
					// The key is written without its name, because a constraint inside a table
					// type cannot carry a name.
					columns.Add(KeyClause(primary with { Name = null }));
				}
				columns.AddRange(type.Checks.Select(c => "CHECK " + c.Definition));
				if (before is not null)
				{
					Add(DropType, $"DROP TYPE {type.Name.Quoted};");
					warnings.Add($"table type {type.Name} is dropped and re-created; procedures that use it as a parameter must be dropped first and re-created after.");
				}
				Add(CreateType, $"CREATE TYPE {type.Name.Quoted} AS TABLE (\n    {string.Join(",\n    ", columns)});");
				summary.Add($"{(before is null ? "+" : "~")} table type {type.Name}");
			}
			foreach (TableType type in source.TableTypes.Values.Where(t => !target.TableTypes.ContainsKey(t.Name.Key)))
			{
				Add(DropType, $"DROP TYPE {type.Name.Quoted};");
				summary.Add($"- table type {type.Name}");
			}
		}

		private void Sequences()
		{
			foreach ((string name, Sequence sequence) in target.Sequences)
			{
				if (!source.Sequences.TryGetValue(name, out Sequence? before))
				{
					// A null Cache means NO CACHE, an empty Cache means CACHE with the server's
					// default size, and any other value is the cache size.
					Add(CreateSequence, $"CREATE SEQUENCE {sequence.Name.Quoted} AS {sequence.Type} START WITH {sequence.Start} INCREMENT BY {sequence.Increment} MINVALUE {sequence.Minimum} MAXVALUE {sequence.Maximum} {(sequence.Cycle ? "CYCLE" : "NO CYCLE")} {(sequence.Cache is null ? "NO CACHE" : sequence.Cache.Length == 0 ? "CACHE" : "CACHE " + sequence.Cache)};");
					summary.Add($"+ sequence {sequence.Name}");
				}
				else if ((before with { Start = sequence.Start }) != sequence)
				{
					// The start value is not compared or altered, so the counter is not rewound.
					if (before.Type != sequence.Type)
					{
						warnings.Add($"sequence {sequence.Name} changed type; not scripted.");
					}
					else
					{
						// This ALTER uses the CreateSequence phase, after tables are dropped and
						// before they are created.
						Add(CreateSequence, $"ALTER SEQUENCE {sequence.Name.Quoted} INCREMENT BY {sequence.Increment} MINVALUE {sequence.Minimum} MAXVALUE {sequence.Maximum} {(sequence.Cycle ? "CYCLE" : "NO CYCLE")} {(sequence.Cache is null ? "NO CACHE" : sequence.Cache.Length == 0 ? "CACHE" : "CACHE " + sequence.Cache)};");
						summary.Add($"~ sequence {sequence.Name}");
					}
				}
			}
			foreach (Sequence sequence in source.Sequences.Values.Where(s => !target.Sequences.ContainsKey(s.Name.Key)))
			{
				Add(DropSequence, $"DROP SEQUENCE {sequence.Name.Quoted};");
				summary.Add($"- sequence {sequence.Name}");
			}
		}

		private void Synonyms()
		{
			foreach ((string name, Synonym synonym) in target.Synonyms)
			{
				if (source.Synonyms.TryGetValue(name, out Synonym? before) && before.Target == synonym.Target)
				{
					continue;
				}
				// There is no ALTER SYNONYM; re-pointing one is a drop and a create.
				if (before is not null)
				{
					Add(DropSynonym, $"DROP SYNONYM {synonym.Name.Quoted};");
				}
				Add(CreateSynonym, $"CREATE SYNONYM {synonym.Name.Quoted} FOR {synonym.Target};");
				summary.Add($"{(before is null ? "+" : "~")} synonym {synonym.Name}");
			}
			foreach (Synonym synonym in source.Synonyms.Values.Where(s => !target.Synonyms.ContainsKey(s.Name.Key)))
			{
				Add(DropSynonym, $"DROP SYNONYM {synonym.Name.Quoted};");
				summary.Add($"- synonym {synonym.Name}");
			}
		}

		private void Partitions()
		{
			foreach ((string name, PartitionFunction function) in target.PartitionFunctions)
			{
				if (!source.PartitionFunctions.TryGetValue(name, out PartitionFunction? before))
				{
					Add(CreatePartitionFunction, $"CREATE PARTITION FUNCTION {Sql.Quote(function.Name)} ({function.Type}) AS RANGE {(function.RangeRight ? "RIGHT" : "LEFT")} FOR VALUES ({string.Join(", ", function.Boundaries.Select(v => Quote(function, v)))});");
					summary.Add($"+ partition function {function.Name}");
					continue;
				}
				if (before.Type != function.Type || before.RangeRight != function.RangeRight)
				{
					// SQL Server has no ALTER that changes the type or the direction of a boundary
					// function; it is re-created along with its schemes and everything partitioned
					// on it, which is too much to decide a script for on the reader's behalf.
					warnings.Add($"partition function {function.Name} changed type or direction; it must be re-created with everything on it. Not scripted.");
					continue;
				}
				List<PartitionScheme> schemes = [.. target.PartitionSchemes.Values.Where(s => s.Function.Equals(function.Name, StringComparison.OrdinalIgnoreCase))];
				// Merges come before splits; each split first points the function's schemes at the
				// filegroup the new partition goes to.
				foreach (string boundary in before.Boundaries.Except(function.Boundaries))
				{
					Add(AlterPartitions, $"ALTER PARTITION FUNCTION {Sql.Quote(function.Name)}() MERGE RANGE ({Quote(function, boundary)});");
					summary.Add($"- partition boundary {function.Name} {boundary}");
				}
				foreach (string boundary in function.Boundaries.Except(before.Boundaries))
				{
					// NEXT USED must be set on every scheme of the function before a split; a
					// scheme with no filegroups falls back to PRIMARY.
					string next = string.Join("\n", schemes.Select(s => $"ALTER PARTITION SCHEME {Sql.Quote(s.Name)} NEXT USED {(Sql.Quote(s.Filegroups.LastOrDefault() ?? "PRIMARY"))};"));
					Add(AlterPartitions, $"{next}\nALTER PARTITION FUNCTION {Sql.Quote(function.Name)}() SPLIT RANGE ({Quote(function, boundary)});".Trim());
					summary.Add($"+ partition boundary {function.Name} {boundary}");
				}
				if (!before.Boundaries.SequenceEqual(function.Boundaries))
				{
					// A scheme that keeps a spare filegroup after the change keeps it marked as
					// NEXT USED.
					foreach (PartitionScheme scheme in schemes.Where(s => s.Filegroups.Count > function.Boundaries.Count + 1))
					{
						// A scheme with more filegroups than partitions gets its last one as NEXT USED.
						Add(AlterPartitions, $"ALTER PARTITION SCHEME {Sql.Quote(scheme.Name)} NEXT USED {Sql.Quote(scheme.Filegroups[^1])};");
					}
					warnings.Add($"partition function {function.Name}: splitting or merging partitions that hold rows moves data and locks the tables on it.");
				}
			}
			foreach (PartitionFunction function in source.PartitionFunctions.Values.Where(f => !target.PartitionFunctions.ContainsKey(f.Name)))
			{
				Add(DropFunction, $"DROP PARTITION FUNCTION {Sql.Quote(function.Name)};");
				summary.Add($"- partition function {function.Name}");
			}
			foreach ((string name, PartitionScheme scheme) in target.PartitionSchemes)
			{
				if (!source.PartitionSchemes.TryGetValue(name, out PartitionScheme? before))
				{
					Add(CreateScheme, $"CREATE PARTITION SCHEME {Sql.Quote(scheme.Name)} AS PARTITION {Sql.Quote(scheme.Function)} TO ({string.Join(", ", scheme.Filegroups.Select(Sql.Quote))});");
					summary.Add($"+ partition scheme {scheme.Name}");
				}
				else if (before.Function != scheme.Function || !before.Filegroups.Distinct().Order().SequenceEqual(scheme.Filegroups.Distinct().Order()))
				{
					warnings.Add($"partition scheme {scheme.Name} changed function or filegroups; not scripted.");
				}
			}
			foreach (PartitionScheme scheme in source.PartitionSchemes.Values.Where(s => !target.PartitionSchemes.ContainsKey(s.Name)))
			{
				Add(DropScheme, $"DROP PARTITION SCHEME {Sql.Quote(scheme.Name)};");
				summary.Add($"- partition scheme {scheme.Name}");
			}
		}

		/// <summary>
		/// A boundary value as written in the script: as a quoted literal when the function's
		/// boundaries need quoting, otherwise as it was read.
		/// </summary>
		internal static string Quote(PartitionFunction function, string literal) => function.QuoteBoundaries ? Sql.Literal(literal) : literal;
	}
}
