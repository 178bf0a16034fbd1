/*
 * Builds the trek command-line tree with System.CommandLine and runs whichever command the
 * arguments select. Shared options are declared once with Recursive = true so they also parse
 * after any subcommand name. Each action turns the parse result into a GlobalOptions value through
 * BuildGlobalOptions, then hands it to Commands.Run together with a lambda that calls the matching
 * Commands method. Several option and argument instances, such as --dry-run, --yes and the import
 * path, are added to more than one command, and each action reads them back through that same
 * instance. Top-level statements run in order, so every symbol is attached to its command before
 * root.Parse runs at the end.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using Lanrafen.Trek.Cli;
using Lanrafen.Trek.Core.Configuration;

// The default factory guarantees a value, which is why BuildGlobalOptions reads it with the
// null-forgiving operator. Without --project the current directory "." is used.
var project = new Option<string>("--project", "-C") { Description = "Project directory containing trek.yaml and trek.plan.", Recursive = true, DefaultValueFactory = _ => "." };
// Nullable and without a default, so when --env is absent GetValue returns null. The environment
// is then chosen by the code that consumes GlobalOptions.
var environment = new Option<string?>("--env", "-e") { Description = "Environment from trek.yaml (or TREK_ENV; default: defaultEnvironment).", Recursive = true };
// Nullable. When given, it travels in GlobalOptions next to the chosen environment, and its
// description says it replaces that environment's server, sign-in and TLS settings.
var connection = new Option<string?>("--connection-string") { Description = "Connect exactly as this connection string says (replaces the environment's server, sign-in and TLS settings).", Recursive = true };
// An array option. When no --var is given, BuildGlobalOptions substitutes an empty array for a
// null result. Each element stays in its raw name=value text here and is not split by the parser.
var vars = new Option<string[]>("--var") { Description = "Script variable, name=value. Repeatable.", Recursive = true };
// A plain flag, false unless given. It reaches commands only through GlobalOptions.
var claim = new Option<bool>("--claim-environment") { Description = "Allow a database recorded under another environment name (e.g. restored from prod) and record this one.", Recursive = true };
// --json, --verbose and --no-color are packed together into the nested settings value that
// BuildGlobalOptions builds.
var json = new Option<bool>("--json") { Description = "Machine-readable output on stdout.", Recursive = true };
var verbose = new Option<bool>("--verbose", "-v") { Description = "Show server messages and details.", Recursive = true };
var noColor = new Option<bool>("--no-color") { Description = "Disable ANSI colors (also honors NO_COLOR).", Recursive = true };
// Marked Recursive like the options above but never added to the root. It is attached to init,
// import and convert, so it parses only under those commands and their subcommands.
var noAgentsFile = new Option<bool>("--no-agents-file") { Description = "Do not write AGENTS.md (instructions for AI assistants) into the project.", Recursive = true };
// The path goes into GlobalOptions as given, as the last constructor argument; the parser does no
// file check on it.
var bundleFile = new Option<string?>("--bundle") { Description = "Run from a verified bundle (trek bundle create) instead of the project folder's scripts.", Recursive = true };
// Local function called inside every action, after parsing, to collect the recursive options into
// one GlobalOptions. The inner new(...) groups json, verbose and no-color. AgentsFile is set to
// the negation of the --no-agents-file value, so passing that flag turns AgentsFile off.
GlobalOptions BuildGlobalOptions(ParseResult r) =>
    new(r.GetValue(project)!, r.GetValue(environment), r.GetValue(connection), r.GetValue(vars) ?? [], r.GetValue(claim), new(r.GetValue(json), r.GetValue(verbose), r.GetValue(noColor)), r.GetValue(bundleFile)) { AgentsFile = !r.GetValue(noAgentsFile) };

var root = new RootCommand("Lanrafen Trek - hash-certified, plan-based database migrations with real up and down.");
// Registers the shared options on the root; because they are recursive, a form like "trek deploy
// --env test" parses. --no-agents-file is not in this list.
foreach (var o in new Option[] { project, environment, connection, claim, vars, json, verbose, noColor, bundleFile }) root.Options.Add(o);

// Defaults to sqlserver, so Init always receives a provider name. Unlike baseline's --from, the
// value is not restricted to the listed providers by the parser.
var initProvider = new Option<string>("--provider") { Description = "Database provider: sqlserver, postgresql, mysql, mariadb or sqlite.", DefaultValueFactory = _ => "sqlserver" };
var initCmd = new Command("init", "Create trek.yaml, trek.plan, folders and AGENTS.md in the project directory.");
initCmd.Add(initProvider);
initCmd.Add(noAgentsFile);
// Every action follows this shape: build GlobalOptions from the parse result, then let
// Commands.Run invoke the lambda with it. The cancellation token is unused by actions whose
// Commands method takes none, as here.
initCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Init(g, r.GetValue(initProvider))));
root.Subcommands.Add(initCmd);

// The allowed characters named in the description are not enforced by the parser; the name reaches
// Add or AddAsync as typed.
var addName = new Argument<string>("name") { Description = "Change name (letters, digits, '-', '_', '.')." };
// AllowMultipleArgumentsPerToken lets one -r take several names, as in "-r users orders", as well
// as repeated -r flags. A missing value becomes an empty array in the action.
var addRequires = new Option<string[]>("--requires", "-r") { Description = "Changes this one depends on.", AllowMultipleArgumentsPerToken = true };
var addNote = new Option<string?>("--note", "-n") { Description = "Note stored in the plan." };
var addNoTx = new Option<bool>("--notx") { Description = "Run outside a transaction." };
var addIrreversible = new Option<bool>("--irreversible") { Description = "No revert script." };
var addFromDiff = new Option<bool>("--from-diff") { Description = "Generate deploy.sql and revert.sql from schema edits made in the environment's database (compared with a shadow database built from the plan)." };
var addShadowEnv = new Option<string?>("--shadow-env") { Description = "Create the shadow database on this environment's server instead (it needs CREATE DATABASE rights)." };
var addKeepShadow = new Option<bool>("--keep-shadow") { Description = "Do not drop the shadow database afterwards." };
// Each glob is passed unparsed, and only to AddAsync, so only the --from-diff path sees it.
var addExclude = new Option<string[]>("--exclude") { Description = "Objects to leave out, as schema.name globs (e.g. audit.*). Repeatable." };
var addDryRun = new Option<bool>("--dry-run") { Description = "With --from-diff: print the generated deploy script; write nothing." };
// --author is passed to both branches of the add action, unlike most add options.
var addAuthor = new Option<string?>("--author") { Description = "Author written into trek.plan (default: TREK_AUTHOR, else git's user.name, else the OS user name)." };
var addNoRecord = new Option<bool>("--no-record") { Description = "With --from-diff: do not record the new change as applied in the database it came from." };
var addCmd = new Command("add", "Add a change: creates changes/<name>/ scripts and appends it to trek.plan.");
addCmd.Add(addName); addCmd.Add(addRequires); addCmd.Add(addNote); addCmd.Add(addNoTx); addCmd.Add(addIrreversible);
addCmd.Add(addFromDiff); addCmd.Add(addShadowEnv); addCmd.Add(addKeepShadow); addCmd.Add(addExclude); addCmd.Add(addDryRun); addCmd.Add(addNoRecord); addCmd.Add(addAuthor);
// Chooses the handler on --from-diff. Without it, the synchronous Commands.Add gets only name,
// requires, note, notx, irreversible and author, so --shadow-env, --keep-shadow, --exclude,
// --dry-run and --no-record have no effect. With it, AddAsync gets the diff settings and the
// token, but not --notx or --irreversible. --no-record is inverted, so AddAsync receives true when
// the change should be recorded. AddAsync takes the name before the GlobalOptions, the reverse of
// Add.
addCmd.SetAction((r, ct) => !r.GetValue(addFromDiff)
    ? Commands.Run(BuildGlobalOptions(r), g => Commands.Add(g, r.GetValue(addName)!, r.GetValue(addRequires) ?? [], r.GetValue(addNote), r.GetValue(addNoTx), r.GetValue(addIrreversible), r.GetValue(addAuthor)))
    : Commands.Run(BuildGlobalOptions(r), g => Commands.AddAsync(r.GetValue(addName)!, g, r.GetValue(addRequires) ?? [], r.GetValue(addShadowEnv), r.GetValue(addKeepShadow), r.GetValue(addExclude) ?? [], r.GetValue(addDryRun), r.GetValue(addAuthor), r.GetValue(addNote), !r.GetValue(addNoRecord), ct)));
root.Subcommands.Add(addCmd);

var tagName = new Argument<string>("name") { Description = "Tag name, e.g. release-1.4." };
var tagCmd = new Command("tag", "Tag the last change in the plan (use as @name in --to).");
tagCmd.Add(tagName);
tagCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Tag(g, r.GetValue(tagName)!)));
root.Subcommands.Add(tagCmd);

// A grouping command with no action of its own. Both subcommands pass only GlobalOptions and no
// token.
var planCmd = new Command("plan", "Plan file commands.");
var checkCmd = new Command("check", "Validate the plan, folders and scripts (no database needed). Use in CI and pre-commit hooks.");
checkCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.PlanCheck(g)));
planCmd.Subcommands.Add(checkCmd);
var planShow = new Command("show", "List planned changes with script hashes and chain ids (no database needed).");
planShow.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.PlanShow(g)));
planCmd.Subcommands.Add(planShow);
root.Subcommands.Add(planCmd);

// Status receives the flag. Per the description, it signals an out-of-date database with exit code
// 3, which CI scripts can test.
var statusExit = new Option<bool>("--exit-code") { Description = "Exit with 3 when the database is not up to date." };
var statusCmd = new Command("status", "Compare the plan with the database.");
statusCmd.Add(statusExit);
statusCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Status(g, r.GetValue(statusExit), ct)));
root.Subcommands.Add(statusCmd);

var deployTo = new Option<string?>("--to") { Description = "Deploy up to and including this change or @tag." };
// One --dry-run instance is shared by deploy, revert, repair and env provision, so its description
// is the same everywhere. Each action reads it through this variable.
var dryRun = new Option<bool>("--dry-run") { Description = "Show what would run without changing anything." };
var deployScript = new Option<string?>("--script") { Description = "Write a reviewable SQL script of pending changes to this file instead of deploying." };
// A nullable enum option: the value is parsed from the enum's member names and is null when
// absent. Deploy then gets null, leaving the environment's own policy in force as the description
// says.
var ordering = new Option<OrderingPolicy?>("--ordering") { Description = "Override the environment's ordering policy (dependency|strict)." };
// Shared by deploy, revert, rebase, repair, baseline and env provision.
var yes = new Option<bool>("--yes", "-y") { Description = "Do not ask for confirmation (required in non-interactive runs against protected environments)." };
var deployCmd = new Command("deploy", "Provision environment resources (Always Encrypted keys), then deploy pending changes and repeatables. The database must already exist.");
foreach (var o in new Option[] { deployTo, dryRun, deployScript, ordering, yes }) deployCmd.Add(o);
deployCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Deploy(g, r.GetValue(deployTo), r.GetValue(dryRun), r.GetValue(deployScript), r.GetValue(ordering), r.GetValue(yes), ct)));
root.Subcommands.Add(deployCmd);

var revertTo = new Option<string?>("--to") { Description = "Revert everything deployed after this change or @tag." };
// --to, --last and --all are all passed through to Revert even when several are given. No
// validator here makes them exclusive, so any choice between them happens in Revert.
var revertLast = new Option<int?>("--last") { Description = "Revert the last N deployed changes." };
var revertAll = new Option<bool>("--all") { Description = "Revert every deployed change." };
// Shared by revert and rebase.
var allowDrift = new Option<bool>("--allow-variable-drift") { Description = "Revert even if the revert script renders differently than at deploy time." };
// A missing value becomes an empty array in the action.
var revertRepeatable = new Option<string[]>("--repeatable") { Description = "Restore a repeatable (e.g. views/vCustomer.sql) to its definition before the last apply. Repeatable." };
var revertCmd = new Command("revert", "Revert changes using the revert scripts stored in the database at deploy time.");
foreach (var o in new Option[] { revertTo, revertLast, revertAll, revertRepeatable, dryRun, yes, allowDrift }) revertCmd.Add(o);
revertCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Revert(g, r.GetValue(revertTo), r.GetValue(revertLast), r.GetValue(revertAll), r.GetValue(revertRepeatable) ?? [], r.GetValue(dryRun), r.GetValue(yes), r.GetValue(allowDrift), ct)));
root.Subcommands.Add(revertCmd);

// Required, so a missing --to is a parse error and the action never runs. That makes the
// null-forgiving read in the action hold.
var rebaseTo = new Option<string>("--to") { Description = "Revert to this change or @tag, then deploy to the plan head.", Required = true };
var rebaseCmd = new Command("rebase", "Revert to a change, then redeploy to head (handy while iterating on a change).");
rebaseCmd.Add(rebaseTo); rebaseCmd.Add(yes); rebaseCmd.Add(allowDrift);
rebaseCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Rebase(g, r.GetValue(rebaseTo)!, r.GetValue(yes), r.GetValue(allowDrift), ct)));
root.Subcommands.Add(rebaseCmd);

// ZeroOrMore lets repair run with no names, for example with --all. The "?? []" in the action
// turns a missing array into an empty one.
var repairNames = new Argument<string[]>("changes") { Description = "Deployed changes whose edited scripts should be accepted.", Arity = ArgumentArity.ZeroOrMore };
var repairAll = new Option<bool>("--all") { Description = "Repair every deployed change whose hash no longer matches." };
var repairReason = new Option<string?>("--reason") { Description = "Why the scripts were edited; recorded in the log." };
var repairCmd = new Command("repair", "Accept edits to deployed changes (e.g. a fixed revert.sql) without running anything; re-certifies the journal.");
repairCmd.Add(repairNames);
foreach (var o in new Option[] { repairAll, repairReason, dryRun, yes }) repairCmd.Add(o);
repairCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Repair(g, r.GetValue(repairNames) ?? [], r.GetValue(repairAll), r.GetValue(repairReason), r.GetValue(dryRun), r.GetValue(yes), ct)));
root.Subcommands.Add(repairCmd);

var reworkName = new Argument<string>("change") { Description = "The deployed change to supersede." };
var reworkAs = new Option<string?>("--as") { Description = "Name of the new change (default: <change>-v2, -v3, ...)." };
var reworkCmd = new Command("rework", "Add a change that supersedes a deployed one: copies its deploy script to edit, with a revert that restores it.");
// --note is the same instance that add uses, so rework and add share its description.
reworkCmd.Add(reworkName); reworkCmd.Add(reworkAs); reworkCmd.Add(addNote);
reworkCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Rework(g, r.GetValue(reworkName)!, r.GetValue(reworkAs), r.GetValue(addNote))));
root.Subcommands.Add(reworkCmd);

var bundleCmd = new Command("bundle", "Package the project into a hash-verified file to deploy with --bundle.");
var bundleOutput = new Option<string?>("--output", "-o") { Description = "Bundle file to write (default: trek-bundle-<plan head>.zip)." };
var bundleNoConfig = new Option<bool>("--no-config") { Description = "Leave trek.yaml out; deploys then read it from --project." };
var bundleCreateCmd = new Command("create", "Write a bundle of the plan, changes, repeatables, environment scripts and trek.yaml.");
bundleCreateCmd.Add(bundleOutput); bundleCreateCmd.Add(bundleNoConfig);
bundleCreateCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.BundleCreate(g, r.GetValue(bundleOutput), r.GetValue(bundleNoConfig))));
bundleCmd.Subcommands.Add(bundleCreateCmd);
var bundlePath = new Argument<string>("file") { Description = "Bundle file." };
var bundleVerifyCmd = new Command("verify", "Check every file in a bundle against its manifest hashes.");
bundleVerifyCmd.Add(bundlePath);
// bundle verify takes the bundle path from its own argument, not from the recursive --bundle
// option.
bundleVerifyCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.BundleVerify(g, r.GetValue(bundlePath)!)));
bundleCmd.Subcommands.Add(bundleVerifyCmd);
root.Subcommands.Add(bundleCmd);

var diffAgainst = new Option<string?>("--against") { Description = "Compare with this environment's live database (default: this database's schema as recorded after its last deploy)." };
var diffExit = new Option<bool>("--exit-code") { Description = "Exit with 3 when the schemas differ." };
var diffScript = new Option<string?>("--script") { Description = "With --against: write SQL that turns this database into that one, to this file." };
var diffCmd = new Command("diff-schema", "Show schema differences: live vs. last recorded (what drifted), or between two environments.");
diffCmd.Add(diffAgainst); diffCmd.Add(diffExit); diffCmd.Add(diffScript);
diffCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.DiffSchema(g, r.GetValue(diffAgainst), r.GetValue(diffExit), r.GetValue(diffScript), ct)));
root.Subcommands.Add(diffCmd);
// This top-level verify is separate from bundle verify. The two share a name but sit under
// different parents, so they do not clash.
var verifyCmd = new Command("verify", "Check deployed hashes against the working copy, run verify scripts, and detect schema drift.");
verifyCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Verify(g, ct)));
root.Subcommands.Add(verifyCmd);

// Defaults to 50 events. The value is not range-checked here, so zero or negative counts reach Log
// unchanged.
var logLimit = new Option<int>("--limit", "-n") { Description = "Number of events.", DefaultValueFactory = _ => 50 };
var logCmd = new Command("log", "Show the deploy/revert/failure history recorded in the database.");
logCmd.Add(logLimit);
logCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Log(g, r.GetValue(logLimit), ct)));
root.Subcommands.Add(logCmd);

var baselineTo = new Option<string?>("--to") { Description = "Mark changes up to this one as already applied (with --from sqlproj: further than the imported changes)." };
// AcceptOnlyFromAmong restricts --from to the seven listed names, and any other value fails
// parsing before Baseline runs. Leaving the option out passes null.
var baselineFrom = new Option<string?>("--from") { Description = "flyway | dbup | ef | grate | roundhouse | sqitch: read what the database already has from that tool's journal; sqlproj: the database was published from the SQL project (for projects made with 'trek import')." }.AcceptOnlyFromAmong("flyway", "dbup", "ef", "grate", "roundhouse", "sqitch", "sqlproj");
var baselineJournal = new Option<string?>("--journal") { Description = "The tool's journal table, [schema.]table (default: flyway_schema_history, SchemaVersions or __EFMigrationsHistory in dbo/public/main, grate.ScriptsRun, RoundhousE.ScriptsRun, sqitch.changes)." };
var baselineSkipChecksums = new Option<bool>("--skip-checksums") { Description = "Do not compare Flyway's checksums, grate's hashes or Sqitch's script hashes with the imported scripts (sqlproj: do not check that the project's tables exist)." };
var baselineCmd = new Command("baseline", "Adopt an existing database: record changes as applied without running them.");
baselineCmd.Add(baselineTo); baselineCmd.Add(baselineFrom); baselineCmd.Add(baselineJournal); baselineCmd.Add(baselineSkipChecksums); baselineCmd.Add(yes);
baselineCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Baseline(g, r.GetValue(baselineTo), r.GetValue(baselineFrom), r.GetValue(baselineJournal), r.GetValue(baselineSkipChecksums), r.GetValue(yes), ct)));

// import has no action of its own; each tool is a subcommand. --no-agents-file is attached here
// and, being recursive, also parses under every import subcommand.
var importCmd = new Command("import", "Convert another tool's migrations (Flyway, DbUp, Entity Framework Core, grate, Sqitch, SQL projects) into a new trek project (written to --project).");
importCmd.Add(noAgentsFile);
// One path argument is shared by flyway, dbup, grate and sqitch. ef and sqlproj declare their own
// path argument with a different description.
var importPath = new Argument<string>("path") { Description = "The folder to import from." };
var importDryRun = new Option<bool>("--dry-run") { Description = "Show what would be written without writing anything." };
// No default factory. flyway, dbup and grate replace a missing value with sqlserver in their
// actions, while ef and sqitch pass null through, so their provider can come from the SQL or the
// Sqitch engine.
var importProvider = new Option<string?>("--provider") { Description = "The database the project targets: sqlserver (default), postgresql, mysql, mariadb or sqlite. Sqitch projects for pg or sqlite default to that provider." };
var flywayConfig = new Option<string?>("--config") { Description = "flyway.conf or flyway.toml (default: found in the folder or its conf/ folder)." };
var flywayLocation = new Option<string[]>("--location") { Description = "Migration folder; overrides flyway.locations. Repeatable." };
var flywayCmd = new Command("flyway", "Import a Flyway project: V/U/R scripts, placeholders, script config and environments.");
flywayCmd.Add(importPath); flywayCmd.Add(flywayConfig); flywayCmd.Add(flywayLocation); flywayCmd.Add(importProvider); flywayCmd.Add(importDryRun);
flywayCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ImportFlyway(g, r.GetValue(importPath)!, r.GetValue(flywayConfig), r.GetValue(flywayLocation) ?? [], r.GetValue(importDryRun), r.GetValue(importProvider) ?? "sqlserver")));
importCmd.Subcommands.Add(flywayCmd);
// --file-names, --run-always and --no-variables are read only by the dbup action.
var dbupFileNames = new Option<bool>("--file-names") { Description = "DbUp script names are file names only (WithScriptsFromFileSystem); default: folder.path.names like embedded resources." };
var dbupRunAlways = new Option<string[]>("--run-always") { Description = "Glob of scripts DbUp runs every time (imported as repeatables). Repeatable." };
var dbupNoVariables = new Option<bool>("--no-variables") { Description = "The project disabled DbUp variables: leave $name$ text alone." };
var dbupCmd = new Command("dbup", "Import DbUp scripts: one change per script in DbUp's order; $variables$ become {variables} (values via --var).");
dbupCmd.Add(importPath); dbupCmd.Add(dbupFileNames); dbupCmd.Add(dbupRunAlways); dbupCmd.Add(dbupNoVariables); dbupCmd.Add(importProvider); dbupCmd.Add(importDryRun);
dbupCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ImportDbUp(g, r.GetValue(importPath)!, r.GetValue(dbupFileNames), r.GetValue(dbupRunAlways) ?? [], r.GetValue(dbupNoVariables), r.GetValue(importDryRun), r.GetValue(importProvider) ?? "sqlserver")));
importCmd.Subcommands.Add(dbupCmd);
// Separate from importPath because it may name a script file as well as a project.
var importEfPath = new Argument<string>("path") { Description = "The project holding the migrations (trek runs 'dotnet ef' to script them), or a script from 'dotnet ef migrations script'." };
var efDown = new Option<string?>("--down") { Description = "With a script file: the down script, from 'dotnet ef migrations script <last migration> 0'. Without it, changes are !irreversible." };
var efContext = new Option<string?>("--context") { Description = "The DbContext, when the project has several (passed to dotnet ef)." };
var efStartupProject = new Option<string?>("--startup-project") { Description = "The project that configures the DbContext, when it is not the migrations project (passed to dotnet ef)." };
var efCmd = new Command("ef", "Import Entity Framework Core migrations: one change per migration, from Up() and Down() as SQL (dotnet ef migrations script). The provider comes from the SQL.");
efCmd.Add(importEfPath);
foreach (var o in new Option[] { efDown, efContext, efStartupProject, importProvider, importDryRun }) efCmd.Add(o);
efCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ImportEf(g, r.GetValue(importEfPath)!, r.GetValue(efDown), r.GetValue(efContext), r.GetValue(efStartupProject), r.GetValue(importDryRun), r.GetValue(importProvider))));
importCmd.Subcommands.Add(efCmd);
// Each key=name element is passed to ImportGrate as unparsed text. A missing value becomes an
// empty array.
var grateFolder = new Option<string[]>("--folder") { Description = "A renamed grate folder, key=name (e.g. up=ddl). Repeatable." };
var grateEnvironments = new Option<string[]>("--environment") { Description = "Environment names used in *.ENV.* file names (default: the upper-case parts of those names). Repeatable or comma-separated." };
var grateIgnoreDirs = new Option<bool>("--ignore-directory-names") { Description = "grate ran with --ignoredirectorynames: script names are file names only." };
var grateNoTokens = new Option<bool>("--no-tokens") { Description = "grate ran with --disabletokenreplacement: leave {{Token}} text alone." };
var grateCmd = new Command("grate", "Import a grate or RoundhousE scripts folder: up/ as changes, anytime and everytime folders as repeatables, *.ENV.* scripts, {{Tokens}} (values via --var).");
grateCmd.Add(importPath);
foreach (var o in new Option[] { grateFolder, grateEnvironments, grateIgnoreDirs, grateNoTokens, importProvider, importDryRun }) grateCmd.Add(o);
grateCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ImportGrate(g, r.GetValue(importPath)!, r.GetValue(grateFolder) ?? [], r.GetValue(grateEnvironments) ?? [], r.GetValue(grateIgnoreDirs), r.GetValue(grateNoTokens), r.GetValue(importDryRun), r.GetValue(importProvider) ?? "sqlserver")));
importCmd.Subcommands.Add(grateCmd);
var sqitchEngine = new Option<string?>("--engine") { Description = "Which engine's settings to use from sqitch.conf (default: core.engine)." };
var sqitchCmd = new Command("sqitch", "Import a Sqitch project: plan order, dependencies, tags, reworks and deploy/revert/verify scripts.");
sqitchCmd.Add(importPath);
foreach (var o in new Option[] { sqitchEngine, importProvider, importDryRun }) sqitchCmd.Add(o);
sqitchCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ImportSqitch(g, r.GetValue(importPath)!, r.GetValue(sqitchEngine), r.GetValue(importDryRun), r.GetValue(importProvider))));
importCmd.Subcommands.Add(sqitchCmd);
var importSqlProjPath = new Argument<string>("path") { Description = "The .sqlproj file, or the folder holding it." };
var sqlProjCmd = new Command("sqlproj", "Import an SSDT / SQL Database Project (.sqlproj): one change per table, type, schema ... in dependency order; views, procedures, functions and triggers as repeatables; the post-deployment script; SqlCmdVariables.");
sqlProjCmd.Add(importSqlProjPath); sqlProjCmd.Add(importDryRun);
// sqlproj takes only its path and --dry-run; no provider is passed to ImportSqlProj.
sqlProjCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ImportSqlProj(g, r.GetValue(importSqlProjPath)!, r.GetValue(importDryRun))));
importCmd.Subcommands.Add(sqlProjCmd);
root.Subcommands.Add(importCmd);

// convert groups schema and data. --no-agents-file is attached here and, being recursive, also
// parses under both subcommands.
var convertCmd = new Command("convert", "Convert a live database between SQL Server, PostgreSQL, MySQL, MariaDB and SQLite: its schema into a new trek project for the provider you choose (convert schema --to), then its rows (convert data).");
convertCmd.Add(noAgentsFile);
var convertOut = new Option<string>("--out", "-o") { Description = "Folder for the new project (must not contain one yet).", Required = true };
var convertTo = new Option<string>("--to") { Description = "Target provider: sqlserver, postgresql, mysql, mariadb or sqlite.", Required = true };
// Shared by convert schema and convert data.
var convertFrom = new Option<string?>("--from-provider") { Description = "The source provider when the source is a --connection-string rather than an environment of the project in --project." };
// Restricted to keep, lower or snake. With no default, the action passes null when the option is
// absent, so the per-provider default from the description is left to ConvertSchemaAsync.
var convertNames = new Option<string>("--names") { Description = "Identifiers in the target: lower (default for PostgreSQL), snake (CustomerOrder -> customer_order) or keep (default for SQL Server and SQLite)." }.AcceptOnlyFromAmong("keep", "lower", "snake");
var convertCaseSensitive = new Option<bool>("--case-sensitive") { Description = "Do not give PostgreSQL text columns a case-insensitive collation when the SQL Server database compares text case-insensitively." };
var convertExclude = new Option<string[]>("--exclude") { Description = "schema.name glob of objects to leave out (* and ?). Repeatable." };
var convertDryRun = new Option<bool>("--dry-run") { Description = "Show what would be written without writing anything." };
var convertSchemaCmd = new Command("schema", "Read the source database's catalog and write a new project for the --to provider: changes for schemas, types, sequences, tables, keys and indexes; views, routines and triggers translated as repeatables; CONVERSION.md listing what to review.");
foreach (var o in new Option[] { convertOut, convertTo, convertFrom, convertNames, convertCaseSensitive, convertExclude, convertDryRun }) convertSchemaCmd.Add(o);
// --to and --out are Required, so their null-forgiving reads hold. --from-provider and --names may
// still arrive as null.
convertSchemaCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ConvertSchemaAsync(g, r.GetValue(convertFrom), r.GetValue(convertTo)!, r.GetValue(convertExclude) ?? [], r.GetValue(convertNames), r.GetValue(convertCaseSensitive), r.GetValue(convertOut)!, r.GetValue(convertDryRun), ct)));
convertCmd.Subcommands.Add(convertSchemaCmd);
// Required, so ConvertAsync always receives a target path and the null-forgiving read holds.
var convertTarget = new Option<string>("--target") { Description = "The project 'convert schema' wrote (already deployed).", Required = true };
var convertTargetEnv = new Option<string?>("--target-env") { Description = "Environment of the target project to load into (default: its defaultEnvironment)." };
var convertTables = new Option<string[]>("--tables") { Description = "schema.name glob of source tables to copy (* and ?). Repeatable; default all." };
var convertTruncate = new Option<bool>("--truncate") { Description = "Empty the target tables first (otherwise they must be empty)." };
var convertDataCmd = new Command("data", "Copy every table's rows from the source database into the converted, deployed target: parents first, identities and sequences moved past the copied values, row counts compared.");
foreach (var o in new Option[] { convertTarget, convertTargetEnv, convertFrom, convertTables, convertTruncate }) convertDataCmd.Add(o);
// A missing --tables becomes an empty array, which per its description means every table is
// copied.
convertDataCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.ConvertAsync(g, r.GetValue(convertTarget)!, r.GetValue(convertTargetEnv), r.GetValue(convertFrom), r.GetValue(convertTables) ?? [], r.GetValue(convertTruncate), ct)));
convertCmd.Subcommands.Add(convertDataCmd);
root.Subcommands.Add(convertCmd);

// baseline is added here, after convert, although it was built earlier. Its place in
// root.Subcommands is the order in which help lists it.
root.Subcommands.Add(baselineCmd);

var varsCmd = new Command("vars", "List built-in and user variables for an environment, resolved ({name} and $(name) in scripts).");
varsCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Vars(g)));
root.Subcommands.Add(varsCmd);

// A string argument is required by default, so the null-forgiving read in the action holds.
var renderName = new Argument<string>("name") { Description = "Change name, or repeatable path (views/v.sql, @dev/seed.sql)." };
// Defaults to deploy. It is a plain string that the parser does not restrict, unlike baseline's
// --from.
var renderKind = new Option<string>("--kind", "-k") { Description = "deploy | revert | verify (changes only).", DefaultValueFactory = _ => "deploy" };
var renderCmd = new Command("render", "Print a script exactly as it would be sent to the database for an environment.");
renderCmd.Add(renderName); renderCmd.Add(renderKind);
renderCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Render(g, r.GetValue(renderName)!, r.GetValue(renderKind))));
root.Subcommands.Add(renderCmd);

var envCmd = new Command("env", "Environment commands.");
var envList = new Command("list", "List environments (templates start with '_').");
envList.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.EnvList(g)));
envCmd.Subcommands.Add(envList);
var envShow = new Command("show", "Show the fully resolved environment (extends merged, secrets masked).");
envShow.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.EnvShow(g)));
envCmd.Subcommands.Add(envShow);
var envStatus = new Command("status", "Compare per-environment resources (e.g. Always Encrypted keys) with the database.");
envStatus.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.EnvStatus(g, ct)));
envCmd.Subcommands.Add(envStatus);
// Only env provision takes this flag.
var allowDestructive = new Option<bool>("--allow-destructive") { Description = "Also apply destructive steps, e.g. drop a column encryption key value protected by a retired master key." };
var envProvision = new Command("provision", "Create or rotate per-environment resources without deploying changes.");
envProvision.Add(dryRun); envProvision.Add(allowDestructive); envProvision.Add(yes);
envProvision.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.EnvProvision(g, r.GetValue(dryRun), r.GetValue(allowDestructive), r.GetValue(yes), ct)));
envCmd.Subcommands.Add(envProvision);
root.Subcommands.Add(envCmd);

var authCmd = new Command("auth", "Entra ID sign-in commands.");
var authClear = new Command("clear", "Forget saved interactive/device-code sign-ins so the next run signs in again.");
authClear.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.AuthClear(g)));
authCmd.Subcommands.Add(authClear);
root.Subcommands.Add(authCmd);

var doctorCmd = new Command("doctor", "Check configuration, sign-in and connectivity for an environment and explain problems.");
doctorCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Commands.Doctor(g, ct)));
root.Subcommands.Add(doctorCmd);

var guideCmd = new Command("ai-guide", "Print the guide for AI assistants writing changes in a trek project (Markdown).");
// The only action that skips both BuildGlobalOptions and Commands.Run. It ignores the parse
// result, so global options have no effect on ai-guide.
guideCmd.SetAction(_ => Commands.AiGuideCommand());
root.Subcommands.Add(guideCmd);

var mcpCmd = new Command("mcp", "Run a Model Context Protocol server over stdio for AI assistants: tools that read and write this project's files. It never connects to a database.");
// Runs the MCP server inside Commands.Run, passing the project directory from GlobalOptions and
// the cancellation token to RunAsync.
mcpCmd.SetAction((r, ct) => Commands.Run(BuildGlobalOptions(r), g => Lanrafen.Trek.Cli.Mcp.TrekMcpServer.RunAsync(g.ProjectDir, ct)));
root.Subcommands.Add(mcpCmd);

// ResponseFileTokenReplacer = null turns off the library's @file response-file expansion. Tokens
// that start with @, such as @release-1.4 in --to or @dev/seed.sql for render, then reach the
// options as typed instead of being read as file names.
var parseResult = root.Parse(args, new ParserConfiguration { ResponseFileTokenReplacer = null });
// Runs the selected command's action and returns its integer result as the process exit code.
// Parse errors, such as a missing Required option or a rejected --from value, are reported by the
// library, which returns a nonzero code without calling any action.
return await parseResult.InvokeAsync();
