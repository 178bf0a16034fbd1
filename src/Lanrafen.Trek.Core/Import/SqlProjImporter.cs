/*
 * Turns an SSDT database project into trek changes and repeatables, collecting everything in one
 * shared ImportedProject. Import finds and loads the project file and reads its SqlCmdVariables.
 * It inlines the :r includes of pre- and post-deploy scripts so that those scripts and their
 * includes can be left out of the build set. Each remaining build script goes to Context, which
 * slices scripts into units, links them with dependency edges, sorts them into changes and
 * repeatables, breaks cycles, orders the changes and writes both kinds. Post-deploy scripts are
 * added after Build because their trek:requires lines need the repeatable names Build assigns.
 * Most problems become warnings on the result, while the notes written with NotePrefix are what
 * BaselineTarget, ImportedTables and CheckTables read back later.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Preprocessing;
using Lanrafen.Trek.Core.Project;

namespace Lanrafen.Trek.Core.Import;

/// <summary>Reads an SSDT project (.sqlproj) and turns it into trek changes and repeatables.</summary>
public static partial class SqlProjImporter {
  /// <summary>
  /// Stored as the result's Tool and passed to ImportedProject.VariableName when project variable
  /// names are mapped to trek names.
  /// </summary>
  public const string Tool = "sqlproj";

  /// <summary>
  /// Every change note starts with this text, trailing space included; BaselineTarget searches for
  /// it and TableNoteRegex spells it out literally, so the two must stay in step.
  /// </summary>
  public const string NotePrefix = "sqlproj ";

  /// <summary>The SqlCmd variables publish supplies; undefined unless set in the tool options.</summary>
  private static readonly string[] PublishVariables = ["DefaultDataPath", "DefaultLogPath", "DefaultFilePrefix"];

  /// <summary>
  /// The order of steps matters: includes are collected before build files are chosen, Build runs
  /// before AddPostDeploy needs repeatable names, and FinishVariables comes last because every
  /// Prepare call must already have filled undefinedReported.
  /// </summary>
  public static ImportedProject Import(SqlProjImportOptions options) {
    string projectFile = FindProjectFile(options.Path);
    string projectDir = Path.GetDirectoryName(projectFile)!;
    XDocument xml;
    try {
      // Only malformed XML is turned into a MigrationException here; file access errors pass
      // through unchanged.
      xml = XDocument.Load(projectFile);
    } catch (System.Xml.XmlException e) {
      throw new MigrationException($"'{projectFile}' is not a valid project file: {e.Message}", e);
    }

    var result = new ImportedProject { Tool = Tool };
    var project = new SqlProject(xml, projectDir);
    var variableNames = ReadVariables(project, result);
    // Property returns null for a missing or blank DefaultSchema, so both cases fall back to dbo,
    // which is then used for every unqualified name.
    var context = new Context(options.Parser, result, projectDir, project.Property("DefaultSchema") ?? "dbo", variableNames);

    List<string> postDeploy = project.Files("PostDeploy", result).ToList();
    List<string> preDeploy = project.Files("PreDeploy", result).ToList();

    // Post-deploy scripts become repeatables; their :r includes are inlined.
    var postDeployScripts = new List<(string File, string Text, List<string> Built)>();
    // Inlining runs before the build set is chosen so that each include path lands in built and
    // can be excluded below.
    foreach (string file in postDeploy) {
      var built = new List<string>();
      postDeployScripts.Add((file, Inline(file, projectDir, built, result, 0), built));
    }

    // Pre-deployment scripts run before the changes; trek has no such step.
    var excluded = new HashSet<string>(postDeploy.Concat(preDeploy), StringComparer.OrdinalIgnoreCase);
    // A pre-deploy script is inlined only to learn which files it includes; its text is discarded
    // and only a warning remains.
    foreach (string file in preDeploy) {
      var built = new List<string>();
      Inline(file, projectDir, built, result, 0);
      excluded.UnionWith(built);
      result.Warnings.Add($"{Relative(projectDir, file)}: the pre-deployment script was not imported. trek has no step before changes; turn its work into a change ('trek add') if the database still needs it.");
    }
    // Files included by post-deploy scripts are excluded as well, so a script that also matches
    // the build set is not imported a second time as a change.
    foreach (List<string> built in postDeployScripts.Select(t => t.Built)) excluded.UnionWith(built);

    // BuildFiles returns paths sorted by relative path, so AddFile sees scripts in that order and
    // unit Order values follow it.
    List<string> buildFiles = project.BuildFiles(result).Where(f => !excluded.Contains(f)).ToList();
    if (buildFiles.Count == 0) throw new MigrationException($"'{projectFile}' builds no .sql scripts.");
    foreach (string file in buildFiles) context.AddFile(file);
    // Build has to finish before AddPostDeploy, which looks units up in byKey and reads the Name
    // that WriteRepeatables gives each repeatable.
    context.Build();

    // The project-relative path is the label that post-deploy warnings use and the source recorded
    // on each repeatable.
    foreach ((string file, string text, _) in postDeployScripts) context.AddPostDeploy(Relative(projectDir, file), text);

    WarnReferences(project, result);
    context.FinishVariables();
    return result;
  }

  /// <summary>The last change whose note marks it as imported from a project.</summary>
  public static string? BaselineTarget(MigrationProject project) => project.Changes
    .LastOrDefault(c => c.Plan.Note?.StartsWith(NotePrefix, StringComparison.Ordinal) == true)?.Name;

  /// <summary>The table each imported change introduced. Names holding unexpanded
  /// variables are left out: no database holds them.</summary>
  public static IReadOnlyList<string> ImportedTables(MigrationProject project)
    => project.Changes.Select(c => TableNoteRegex().Match(c.Plan.Note ?? "")).Where(m => m.Success && !m.Groups["name"].Value.Contains("$(", StringComparison.Ordinal))
      .Select(m => m.Groups["name"].Value).ToList();

  /// <summary>Splits the project's tables by whether the live database still holds them.</summary>
  public static (IReadOnlyList<string> Present, IReadOnlyList<string> Absent) CheckTables(MigrationProject project, IEnumerable<string> liveTables) {
    // Matching ignores case, so "dbo.Orders" counts as present when the live list holds
    // "DBO.orders"; names match only in the schema.name form Describe writes into table notes.
    var live = liveTables.ToHashSet(StringComparer.OrdinalIgnoreCase);
    var imported = ImportedTables(project);
    // Both lists keep the order of ImportedTables; every imported name lands in exactly one of
    // them.
    return (imported.Where(live.Contains).ToList(), imported.Where(t => !live.Contains(t)).ToList());
  }

  /// <summary>
  /// Accepts any existing file as is, or a folder whose top level (subfolders are not searched)
  /// holds exactly one .sqlproj; with several, the error lists their names sorted ordinally.
  /// </summary>
  private static string FindProjectFile(string path) {
    string full = Path.GetFullPath(path);
    if (File.Exists(full)) return full;
    if (!Directory.Exists(full)) throw new MigrationException($"'{path}' is not a .sqlproj file or a folder.");
    string[] projects = Directory.GetFiles(full, "*.sqlproj");
    return projects.Length switch {
      0 => throw new MigrationException($"No .sqlproj file in '{path}'."),
      1 => projects[0],
      _ => throw new MigrationException($"'{path}' holds several .sqlproj files; pass one of them: {string.Join(", ", projects.Select(Path.GetFileName).Order(StringComparer.Ordinal))}.")
    };
  }

  /// <summary>
  /// Forward slashes keep warnings, notes and the bin/obj check in BuildFiles the same on every
  /// platform.
  /// </summary>
  private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

  /// <summary>
  /// Drops a leading byte order mark and turns CR LF and lone CR into LF; Inline splits on '\n' and
  /// Assemble joins with '\n', and both rely on this.
  /// </summary>
  private static string ReadScript(string path) {
    return File.ReadAllText(path, Encoding.UTF8)
      .TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
  }

  /// <summary>Replaces <c>:r</c> includes with their content (they split changes otherwise), comments
  /// the other SqlCmd commands out, and reports variables that cannot be read from the project.</summary>
  private static string Inline(string path, string projectDir, List<string> included, ImportedProject result, int depth) {
    // The top script is depth 0, so up to 20 nested levels are read; an include cycle such as A
    // including B including A ends here instead of recursing without end.
    if (depth > 20) throw new MigrationException($"{Relative(projectDir, path)}: :r includes nest too deeply (a cycle?).");
    var text = new StringBuilder();
    // Every source line is written back with '\n', so a file ending in a newline gains one empty
    // line: "a\n" splits into "a" and "" and becomes "a\n\n".
    foreach (string line in ReadScript(path).Split('\n')) {
      Match command = SqlCmdCommandRegex().Match(line);
      if (!command.Success) { text.Append(line).Append('\n'); continue; }
      string verb = command.Groups["verb"].Value.ToLowerInvariant();
      // Surrounding quotes are removed, so ':r "Tables\Orders.sql"' resolves the path
      // Tables\Orders.sql.
      string arg = command.Groups["arg"].Value.Trim().Trim('"');
      switch (verb) {
        case "r": {
          // Include paths resolve against the folder of the including script, not the project
          // folder.
          string? includedPath = ProjectPaths.Resolve(Path.GetDirectoryName(path)!, arg);
          if (includedPath == null) {
            result.Warnings.Add($"{Relative(projectDir, path)}: ':r {arg}' was not found; left as a comment.");
            text.Append("-- ").Append(line).Append('\n');
          } else {
            // The same list is passed down the recursion, so it collects nested includes at every
            // depth.
            included.Add(includedPath);
            text.Append($"-- :r {arg}\n");
            // Trailing newlines of the included text are trimmed and a single one is added back,
            // so blank lines do not build up at each include.
            text.Append(Inline(includedPath, projectDir, included, result, depth + 1).TrimEnd('\n')).Append('\n');
          }
          break;
        }
        // The variable's value is not read; the line is kept only as a comment.
        case "setvar":
          result.Warnings.Add($"{Relative(projectDir, path)}: ':setvar {arg}' was commented out; define the variable in trek.yaml instead.");
          text.Append("-- ").Append(line).Append('\n');
          break;
        // Any other matched command, such as :on error or :connect, is commented out without a
        // warning.
        default:
          text.Append("-- ").Append(line).Append('\n');
          break;
      }
    }
    return text.ToString();
  }

  /// <summary>SqlCmdVariable items with a default; name clashes with trek built-ins get a prefix.</summary>
  private static Dictionary<string, string> ReadVariables(SqlProject project, ImportedProject result) {
    // Maps each declared project name, ignoring case, to its trek name; Prepare uses it to rewrite
    // $(Name) references.
    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (XElement item in project.Items("SqlCmdVariable")) {
      // Items without an Include name are skipped.
      string? name = item.Attribute("Include")?.Value.Trim();
      if (string.IsNullOrEmpty(name)) continue;
      string trek = ImportedProject.VariableName(name, Tool);
      // A later item with the same name replaces the earlier mapping.
      names[name] = trek;

      // A non-empty DefaultValue wins; otherwise Value is used only when it refers to no other
      // variable, so a Value of "$(Env)Db" leaves the variable undefined.
      string? value = Child(item, "DefaultValue") is { Length: > 0 } d ? d
        : Child(item, "Value") is { Length: > 0 } v && !v.Contains("$(", StringComparison.Ordinal) ? v : null;
      if (value == null) result.UndefinedVariables.Add(trek);
      else result.Variables[trek] = ScriptPreprocessor.EscapeLiteral(value, false);

      // The comparison is ordinal, so any change VariableName makes, even in case alone, produces
      // the rename warning.
      if (!string.Equals(name, trek, StringComparison.Ordinal))
        result.Warnings.Add($"SqlCmdVariable {name} became $({trek}): trek reserves that name.");
    }
    // One warning lists every undefined variable found so far; names Prepare adds later are
    // reported separately.
    if (result.UndefinedVariables.Count > 0)
      result.Warnings.Add($"these SqlCmdVariables have no default value (they come from the publish profile): {string.Join(", ", result.UndefinedVariables)}. Set them in trek.yaml, per environment where they differ.");
    return names;
  }

  /// <summary>
  /// Elements are matched by local name, so the MSBuild namespace does not matter; the first match
  /// is returned trimmed, or null when there is none.
  /// </summary>
  private static string? Child(XElement element, string name) => element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

  /// <summary>Warns about references to other databases and about refactor logs.</summary>
  private static void WarnReferences(SqlProject project, ImportedProject result) {
    // Artifact, project and package references are all checked the same way after the two filters
    // below.
    foreach (XElement reference in project.Items("ArtifactReference").Concat(project.Items("ProjectReference")).Concat(project.Items("PackageReference"))) {
      string include = reference.Attribute("Include")?.Value ?? "";
      string file = Path.GetFileName(include.Replace('\\', '/'));
      // References to the system database dacpacs and the Microsoft.SqlServer.Dacpacs packages are
      // skipped.
      if (Regex.IsMatch(file, @"^(master|msdb|model|tempdb)\.dacpac$", RegexOptions.IgnoreCase) || include.StartsWith("Microsoft.SqlServer.Dacpacs", StringComparison.OrdinalIgnoreCase)) continue;
      // Package references whose name does not mention dacpac are ordinary packages and are
      // skipped.
      if (reference.Name.LocalName == "PackageReference" && !include.Contains("dacpac", StringComparison.OrdinalIgnoreCase)) continue;
      // A database SqlCmd variable is preferred over a literal name; when neither is present the
      // reference targets the same database.
      string? database = Child(reference, "DatabaseSqlCmdVariable") is { Length: > 0 } variable ? "$(" + variable + ")"
        : Child(reference, "DatabaseVariableLiteralValue") is { Length: > 0 } literal ? literal : null;
      result.Warnings.Add(database == null
        ? $"{reference.Name.LocalName} {file}: a reference to the same database. Its objects are not imported here; import that project too, or deploy it first."
        : $"{reference.Name.LocalName} {file}: objects in database {database} are not managed by this project; dependencies on them are not ordered.");
    }
    // Each refactor log only produces a warning; its content is never read.
    foreach (XElement log in project.Items("RefactorLog"))
      result.Warnings.Add(log.Attribute("Include")?.Value + ": refactor log renames are not carried over. Databases already published have them; new databases get the final names.");
  }

  /// <summary>An SSDT project file.</summary>
  private sealed class SqlProject(XDocument xml, string dir) {
    /// <summary>
    /// XDocument.Load has succeeded, so the document has a root element.
    /// </summary>
    private readonly XElement root = xml.Root!;

    /// <summary>SDK-style projects glob their scripts; classic ones list every file.</summary>
    public bool SdkStyle => root.Attribute("Sdk")?.Value.Contains("Microsoft.Build.Sql", StringComparison.OrdinalIgnoreCase) == true
      || root.Elements().Any(e => e.Name.LocalName is "Sdk" or "Import"
        && (e.Attribute("Name") ?? e.Attribute("Sdk"))?.Value is { } sdk && sdk.Contains("Microsoft.Build.Sql", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// PropertyGroups are scanned in document order and the last matching element wins; Condition
    /// attributes are not looked at, and a blank value counts as unset.
    /// </summary>
    public string? Property(string name)
      => root.Elements().Where(e => e.Name.LocalName == "PropertyGroup").SelectMany(g => g.Elements())
           .LastOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } value ? value : null;

    /// <summary>
    /// Only ItemGroups directly under the root are read, and item conditions are not evaluated.
    /// </summary>
    public IEnumerable<XElement> Items(string type)
      => root.Elements().Where(e => e.Name.LocalName == "ItemGroup").SelectMany(g => g.Elements()).Where(e => e.Name.LocalName == type);

    /// <summary>
    /// Include values are expanded against the project folder, and paths found more than once are
    /// kept once, ignoring case.
    /// </summary>
    public IEnumerable<string> Files(string type, ImportedProject result)
      => Items(type).Select(i => i.Attribute("Include")?.Value).OfType<string>()
           .SelectMany(p => ProjectPaths.Expand(dir, p, result)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files pulled out of an item type again.</summary>
    private IEnumerable<string> Removed(string type, ImportedProject result)
      => Items(type).Select(i => i.Attribute("Remove")?.Value).OfType<string>()
           .SelectMany(p => ProjectPaths.Expand(dir, p, result));

    /// <summary>The scripts the project builds, in build order.</summary>
    public IEnumerable<string> BuildFiles(ImportedProject result) {
      // Explicitly listed Build items come first; for SDK-style projects the default glob below
      // adds every .sql file under the folder except those in bin or obj.
      List<string> files = Files("Build", result).ToList();
      // SDK projects glob by default; unless that is switched off, <Build> lists extras.
      if (SdkStyle && !string.Equals(Property("EnableDefaultSqlItems") ?? Property("EnableDefaultItems"), "false", StringComparison.OrdinalIgnoreCase))
        files.AddRange(Directory.EnumerateFiles(dir, "*.sql", SearchOption.AllDirectories)
          .Where(f => !Relative(dir, f).Split('/').Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase) || part.Equals("obj", StringComparison.OrdinalIgnoreCase))));

      // Build Remove entries and files listed as None or Content are taken out, whether they came
      // from the glob or from explicit items.
      var removed = new HashSet<string>(Removed("Build", result).Concat(Files("None", result)).Concat(Files("Content", result)), StringComparer.OrdinalIgnoreCase);
      // Only .sql files remain, once each ignoring case, sorted by relative path; that sort is the
      // build order the rest of the import treats as project order.
      return files.Where(f => !removed.Contains(f) && f.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => Relative(dir, f), StringComparer.OrdinalIgnoreCase);
    }
  }

  /// <summary>One object's slice of a script.</summary>
  private sealed class Unit {
    public required string File { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// AddFile adds the first statement right after creating a unit, and cycle breaking removes
    /// only non-primary constraint statements, so Primary always exists.
    /// </summary>
    public List<SqlStatementInfo> Statements { get; } = [];
    /// <summary>
    /// Text edits in full-file offsets; Assemble applies them, and foreign keys moved out of a
    /// cycle are removed through them.
    /// </summary>
    public List<SqlTextEdit> Edits { get; } = [];
    /// <summary>
    /// Filled only for units that carry foreign keys moved out of a cycle.
    /// </summary>
    public List<string> ForeignKeyDeploy { get; } = [];
    public List<string> ForeignKeyRevert { get; } = [];
    public string Name { get; set; } = "";
    /// <summary>
    /// When set, Assemble writes only this unit's statement ranges; otherwise it writes the whole
    /// file text.
    /// </summary>
    public bool Sliced { get; set; }
    /// <summary>
    /// A file that failed to parse becomes one unit covering its whole text; such a unit never
    /// becomes a repeatable and never has a revert.
    /// </summary>
    public bool Unparsed { get; init; }
    public SqlStatementInfo Primary => Statements[0];
    public SqlObjectKind Kind => Primary.Kind;
    public SqlObjectName? Target => Primary.Target;

    /// <summary>Runs every time its text changes: a view, function, procedure, trigger or permission.</summary>
    public bool Repeatable { get; set; }
    /// <summary>
    /// Creation order: units.Count when the unit is made, and past every file unit for foreign key
    /// units; ties in ordering and naming fall back to it.
    /// </summary>
    public required int Order { get; init; }

    /// <summary>When set, this "table" carries only foreign keys moved out of a cycle.</summary>
    public Unit? ForeignKeysOf { get; init; }
  }

  /// <summary>
  /// From needs To to exist first; soft edges are dropped first when a cycle must be broken, and an
  /// edge with a ForeignKey or Statement can be moved into a separate foreign key change.
  /// </summary>
  private sealed record Edge(Unit From, Unit To, bool Soft, SqlForeignKey? ForeignKey = null, SqlStatementInfo? Statement = null);

  /// <summary>Slices the scripts, orders the changes and writes the repeatables.</summary>
  private sealed class Context {
    private readonly ISqlObjectParser parser;
    private readonly ImportedProject result;
    private readonly string projectDir;
    private readonly string defaultSchema;
    private readonly Dictionary<string, string> variableNames;
    /// <summary>
    /// Units in creation order, which follows file order and statement order within each file.
    /// </summary>
    private readonly List<Unit> units = [];
    /// <summary>
    /// Keys from Key and RefKey map to the first unit that defines them, so later duplicates are
    /// only reported.
    /// </summary>
    private readonly Dictionary<string, Unit> byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by every pass; OrderChanges and WriteRepeatables remove and reroute edges, and later
    /// passes see those changes.
    /// </summary>
    private readonly List<Edge> edges = [];
    /// <summary>
    /// Each unknown variable is reported only once across all scripts, ignoring case.
    /// </summary>
    private readonly HashSet<string> undefinedReported = new(StringComparer.OrdinalIgnoreCase);

    public Context(ISqlObjectParser parser, ImportedProject result, string projectDir, string defaultSchema, Dictionary<string, string> variableNames) {
      this.parser = parser;
      this.result = result;
      this.projectDir = projectDir;
      this.defaultSchema = defaultSchema;
      this.variableNames = variableNames;
    }

    public void AddFile(string path) {
      string relative = Relative(projectDir, path);
      // Variables are rewritten before parsing, so the parser sees trek placeholders and statement
      // offsets refer to the prepared text.
      string text = Prepare(ReadScript(path), relative);
      SqlParseResult parse = parser.Parse(text);
      // A parse error keeps the whole file as a single unit with one Other statement spanning its
      // text, so it still gets deployed in file order.
      if (parse.Errors.Count > 0) {
        result.Warnings.Add($"{relative}: could not be parsed ({parse.Errors[0]}); imported as one irreversible change in file order. Check where it belongs in trek.plan.");
        var unparsed = new Unit { File = relative, Order = units.Count, Text = text, Unparsed = true };
        unparsed.Statements.Add(new SqlStatementInfo { Kind = SqlObjectKind.Other, Offset = 0, Length = text.Length, Batch = 0 });
        units.Add(unparsed);
        return;
      }
      // A file without statements adds no unit at all.
      if (parse.Statements.Count == 0) { result.Warnings.Add($"{relative}: no statements; not imported."); return; }

      var ofFile = new List<Unit>();
      foreach (SqlStatementInfo statement in parse.Statements) {
        Unit? owner = null;
        // This relies on the enum order: kinds from Index upward are children of another
        // object and never start their own unit while the file already has one.
        if (statement.Kind >= SqlObjectKind.Index && ofFile.Count > 0) {
          // Children join the last object of this file they name; permissions and extended
          // properties otherwise join the last object, as do children that name none.
          owner = statement.Target is { } of
            ? ofFile.LastOrDefault(u => u.Target is { } unitTarget && SameObject(unitTarget, of))
              ?? (statement.Kind is SqlObjectKind.Permission or SqlObjectKind.ExtendedProperty ? ofFile[^1] : null)
            : ofFile[^1];
        }
        // A new unit starts for the file's first statement, for every object-level kind, and for a
        // child naming an object not defined earlier in this file (permissions and extended
        // properties excepted).
        owner ??= new Unit { File = relative, Order = units.Count, Text = text };
        owner.Statements.Add(statement);
        // Only the statement that created a unit registers it, so child statements joining an
        // existing unit do not add it twice.
        if (owner.Statements.Count == 1) {
          ofFile.Add(owner);
          units.Add(owner);
        }
      }
      // A file holding several objects is sliced, so each unit is later written from its own
      // statements only.
      foreach (Unit u in ofFile) u.Sliced = ofFile.Count > 1;
    }

    public void Build() {
      // Definitions claim their keys first, so a script's reference resolves to its own object.
      foreach (Unit unit in units) {
        // Keys are claimed in unit order, so the first file that defines an object owns its key.
        string? key = Key(unit.Kind, unit.Target);
        if (key != null && !byKey.TryAdd(key, unit))
          result.Warnings.Add($"{unit.File}: {Describe(unit)} is also created in {byKey[key].File}; dependencies on it point to the first.");
      }
      // Edges are added only after every key exists, so a reference to an object defined in a
      // later file still resolves.
      foreach (Unit unit in units) AddEdges(unit);

      // Classify must run before OrderChanges, since only the units left as changes are ordered.
      Classify();
      List<Unit> ordered = OrderChanges();
      NameAndWriteChanges(ordered);
      WriteRepeatables();
    }

    public void AddPostDeploy(string file, string text) {
      text = Prepare(text, file);
      // The parsed statements are used only to find the repeatables this script needs; the script
      // text itself is kept whole.
      SqlParseResult parse = parser.Parse(text);
      // Depending on a repeatable that lost its marker would park the script until that repeatable runs.
      var requiredRepeatables = parse.Statements.SelectMany(s => s.References).Select(r => byKey.GetValueOrDefault(RefKey(r))).OfType<Unit>()
        .Where(u => u.Repeatable).Select(u => u.Name).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
      // Only the file name is kept, sanitized: "Scripts/Post Deploy.sql" becomes
      // "post-deploy/Post_Deploy.sql".
      string name = "post-deploy/" + Sanitize(Path.GetFileName(file));
      // The requires line comes first and the text ends with exactly one newline.
      string content = (requiredRepeatables.Count > 0 ? "-- trek:requires " + string.Join(' ', requiredRepeatables) + "\n" : "") + text.TrimEnd('\n') + "\n";
      result.Repeatables.Add(new ImportedRepeatable(name, Escape(content, file), file));
      result.Warnings.Add($"{file}: the post-deployment script became repeatable/{name}. SSDT ran it on every publish; trek runs it again whenever it changes, so keep it safe to re-run. Data for one environment only belongs in environments/<name>/.");
      if (parse.Errors.Count > 0) result.Warnings.Add($"{file}: could not be parsed ({parse.Errors[0]}), so it has no trek:requires; add them if it uses views or procedures.");
    }

    /// <summary>
    /// Only publish variables that some script used without a definition are reported, in the order
    /// of PublishVariables.
    /// </summary>
    public void FinishVariables() {
      foreach (string variable in PublishVariables.Where(undefinedReported.Contains))
        result.Warnings.Add($"$({variable}) is set by SSDT's publish; define {variable} in trek.yaml.");
    }

    private string Prepare(string text, string file) {
      // $(Name) in the SSDT deployment sense: variables become trek placeholders so the values
      // substitute when scripts are prepared; the predefined DatabaseName maps to $(db).
      return SqlProjImporter.VariableRegex().Replace(text, match => {
        // Checks run in order: DatabaseName maps to $(db), declared names map to their trek names,
        // trek built-ins stay as written, and anything else is recorded once as undefined.
        string name = match.Groups["name"].Value;
        if (name.Equals("DatabaseName", StringComparison.OrdinalIgnoreCase)) return "$(db)";
        if (variableNames.TryGetValue(name, out string? trek)) return $"$({trek})";
        if (ScriptPreprocessor.IsBuiltInName(name)) return match.Value;
        if (undefinedReported.Add(name)) {
          result.UndefinedVariables.Add(name);
          // Publish variables are recorded as undefined here but get their warning later in
          // FinishVariables.
          if (!PublishVariables.Contains(name, StringComparer.OrdinalIgnoreCase))
            result.Warnings.Add($"{file}: uses $({name}), which the project does not declare as a SqlCmdVariable; define it in trek.yaml.");
        }
        return match.Value;
      });
    }

    private string Escape(string text, string file) {
      // Only the warning depends on this check; the text is escaped in every case.
      if (Regex.IsMatch(text, @"\{\{[A-Za-z_][A-Za-z0-9_.]*\}\}"))
        result.Warnings.Add($"{file}: contains '{{{{name}}}}' text, which trek renders as '{{name}}'. Check it, or start the script with '-- trek:preprocess off'.");
      return ScriptPreprocessor.EscapeLiteral(text, false);
    }

    /// <summary>
    /// A name without a schema takes the default: Orders with default dbo gives "dbo.Orders".
    /// </summary>
    private string Qualified(SqlObjectName name) => (name.Schema ?? defaultSchema) + "." + name.Name;

    /// <summary>
    /// Names are compared ignoring case, and a missing schema counts as the default schema on both
    /// sides.
    /// </summary>
    private bool SameObject(SqlObjectName a, SqlObjectName b) =>
      string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Schema ?? defaultSchema, b.Schema ?? defaultSchema, StringComparison.OrdinalIgnoreCase);

    /// <summary>The key a statement is listed under, or null for children trek models otherwise.</summary>
    private string? Key(SqlObjectKind kind, SqlObjectName? target) => target == null ? null : kind switch {
      _ when kind >= SqlObjectKind.Index => null,
      SqlObjectKind.Schema => "schema:" + target.Name.ToLowerInvariant(),
      SqlObjectKind.User or SqlObjectKind.Role => "principal:" + target.Name.ToLowerInvariant(),
      SqlObjectKind.PartitionFunction or SqlObjectKind.PartitionScheme => "partition:" + target.Name.ToLowerInvariant(),
      SqlObjectKind.Assembly => "assembly:" + target.Name.ToLowerInvariant(),
      _ => "object:" + Qualified(target).ToLowerInvariant()
    };

    /// <summary>
    /// Uses the same prefixes as Key so a reference finds its definition; only object references
    /// are schema-qualified, so a reference to Sales.Orders gives "object:sales.orders" and a
    /// schema reference to Sales gives "schema:sales".
    /// </summary>
    private string RefKey(SqlReference reference) => (reference.Kind switch {
      SqlReferenceKind.Principal => "principal:",
      SqlReferenceKind.Schema => "schema:",
      SqlReferenceKind.Partition => "partition:",
      SqlReferenceKind.Assembly => "assembly:",
      _ => "object:"
    }) + (reference.Kind == SqlReferenceKind.Object ? Qualified(reference.Name) : reference.Name.Name).ToLowerInvariant();

    /// <summary>
    /// Collects this unit's edges: ordinary references merged per target, plus one edge per foreign
    /// key and per separate constraint that references a table.
    /// </summary>
    private void AddEdges(Unit unit) {
      // References to one target are soft unless some statement needs it in full.
      var found = new Dictionary<Unit, bool>();
      // Merges references to one target: the edge stays soft only while every reference is soft,
      // so one deferred and one direct reference give a hard edge.
      void Add(Unit? to, bool soft) {
        if (to == null || to == unit) return;
        found[to] = found.TryGetValue(to, out bool old) ? old && soft : soft;
      }
      // Objects that live in a schema get a hard edge to that schema when the project creates it;
      // schemas, principals, partitions and assemblies do not.
      if (unit.Target is { } own && unit.Kind is not (SqlObjectKind.Schema or SqlObjectKind.PartitionFunction or SqlObjectKind.PartitionScheme or SqlObjectKind.Assembly or SqlObjectKind.User or SqlObjectKind.Role))
        Add(byKey.GetValueOrDefault("schema:" + (own.Schema ?? defaultSchema).ToLowerInvariant()), false);

      foreach (SqlStatementInfo statement in unit.Statements) {
        // Foreign keys are grouped by the key of the table they reference, so plain references to
        // those tables are skipped and handled only as foreign key edges.
        var fks = statement.ForeignKeys.ToLookup(fk => RefKey(new SqlReference(SqlReferenceKind.Object, fk.References)));
        // A constraint statement other than the unit's first is an ALTER-style statement that can
        // be moved out whole if it closes a cycle.
        bool child = statement != unit.Primary && statement.Kind == SqlObjectKind.Constraint; // a separate constraint statement
        foreach (SqlReference reference in statement.References) {
          string key = RefKey(reference);
          Unit? to = byKey.GetValueOrDefault(key);
          if (to == null || to == unit || fks.Contains(key)) continue; // foreign keys get their own edges below
          // Such a constraint gets its own hard edge carrying the statement, which OrderChanges
          // can reroute instead of dropping.
          if (child && to.Kind == SqlObjectKind.Table && reference.Kind == SqlReferenceKind.Object) {
            edges.Add(new Edge(unit, to, false, Statement: statement));
            continue;
          }
          // A reference is soft only when the statement defers it and the target is a view,
          // procedure, function or trigger.
          Add(to, statement.Deferred && to.Kind is SqlObjectKind.View or SqlObjectKind.Procedure or SqlObjectKind.Function or SqlObjectKind.Trigger);
        }
        foreach (IGrouping<string, SqlForeignKey> group in fks) {
          Unit? to = byKey.GetValueOrDefault(group.Key);
          // Each foreign key gets its own edge so that each can be moved separately.
          if (to != null && to != unit) edges.AddRange(group.Select(fk => new Edge(unit, to, false, fk)));
        }
      }
      edges.AddRange(found.Select(f => new Edge(unit, f.Key, f.Value)));
    }

    private void Classify() {
      // Unparsed units are skipped and so always stay changes.
      foreach (Unit unit in units.Where(u => !u.Unparsed)) {
        unit.Repeatable = unit.Kind is SqlObjectKind.View or SqlObjectKind.Function or SqlObjectKind.Procedure or SqlObjectKind.Trigger
          or SqlObjectKind.Permission or SqlObjectKind.RoleMembership;
        // An indexed view stays a change.
        if (unit.Kind == SqlObjectKind.View && unit.Statements.Any(s => s.Kind == SqlObjectKind.Index)) {
          // The index would be lost if the view were redeployed with CREATE OR ALTER, so the view
          // stays a change.
          unit.Repeatable = false;
          result.Warnings.Add($"{unit.File}: {Describe(unit)} has an index, so it is a change (CREATE OR ALTER VIEW would drop the index).");
        }
      }

      // Repeats until nothing changes, because turning a repeatable into a change can force its
      // own targets to follow: a table needing view V makes V a change, and V's hard edge to
      // function F then makes F a change.
      bool changed;
      do {
        changed = false;
        // A change cannot depend on a repeatable that may be dropped or renamed.
        foreach (Edge edge in edges.Where(e => !e.Soft && e.To.Repeatable && e.To.Kind is not (SqlObjectKind.Permission or SqlObjectKind.RoleMembership)).ToList()) {
          // A repeatable must become a change when a change needs it, or when a repeatable binds
          // to it with SCHEMABINDING; other repeatable-to-repeatable edges are left alone.
          string? reason = !edge.From.Repeatable
            ? Describe(edge.From) + " needs it and changes run before repeatables"
            : edge.From.Primary.SchemaBound ? Describe(edge.From) + " uses it WITH SCHEMABINDING, so it cannot be altered in place" : null;
          // Edges starting at permissions or role memberships never turn their target into a
          // change; soft edges and permission targets are filtered out above.
          if (reason == null || edge.From.Kind is SqlObjectKind.Permission or SqlObjectKind.RoleMembership) continue;
          edge.To.Repeatable = false;
          changed = true;
          result.Warnings.Add($"{edge.To.File}: {Describe(edge.To)} is a change, not a repeatable: {reason}. Change it later with a new change.");
        }
      } while (changed);
    }

    private List<Unit> OrderChanges() {
      // Only changes are ordered; repeatables run after all changes.
      List<Unit> changesOnly = units.Where(u => !u.Repeatable).ToList();
      var created = new Dictionary<Unit, Unit>(); // table -> the change holding its moved foreign keys
      List<List<Unit>> cycles;
      // Each pass recomputes the cycles from the current edges and handles every cycle with more
      // than one member, until none are left.
      while ((cycles = StronglyConnected(changesOnly, edges).Where(c => c.Count > 1).ToList()).Count > 0) {
        foreach (List<Unit> cycle in cycles) {
          var members = cycle.ToHashSet();
          // Only edges with both ends inside the cycle are considered for breaking it.
          var inside = edges.Where(e => members.Contains(e.From) && members.Contains(e.To)).ToList();
          // The foreign keys of the first object in the cycle that has any move to their own change.
          List<Edge> attributed = inside.Where(e => e.ForeignKey != null || e.Statement != null)
            .GroupBy(e => e.From).OrderBy(g => g.Key.Order).Select(g => g.ToList()).FirstOrDefault() ?? [];
          // Members are listed in project order for the warnings.
          string names = string.Join(", ", cycle.OrderBy(u => u.Order).Select(Describe));
          // Foreign keys are preferred: they can be added after the tables, so the tables keep
          // their order and no dependency is lost.
          if (attributed.Count > 0) {
            foreach (Edge edge in attributed) {
              // Each table gets at most one foreign key change, which collects every key moved out
              // of it across all passes.
              if (!created.TryGetValue(edge.From, out Unit? fkUnit)) {
                // The empty Text is never read, because NameAndWriteChanges builds the deploy
                // script from ForeignKeyDeploy.
                fkUnit = new Unit { File = edge.From.File, Text = "", Order = units.Count + created.Count, ForeignKeysOf = edge.From };
                // A placeholder statement gives the new unit a Primary, Kind and Target for naming
                // and description.
                fkUnit.Statements.Add(new SqlStatementInfo { Kind = SqlObjectKind.Constraint, Target = edge.From.Target, Offset = 0, Length = 0, Batch = 0 });
                created[edge.From] = fkUnit;
                changesOnly.Add(fkUnit);
                // The foreign key change depends on its own table, so it runs after the table
                // exists.
                edges.Add(new Edge(fkUnit, edge.From, false)); // creates the table before its keys
              }
              // An inline foreign key is cut out of the table's script by its removal edit; its
              // drop goes to the front of the revert list, so reverts run in reverse order of
              // deploy.
              if (edge.ForeignKey is { } fk) {
                edge.From.Edits.Add(fk.Removal);
                fkUnit.ForeignKeyDeploy.Add(fk.AddStatement);
                fkUnit.ForeignKeyRevert.Insert(0, fk.DropStatement);
              } else if (edge.Statement is { } child && edge.From.Statements.Remove(child)) {
                // A constraint statement that references the other table moves out whole.
                edge.From.Sliced = true;
                // The moved constraint's text is taken from the table's prepared file text, and
                // the table unit is marked sliced so that text is no longer written with it.
                fkUnit.ForeignKeyDeploy.Add(edge.From.Text.Substring(child.Offset, child.Length));
                fkUnit.ForeignKeyRevert.Insert(0, child.Revert);
              }
              // The edge now starts at the foreign key change, so the table no longer needs the
              // other table and the cycle opens.
              edges.Remove(edge);
              edges.Add(new Edge(fkUnit, edge.To, false));
            }
            result.Warnings.Add($"foreign keys form a cycle between {names}: those of {Describe(attributed[0].From)} moved to a separate change after the tables.");
            continue;
          }
          List<Edge> soft = inside.Where(e => e.Soft).ToList();
          // Without movable foreign keys, soft edges are dropped first, and only the cycle's soft
          // edges.
          if (soft.Count > 0) { edges.RemoveAll(soft.Contains); continue; }
          // As a last resort every edge inside the cycle is removed, leaving those objects in
          // project order.
          edges.RemoveAll(inside.Contains);
          result.Warnings.Add($"dependency cycle between {names}: kept in project order; check the order in trek.plan.");
        }
      }

      // Changes run before repeatables, so only edges between changes order them.
      var changeSet = changesOnly.ToHashSet();
      // For each change, the set of changes it needs; edges to repeatables do not affect change
      // order.
      var outs = changesOnly.ToDictionary(u => u, u => edges.Where(e => ReferenceEquals(e.From, u) && changeSet.Contains(e.To)).Select(e => e.To).ToHashSet());
      // Among ready changes the lowest (Rank, Order) goes first: a table and a foreign key change
      // ready at the same time place the table first, since foreign key changes rank 100.
      var ready = new SortedSet<Unit>(Comparer<Unit>.Create((a, b) => (Rank(a), a.Order).CompareTo((Rank(b), b.Order))));
      // How many needed changes each change still waits for.
      var remaining = outs.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
      foreach (Unit u in changesOnly.Where(u => remaining[u] == 0)) ready.Add(u);
      // Reverse adjacency: for each change, the changes that need it.
      var feeds = changesOnly.ToDictionary(u => u, _ => new List<Unit>());
      foreach ((Unit dependent, HashSet<Unit> needed) in outs) foreach (Unit neededUnit in needed) feeds[neededUnit].Add(dependent);

      var ordered = new List<Unit>();
      // Takes the best ready change, then releases each change whose last remaining dependency was
      // just placed.
      while (ready.Count > 0) {
        Unit next = ready.Min!;
        ready.Remove(next);
        ordered.Add(next);
        foreach (Unit dependent in feeds[next]) if (--remaining[dependent] == 0) ready.Add(dependent);
      }
      // Changes still waiting sit on a cycle the passes above did not break; they are listed in
      // project order.
      if (ordered.Count != changesOnly.Count)
        throw new MigrationException($"Could not order these objects (a dependency cycle trek could not break): {string.Join(", ", changesOnly.Where(u => !ordered.Contains(u)).OrderBy(u => u.Order).Select(u => $"{Describe(u)} ({u.File})"))}. Please report this with the project.");
      return ordered;
    }

    /// <summary>Ready changes go by kind, then project order; moved foreign keys and
    /// unparsed scripts come last.</summary>
    private static int Rank(Unit unit) => unit.ForeignKeysOf == null && !unit.Unparsed ? (int)unit.Kind : 100;

    private void NameAndWriteChanges(List<Unit> ordered) {
      foreach (Unit unit in ordered) {
        // UniqueName receives the base name built by ChangeName and returns the name used in the
        // plan.
        unit.Name = result.UniqueName(ChangeName(unit), "change");
        // Foreign key changes deploy their collected statements one per line; other changes use
        // their own text with this unit's edits.
        string deployment = unit.ForeignKeysOf != null ? string.Join("\n", unit.ForeignKeyDeploy) + "\n" : Assemble(unit, false);
        string? revert = Revert(unit);
        // A change without a revert script is flagged irreversible.
        var flags = revert == null ? ChangeFlags.Irreversible : ChangeFlags.None;
        // Requires the named changes it depends on, in plan order.
        HashSet<Unit> inScript = ordered.ToHashSet();
        var requires = edges.Where(e => ReferenceEquals(e.From, unit) && inScript.Contains(e.To) && !e.To.Repeatable && e.To.Name.Length > 0)
          .Select(e => e.To).Distinct().OrderBy(ordered.IndexOf).Select(u => u.Name).ToList();
        // Notes look like "sqlproj Tables/Orders.sql: table dbo.Orders"; TableNoteRegex reads the
        // table back, and foreign key notes do not match it.
        string note = unit.ForeignKeysOf != null
          ? NotePrefix + unit.File + ": foreign keys of " + Qualified(unit.ForeignKeysOf.Target!)
          : NotePrefix + unit.File + ": " + Describe(unit);
        result.Changes.Add(new ImportedChange(unit.Name, Escape(deployment, unit.File), revert == null ? null : Escape(revert + "\n", unit.File), flags, note, unit.File) {
          Requires = requires
        });
      }
    }

    private string ChangeName(Unit unit) {
      // Gives names such as "add-foreign-keys-dbo-Orders", with the default schema filled in.
      if (unit.ForeignKeysOf is { } of) return "add-foreign-keys-" + (of.Target!.Schema ?? defaultSchema) + "-" + of.Target.Name;
      // Multi-word kind words become hyphenated, so "partition scheme" gives "partition-scheme".
      string kind = KindWord(unit.Kind).Replace(' ', '-');
      // Examples: a table Orders gives "create-dbo-Orders"; an unparsed file gives its file name;
      // a constraint named FK_A gives "create-constraint-FK_A"; a schema Sales gives
      // "create-schema-Sales"; a view gives "create-view-dbo-V".
      return unit.Kind switch {
        _ when unit.Unparsed || unit.Target is not { } target => Path.GetFileNameWithoutExtension(unit.File),
        SqlObjectKind.Table => "create-" + (unit.Target!.Schema ?? defaultSchema) + "-" + unit.Target.Name,
        _ when unit.Kind is >= SqlObjectKind.Constraint and < SqlObjectKind.Permission && unit.Primary.ChildName is { } child => "create-" + kind + "-" + child,
        _ when unit.Kind >= SqlObjectKind.Constraint => $"{kind}-{unit.Target!.Schema ?? defaultSchema}-{unit.Target.Name}",
        _ when unit.Target!.Schema is null && unit.Kind != SqlObjectKind.Index && Key(unit.Kind, unit.Target)?.StartsWith("object:", StringComparison.Ordinal) != true => "create-" + kind + "-" + unit.Target.Name,
        _ => $"create-{kind}-{unit.Target!.Schema ?? defaultSchema}-{unit.Target.Name}"
      };
    }

    private string Describe(Unit unit) {
      // A unit without a target is described by its kind alone, and the kind Other is described as
      // "script".
      if (unit.Target == null) return KindWord(unit.Kind) == "other" ? "script" : KindWord(unit.Kind);
      // Schema-scoped objects and child kinds use schema.name; schemas, principals, partitions and
      // assemblies use the bare name.
      string name = Key(unit.Kind, unit.Target)?.StartsWith("object:", StringComparison.Ordinal) == true || unit.Kind >= SqlObjectKind.Index
        ? Qualified(unit.Target) : unit.Target.Name;
      // Children with their own name read like "constraint FK_A on dbo.Orders".
      return unit.Primary.ChildName is { } child ? $"{KindWord(unit.Kind)} {child} on {name}" : KindWord(unit.Kind) + " " + name;
    }

    /// <summary>
    /// Listed kinds get their spaced words; every other kind uses its enum name in lower case.
    /// </summary>
    private static string KindWord(SqlObjectKind kind) => kind switch {
      SqlObjectKind.PartitionFunction => "partition function",
      SqlObjectKind.PartitionScheme => "partition scheme",
      SqlObjectKind.XmlSchemaCollection => "xml schema collection",
      SqlObjectKind.FullText => "fulltext",
      SqlObjectKind.RoleMembership => "role membership",
      SqlObjectKind.ExtendedProperty => "extended property",
      _ => kind.ToString().ToLowerInvariant()
    };

    /// <summary>The revert script, its statements in reverse order, or null when one has none.</summary>
    private static string? Revert(Unit unit) {
      // A foreign key change has no revert when any single drop is missing.
      if (unit.ForeignKeysOf != null)
        return unit.ForeignKeyRevert.Any(r => r == null) ? null : string.Join("\n", unit.ForeignKeyRevert);
      if (unit.Unparsed) return null;
      // Object kinds below Constraint use only the revert of their first statement; the statements
      // folded into them get none of their own.
      if (unit.Kind < SqlObjectKind.Constraint) return unit.Primary.Revert;
      // Child units revert their statements in reverse order; one missing revert leaves the whole
      // unit irreversible.
      List<string?> statements = unit.Statements.AsEnumerable().Reverse().Select(s => s.Revert).ToList();
      return statements.Any(r => r == null) ? null : string.Join("\n", statements);
    }

    /// <summary>
    /// Repeatables pass orAlter so each statement's CREATE OR ALTER edit is applied together with
    /// the unit's own edits.
    /// </summary>
    private static string Assemble(Unit unit, bool orAlter) {
      List<SqlTextEdit> edits = unit.Edits.Concat(orAlter ? unit.Statements.Select(s => s.CreateOrAlter).OfType<SqlTextEdit>() : []).ToList();
      // An unsliced unit writes the whole file text with its edits applied, so comments and GO
      // lines are kept.
      if (!unit.Sliced) return Apply(unit.Text, 0, unit.Text.Length, edits).Trim('\n') + "\n";
      var content = new StringBuilder();
      // Consecutive statements of one batch join with a newline and a batch change inserts GO:
      // batches 0, 0, 1 give "s1\ns2\nGO\ns3".
      int? batch = null;
      foreach (SqlStatementInfo statement in unit.Statements.OrderBy(s => s.Offset)) {
        if (batch != null) content.Append(batch == statement.Batch ? "\n" : "\nGO\n");
        content.Append(Apply(unit.Text, statement.Offset, statement.Length, edits));
        batch = statement.Batch;
      }
      return content.ToString().Trim('\n') + "\n";
    }

    private static string Apply(string text, int start, int length, List<SqlTextEdit> edits) {
      // Edits lying wholly inside the range are applied from the highest offset down, so earlier
      // offsets stay valid; offsets are in full-text terms, hence the subtraction of start.
      var result = new StringBuilder(text.Substring(start, length));
      foreach (SqlTextEdit edit in edits.Where(e => e.Offset >= start && e.Offset + e.Length <= start + length).OrderByDescending(e => e.Offset))
        result.Remove(edit.Offset - start, edit.Length).Insert(edit.Offset - start, edit.Replacement);
      return result.ToString();
    }

    private void WriteRepeatables() {
      // Names are given first, in project order, and requires lines are written only afterwards,
      // because a requires line names other repeatables.
      List<Unit> repeatables = units.Where(u => u.Repeatable).ToList();
      var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (Unit unit in repeatables.OrderBy(u => u.Order)) {
        // Permissions, role memberships and any other repeatable kind go to the permissions
        // folder.
        string directory = unit.Kind switch {
          SqlObjectKind.Function => "functions", SqlObjectKind.View => "views", SqlObjectKind.Procedure => "procedures",
          SqlObjectKind.Trigger => "triggers", _ => "permissions"
        };
        // Permissions and role memberships are named after their file; a trigger with no schema
        // keeps its bare name; other objects use schema.name.
        string basename = unit.Target is { } target && unit.Kind is not (SqlObjectKind.Permission or SqlObjectKind.RoleMembership)
          ? target.Schema == null && unit.Kind == SqlObjectKind.Trigger ? target.Name : Qualified(target)
          : Path.GetFileNameWithoutExtension(unit.File);
        string name = $"{directory}/{Sanitize(basename)}.sql";
        // Clashes are counted ignoring case: a second "views/dbo.V.sql" becomes
        // "views/dbo.V-2.sql", then "-3" and so on.
        for (int n = 2; !taken.Add(name); ++n) name = $"{directory}/{Sanitize(basename)}-{n}.sql";
        unit.Name = name;
      }

      // One cycle at a time: its soft edges are dropped when it has any, otherwise every edge
      // inside it; then the cycles are recomputed.
      while (StronglyConnected(repeatables, edges).FirstOrDefault(c => c.Count > 1) is { } group) {
        var members = group.ToHashSet();
        var inside = edges.Where(e => members.Contains(e.From) && members.Contains(e.To)).ToList();
        List<Edge> drop = inside.Where(e => e.Soft).ToList();
        edges.RemoveAll((drop.Count > 0 ? drop : inside).Contains);
        if (drop.Count == 0) result.Warnings.Add($"repeatables {string.Join(", ", group.Select(u => u.Name).Order(StringComparer.Ordinal))} reference each other; their trek:requires lines leave the cycle out.");
      }

      foreach (Unit unit in repeatables.OrderBy(u => u.Order)) {
        // Only edges to other repeatables become requires, sorted ordinally; changes need no
        // requires line because they run first.
        var requires = edges.Where(e => ReferenceEquals(e.From, unit) && e.To.Repeatable).Select(e => e.To.Name).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        if (unit.Statements.Any(s => s.Kind == SqlObjectKind.ExtendedProperty))
          result.Warnings.Add($"{unit.File}: sp_addextendedproperty in repeatable/{unit.Name} fails when it runs again (the property exists); move it to a change, or guard it.");
        // GO puts the requires line in a batch of its own ahead of the object's statements.
        string body = (requires.Count > 0 ? "-- trek:requires " + string.Join(' ', requires) + "\nGO\n" : "") + Assemble(unit, true);
        result.Repeatables.Add(new ImportedRepeatable(unit.Name, Escape(body, unit.File), unit.File));
      }
    }

    /// <summary>Tarjan's algorithm.</summary>
    private static List<List<Unit>> StronglyConnected(List<Unit> nodes, List<Edge> edges) {
      // Visit numbers nodes in visit order; low holds the smallest number reachable while the node
      // is still on the stack.
      var index = new Dictionary<Unit, int>();
      var low = new Dictionary<Unit, int>();
      var stack = new Stack<Unit>();
      var onStack = new HashSet<Unit>();
      var set = nodes.ToHashSet();
      // Only edges between the given nodes count, and duplicate edges to one target are merged.
      var adjacency = nodes.ToDictionary(n => n, n => edges.Where(e => ReferenceEquals(e.From, n) && set.Contains(e.To)).Select(e => e.To).Distinct().ToList());
      var components = new List<List<Unit>>();
      int counter = 0;

      void Visit(Unit node) {
        index[node] = low[node] = counter++;
        stack.Push(node);
        onStack.Add(node);
        foreach (Unit to in adjacency[node])
          if (!index.ContainsKey(to)) { Visit(to); low[node] = Math.Min(low[node], low[to]); }
          else if (onStack.Contains(to)) low[node] = Math.Min(low[node], index[to]);
        // A node whose low equals its own number is the root of a component, and everything above
        // it on the stack belongs to that component.
        if (low[node] != index[node]) return;
        var component = new List<Unit>();
        Unit member;
        do { member = stack.Pop(); onStack.Remove(member); component.Add(member); } while (member != node);
        components.Add(component);
      }

      // Every node is visited, so components with a single member are returned as well; callers
      // keep only those with more than one.
      foreach (Unit node in nodes.Where(n => !index.ContainsKey(n))) Visit(node);
      return components;
    }
  }

  /// <summary>SqlCmd commands the importer inlines (:r) or comments out.</summary>
  [GeneratedRegex(@"^\s*:(?<verb>r|setvar|on\s+error|connect|out|error|exit|quit|reset|ed|serverlist|listvar|xml|perftrace|help)\b(?<arg>.*)$", RegexOptions.IgnoreCase)]
  private static partial Regex SqlCmdCommandRegex();

  /// <summary>The modelled table a table-level note names.</summary>
  [GeneratedRegex(@"^sqlproj .+?: table (?<name>.+)$")]
  private static partial Regex TableNoteRegex();

  /// <summary>An SSDT deployment-time variable reference.</summary>
  [GeneratedRegex(@"\$\((?<name>[A-Za-z_][A-Za-z0-9_.]*)\)")]
  internal static partial Regex VariableRegex();

  /// <summary>
  /// Characters other than letters, digits, dot, underscore and hyphen become underscores: "dbo.My
  /// View" becomes "dbo.My_View".
  /// </summary>
  private static string Sanitize(string name) => Regex.Replace(name, "[^A-Za-z0-9._-]", "_");
}
