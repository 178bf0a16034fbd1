/*
 * Converts a database to another engine in two steps. ConvertSchemaAsync exports the source
 * schema, builds a project for the target engine, and writes a report and a settings file into the
 * output directory. ConvertAsync reads that settings file back, exports the source schema again
 * with the same exclusions and naming, and copies rows into a session opened on the target. The
 * settings file is the only state passed between the two, so ConvertAsync throws unless the schema
 * step has run against its target directory first.
 */
using System.CommandLine;
using System.Text.Json;
using Lanrafen.Trek.Conversion;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Engine;

namespace Lanrafen.Trek.Cli;

/// <summary>The trek commands.</summary>
public static partial class Commands
{
	/// <summary>Converts a database from one engine to another.</summary>
	public static async Task<int> ConvertAsync(GlobalOptions g, string targetDir, string? targetEnvironment,
		string? fromProvider, string[] tables, bool truncate, CancellationToken ct)
	{
		var target          = Path.GetFullPath(targetDir);
		var settingsFile    = Path.Combine(target, ConversionSettingsFile);
		ConversionSettings? settings;
		
		if (File.Exists(settingsFile))
		{
			// Names are matched case-insensitively so the camelCase file written by
			// ConvertSchemaAsync binds; a file whose content is JSON null leaves settings null and
			// is caught below.
			settings = System.Text.Json.JsonSerializer.Deserialize<ConversionSettings>(await File.ReadAllTextAsync(settingsFile, ct),
				new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
		}
		else { settings = null; }
		
		if (settings == null) throw new MigrationException($"{settingsFile} not found: --target must be the project 'trek convert schema' wrote.");

		var targetConfig    = TrekConfig.Load(target);
		var targetProvider  = targetConfig.CreateProvider();
		var targetEnv       = targetConfig.ResolveEnvironment(targetEnvironment, null);
		
		var invalid         = targetProvider.ValidateEnvironment(targetEnv);
		
		// All validation messages are reported together, one per line, before the source database
		// is opened.
		if (invalid.Count > 0) throw new MigrationException(string.Join("\n", invalid));
		if (targetProvider.Id == "sqlite") targetEnv = SqliteTargetFile(targetEnv, targetDir, Environment.CurrentDirectory);

		await using var source  = await OpenSource(g, fromProvider, ct);
		var from                = source.Provider;
		// Each capability is checked before the destination session opens, so an engine that
		// cannot export, load or convert fails without touching the target.
		var sourceData          = from.Data ?? throw new MigrationException($"{from.DisplayName} cannot export data.");
		var targetData          = targetProvider.Data ?? throw new MigrationException($"{targetProvider.DisplayName} cannot load data.");
		var exporter            = from.Exporter ?? throw new MigrationException($"{from.DisplayName} databases cannot be converted.");
		// The same exclusions used when the schema was converted are applied again, so the
		// exported schema matches the tables the target project was built from.
		var schema              = await exporter.ExportAsync(source.Session, new ExportOptions
									{
										StateSchema = source.Environment.StateSchema,
										
										Excluded = Globs([
											..DefaultScriptExclusions,
											..settings.Exclude
											])
									}, ct);
		// The saved style is stored lowercase, so parsing it with ignoreCase gives back the style
		// the project was generated with; an unrecognised value makes Enum.Parse throw.
		var context             = new ConversionContext(schema, new ConversionOptions
									{
										TargetProvider = targetProvider.Id,
										Names          = Enum.Parse<NameStyle>(settings.Names, ignoreCase: true),
										CaseSensitive  = settings.CaseSensitive
									});
		var (providerContext, tunnel)
								= Prepare(g, targetProvider, targetEnv, target);

		// The destination session is declared inside this block, so it is disposed before the
		// tunnel it may depend on.
		using (tunnel)
		{
			await using var destination = await targetProvider.OpenSessionAsync(targetEnv, providerContext, ct);

			g.Out.Muted($"copying {source.Session.Description} -> {destination.Description}");

			// An empty tables array includes every table; otherwise only tables matching one of
			// the given globs are copied, and progress lines go to the muted output.
			var copies = await DataCopier.CopyAsync(context, sourceData, source.Session, targetData, destination, new CopyOptions
				{
					Include  = tables.Length == 0 ? _ => true : Globs(tables),
					Truncate = truncate
				}, g.Out.Muted, ct);

			// A table counts as a problem whenever its counts differ, e.g. 1000 source rows and
			// 998 target rows.
			var problems = copies.Where(r => r.SourceRows != r.TargetRows).ToList();

			if (g.Out.Json)
			{
				g.Out.WriteJson(new
						{
							tables = copies.Select(r => new { source = r.Source.ToString(), target = r.Target.ToString(), source_rows = r.SourceRows, target_rows = r.TargetRows, skipped = r.Skipped })
						});
			}
			else
			{
				foreach (var copy in copies)
				{
					// Names are left-aligned in 40-character columns and counts use group
					// separators; the source count is shown only when it differs.
					Console.WriteLine($"  {copy.Source,-40} -> {copy.Target,-40} {copy.TargetRows,12:N0} row(s)" + (copy.SourceRows != copy.TargetRows ? $" (source has {copy.SourceRows:N0})" : string.Empty));
					foreach (var column in copy.Skipped) g.Out.Warn($"{copy.Source}.{column}: no matching column in the target; not copied.");
				}
				if (problems.Count == 0) g.Out.Success($"copied {copies.Sum(r => r.TargetRows):N0} row(s) in {copies.Count} table(s); row counts match.");
			}
			// Mismatches are reported as errors in both JSON and text mode, and they decide the
			// exit code below.
			foreach (var copy in problems) g.Out.Error($"{copy.Target}: {copy.TargetRows} row(s) in the target, {copy.SourceRows} in the source.");
			
			return problems.Count == 0 ? Ok : Failed;
		}
	}

	/// <summary>Converts the source database's schema into a Trek project for another engine.</summary>
	public static async Task<int> ConvertSchemaAsync(GlobalOptions g, string? fromProvider, string toProvider,
		string[] exclude, string? names, bool caseSensitive, string outDir, bool dryRun, CancellationToken ct)
    {
        RequireWorkingCopy(g, "convert");

        PortableSchema schema;
        string target;

        // The source session is disposed once the schema is exported, so it is not held open while
        // the project is built and written.
        await using (var source = await OpenSource(g, fromProvider, ct))
        {
            var exporter = source.Provider.Exporter ?? throw new MigrationException($"{source.Provider.DisplayName} databases cannot be converted yet.");

            target = Providers.Resolve(toProvider).Id; // reject an unknown --to before we read anything

            g.Out.Muted($"reading {source.Session.Description}");

            schema = await exporter.ExportAsync(source.Session, new ExportOptions
					{
						StateSchema = source.Environment.StateSchema,
						Excluded    = Globs([..DefaultScriptExclusions, ..exclude])
					}, ct);
        }
        
        // A null names value leaves the naming style to Build; the style it actually used is read
        // back from the context when the settings are saved.
        var project = ConversionProject.Build(schema, new ConversionOptions
			{
				TargetProvider = target,
				Names          = names == null ? null : Enum.Parse<NameStyle>(names, ignoreCase: true),
				CaseSensitive  = caseSensitive
			});

        // Views, routines and triggers all come from schema.Code, so they are counted together.
        if (!g.Out.Json) g.Out.Muted($"{schema.Tables.Count} table(s), {schema.Sequences.Count} sequence(s), " + $"{schema.Code.Count} view(s), routine(s) and trigger(s) -> {target}");

		// The project is written into outDir through a copy of the global options; its result
		// becomes this command's return value.
		var written = WriteImport(g with { ProjectDir = outDir }, project.Project, dryRun, Providers.Resolve(target));

        // A dry run writes neither the report nor the settings file, so a later data conversion
        // against outDir would fail its settings check.
        if (!dryRun)
        {
			var report = Path.Combine(Path.GetFullPath(outDir), ConversionReportFile);

			await File.WriteAllTextAsync(report, project.Report, Utf8NoBom, ct);

			// The exclusion globs are saved so the data step can apply the same exclusions to its
			// own export.
			var settings = new ConversionSettings(schema.SourceProvider, project.Context.Names.Style.ToString().ToLowerInvariant(), caseSensitive, exclude);
			var file     = Path.Combine(Path.GetFullPath(outDir), ConversionSettingsFile);

			await File.WriteAllTextAsync(file,
				JsonSerializer.Serialize(settings, new JsonSerializerOptions
					{
						WriteIndented = true, 
						PropertyNamingPolicy = JsonNamingPolicy.CamelCase
					}) + "\n",
				Utf8NoBom, ct);
			
			if (!g.Out.Json) g.Out.Info($"read {report} first: {project.Context.Issues.Count} item(s) to review. " + "Then deploy the new project and run 'trek convert data'.");
        }

        return written;
	}
}
