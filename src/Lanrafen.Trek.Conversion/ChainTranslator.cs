/*
 * Translates schema code between dialects that have no direct translator by running it through two
 * translators in turn: one from the source into PostgreSQL, then one from PostgreSQL into the
 * target. The constructor builds two inner contexts, and the second works over a schema re-stated
 * from the first, so the second stage resolves names and types as they came out of the first.
 * Expressions and predicates pass straight through both stages. Code objects are all converted to
 * PostgreSQL together on the first Code call. Issues raised in either inner context are copied
 * into the outer context after each call and credited to the object being translated.
 */
using System.Linq;
using System.Text;
using Lanrafen.Trek.Conversion.MySql;
using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Conversion.Sqlite;
using Lanrafen.Trek.Conversion.TSqlToPg;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion;

/// <summary>
/// Two-step translation through a PostgreSQL intermediate schema, for the
/// directions the direct translators don't cover. Objects are first translated
/// to PostgreSQL, the result becomes a <see cref="PortableSchema"/>, and that
/// schema goes through the target's PostgreSQL translator.
///
/// The cost is that a feature the intermediate doesn't model is lost before the
/// last step sees it.
/// </summary>
sealed class ChainTranslator : ITranslator
{
	readonly ConversionContext outer;
	readonly ConversionContext first;
	readonly ConversionContext second;
	readonly IIntermediateTranslator stage1;
	readonly ITranslator stage2;
	/// <summary>
	/// Stage-one output for each code object, keyed by reference identity so objects that compare
	/// equal by value still get their own entries; null until the first Code call fills it.
	/// </summary>
	Dictionary<PortableCode, IReadOnlyList<PortableCode>>? intermediates;
	/// <summary>
	/// How many issues in the first and second contexts have already been copied to the outer
	/// context; Merge forwards only the issues beyond these counts.
	/// </summary>
	int firstIssues, secondIssues;

	public ChainTranslator(ConversionContext outer)
	{
		this.outer = outer;

		first = new ConversionContext(outer.Schema, new ConversionOptions
		{
			TargetProvider = "postgresql",
			Names = outer.Names.Style,
			CaseSensitive = !outer.CaseInsensitiveCollation
		});
		stage1 = outer.Source switch
		{
			Dialect.SqlServer => new TSqlToPgTranslator(first),
			Dialect.Sqlite => new SqliteToPgTranslator(first),
			Dialect.MySql => new MySqlToPgTranslator(first),
			_ => throw new InvalidOperationException($"No chain from {outer.Source}.")
		};

		// Names were already chosen in stage one, so the second stage keeps them as they are
		// instead of restyling them.
		second = new ConversionContext(IntermediateSchema(first), new ConversionOptions
		{
			TargetProvider = outer.TargetProvider,
			Names = NameStyle.Keep,
			CaseSensitive = !outer.CaseInsensitiveCollation
		});
		stage2 = outer.Target switch
		{
			Dialect.Sqlite => new PgToSqliteTranslator(second),
			Dialect.SqlServer => new PgToTSqlTranslator(second),
			Dialect.MySql => new PgToMySqlTranslator(second),
			_ => throw new InvalidOperationException($"No chain to {outer.Target}.")
		};
	}

	/// <summary>
	/// The source re-stated as PostgreSQL: the same names and shapes, the types
	/// the intermediate translator has already rewritten as PostgreSQL types.
	/// </summary>
	static PortableSchema IntermediateSchema(ConversionContext first)
	{
		PortableName Target(PortableName name) => first.TargetName(name);

		var schema = new PortableSchema
		{
			SourceProvider = "postgresql",
			DefaultSchema = "public",
			CaseInsensitive = first.Schema.CaseInsensitive,
			Collation = first.Schema.Collation
		};
		// Schema names are mapped as in stage one; "public" is left out because it is the default
		// schema here, and duplicates are dropped where several source schemas map to one name.
		schema.Schemas.AddRange(first.Schema.Schemas.Select(first.Names.Schema).Where(s => s != "public").Distinct(StringComparer.Ordinal));
		// Each table keeps its shape, but table, column and referenced names become their
		// stage-one target names and column types become their PostgreSQL mapping, so key and
		// foreign-key columns still match the renamed columns.
		foreach (var t in first.Schema.Tables)
			schema.Tables.Add(new PortableTable(
				Target(t.Name),
				t.Columns.Select(c => new PortableColumn(first.Names.Name(c.Name),
					TypeMapper.Map(c.Type, first).Type, c.Nullable) { Identity = c.Identity }).ToList(),
				t.PrimaryKey is null ? null : t.PrimaryKey with { Columns = t.PrimaryKey.Columns.Select(first.Names.Name).ToList() },
				t.Uniques.Select(u => u with { Columns = u.Columns.Select(first.Names.Name).ToList() }).ToList(),
				[],
				t.ForeignKeys.Select(f => f with
					{
						Columns = f.Columns.Select(first.Names.Name).ToList(),
						Referenced = Target(f.Referenced),
						ReferencedColumns = f.ReferencedColumns.Select(first.Names.Name).ToList()
					}).ToList(),
				[]));
		schema.Domains.AddRange(first.Schema.Domains.Select(d => d with { Name = first.TargetName(d.Name), BaseType = TypeMapper.Map(d.BaseType, first).Type }));
		schema.Sequences.AddRange(first.Schema.Sequences.Select(s => s with { Name = first.TargetName(s.Name) }));
		return schema;
	}

	void Merge(string owner)
	{
		// Issues from both stages are credited to owner. Advancing the counters afterwards stops
		// the next call from repeating them, so each translation call ends with Merge.
		foreach (var issue in first.Issues.Skip(firstIssues).Concat(second.Issues.Skip(secondIssues)))
			outer.Issue(owner, issue.Message);
		firstIssues = first.Issues.Count;
		secondIssues = second.Issues.Count;
	}

	public string Expression(string expression, ExpressionSite site)
	{
		var middle = stage1.Expression(expression, site);
		var result = stage2.Expression(middle, site);
		Merge(site.Owner);
		return result;
	}

	public string Predicate(string predicate, ExpressionSite site)
	{
		var middle = stage1.Predicate(predicate, site);
		var result = stage2.Predicate(middle, site);
		Merge(site.Owner);
		return result;
	}

	public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
	{
		// All objects go through stage one at once so that second.Schema.Code holds every
		// intermediate object before any stage-two call resolves references against it.
		if (intermediates is null)
		{
			intermediates = new Dictionary<PortableCode, IReadOnlyList<PortableCode>>(ReferenceEqualityComparer.Instance);
			foreach (var item in all)
			{
				var start = first.Issues.Count;
				intermediates[item] = stage1.Intermediate(item, all);
				foreach (var issue in first.Issues.Skip(start))
					outer.Issue(item.Name.ToString(), issue.Message);
			}
			// Stage-one issues were already forwarded item by item, so the counter moves past them
			// here.
			firstIssues = first.Issues.Count;
			second.Schema.Code.AddRange(intermediates.Values.SelectMany(v => v));
		}

		// An object that was not in the first all list is converted on demand, and its output is
		// not added to the second schema.
		var produced = intermediates.GetValueOrDefault(code) ?? stage1.Intermediate(code, all);
		var everything = second.Schema.Code;
		var runs = produced.Select(p => stage2.Code(p, everything)).Where(r => r.Script.Length > 0).ToList();

		// The query is deferred, so when it runs below it also sees the issues that Merge forwards
		// on the next line.
		var warnings = outer.Issues.Where(i => i.Object == code.Name.ToString()).Select(i => i.Message);
		Merge(code.Name.ToString());
		// When every stage-two run is empty, an empty result is returned, but its issues stay
		// recorded in the outer context.
		if (runs.Count == 0)
			return new TranslatedCode(code, string.Empty, string.Empty, string.Empty, []);

		var messages = warnings.Concat(runs.SelectMany(r => r.Issues)).Distinct().ToList();
		// Each run's leading comment lines are dropped so that the single header built below is
		// the only one at the top of the file.
		var body = string.Join("\n", runs.Select(r => string.Join('\n', r.Script.Split('\n').SkipWhile(l => l.StartsWith("--", StringComparison.Ordinal)))));
		// For example, two distinct messages give " 2 item(s) to review" followed by two "-- * "
		// lines, with each message flattened to a single line.
		var note = new StringBuilder($"-- Converted by trek convert from {outer.SourceDisplay} {code.Kind.ToString().ToLowerInvariant()} {code.Name} (by way of PostgreSQL).")
			.Append(messages.Count == 0 ? " Check it before deploying.\n" : $" {messages.Count} item(s) to review (search for 'REVIEW trek convert').\n");
		foreach (var message in messages)
			note.Append("-- * ").Append(message.Replace('\n', ' ')).Append('\n');

		var target = outer.TargetName(code.Name);
		// A flat target names the file by object name alone; otherwise the schema is prefixed, as
		// in "sales.orders.sql".
		var file = outer.FlatTarget ? target.Name + ".sql" : target.Schema + "." + target.Name + ".sql";
		return new TranslatedCode(code, runs[0].Folder, file, note + body.TrimEnd() + "\n", messages);
	}
}
