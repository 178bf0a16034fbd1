/*
 * Generates a new plan change from the schema differences between the connected database and a
 * shadow database rebuilt from the plan. AddAsync checks the name and dependencies against
 * trek.plan, connects, and insists the target has exactly an in-order prefix of the plan deployed.
 * It then creates a scratch database, on the target or on a named shadow environment, deploys the
 * plan up to the target's last applied change into it, and has the provider's scripter compare
 * that shadow with the live session. The resulting deploy and revert scripts are printed on a dry
 * run, or otherwise written under changes/<name> with a line appended to the plan. With record,
 * the new change is then marked as applied in the connected database, which already holds these
 * changes.
 */
namespace Lanrafen.Trek.Cli;

using System.Data.Common;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Lanrafen.Trek.Conversion;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Engine;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Connectivity;
using Lanrafen.Trek.Core.Providers;

/// <summary>Each subcommand's action. Working-copy modifiers open the project; database ones also connect.</summary>
public static partial class Commands
{
    public static async Task<int> AddAsync(
        string name,
        GlobalOptions g,
        string[] requires,
        string? shadowEnvironment,
        bool keepShadow,
        string[] exclude,
        bool dryRun,
        string? author,
        string? note,
        bool record,
        CancellationToken ct
    )
    {
        RequireWorkingCopy( g, "add" );
        var root = Path.GetFullPath( g.ProjectDir );
        if( !PlanFile.IsValidName( name ) )
        {
            throw new MigrationException(
                $"Invalid change name '{name}'. Use letters, digits, '-', '_' or '.'."
            );
        }

        var planPath = Path.Combine( root, "trek.plan" );
        var plan = PlanFile.Load( planPath );
        // A duplicate is rejected whether it is in the plan or only on disk, so a leftover
        // changes/<name> directory blocks the name even when the plan lacks it.
        if( plan.IndexOf( name ) >= 0 || Directory.Exists( Path.Combine( root, "changes", name ) ) )
        {
            throw new MigrationException( $"Change '{name}' already exists." );
        }

        // Dependencies are checked by name only; each must already be in the plan.
        foreach( var dependency in requires )
        {
            if( plan.IndexOf( dependency ) < 0 )
            {
                throw new MigrationException( $"Required change '{dependency}' is not in the plan." );
            }
        }

        await using var ctx = await Connect( g, ct );
        // Both a scripter and scratch-database support are needed, because the diff compares
        // against a throwaway database.
        if( ctx.Provider.Scripter is not { } scripter || ctx.Provider.ScratchDatabases is not { } scratchDatabases )
        {
            throw new MigrationException( $"{ctx.Provider.DisplayName} cannot script schema differences." );
        }

        var status = await ctx.Engine.StatusAsync( ct );
        // The shadow is built from a plan prefix, so mismatched, orphaned or uncertified changes
        // in the target would otherwise show up as spurious differences.
        if( status.Mismatched.Any() || status.Orphans.Count > 0 || !status.Certified )
        {
            throw new MigrationException(
                $"'{ctx.Environment.Name}' must have exactly a prefix of the plan deployed, in order (check 'trek status'); otherwise the comparison would include other differences. Deploy or rebase it first."
            );
        }
        // For example, with applied [a, b] the shadow is deployed through "b"; with nothing
        // applied, through is null and only repeatables are deployed.
        var through = status.Applied.Count == 0 ? null : status.Applied[^1].Name;
        g.Out.Muted( $"comparing {ctx.Session.Description} with a shadow database built from the plan{( through == null ? " (repeatables only)" : $" up to '{through}'" )}" );

        // A named shadow environment is resolved with allowProduction false; without one, the
        // scratch database is created through the target's own environment.
        var shadowTarget = shadowEnvironment == null ? ctx.Environment : ctx.Config.ResolveEnvironment( shadowEnvironment, null, allowProduction: false );
        ( ISchemaScripter Scripter, IScratchDatabases Scratch, SessionContext Context, SshTunnel? Tunnel ) shadow;
        if( shadowEnvironment != null )
        {
            // A separate shadow environment gets its own session context and possibly an SSH
            // tunnel, but scripting and scratch creation still use the connected provider's
            // implementations.
            var (context, tunnel) = Prepare( g, ctx.Provider, shadowTarget, Open( g ).BaseDir );
            shadow = (scripter, scratchDatabases, context, tunnel);
        }
        else
        {
            shadow = (scripter, scratchDatabases, ctx.Context, null);
        }

        SchemaScript result;
        try
        {
            // The await using ends with the try block, so the scratch database is disposed while
            // any tunnel is still open; keepShadow is handed to CreateAsync.
            await using var scratch = await shadow.Scratch.CreateAsync( shadowTarget, shadow.Context, keepShadow, ct );
            // The target's other settings are kept, but every connection field is replaced by the
            // scratch database's, so the engine deploys into the shadow.
            var shadowEnv = ctx.Environment with
            {
                Host = scratch.Environment.Host, Port = scratch.Environment.Port, ConnectionString = scratch.Environment.ConnectionString,
                Database = scratch.Environment.Database, Authentication = scratch.Environment.Authentication, User = scratch.Environment.User,
                Password = scratch.Environment.Password, Entra = scratch.Environment.Entra, Tls = scratch.Environment.Tls,
                Ssh = scratch.Environment.Ssh, ConnectionProperties = scratch.Environment.ConnectionProperties,
            };
            await using( var session = await ctx.Provider.OpenSessionAsync( shadowEnv, shadow.Context, ct ) )
            {
                var project = MigrationProject.Load( Open( g ).ProjectDir, ctx.Provider.Id, ctx.Environment.Name, ctx.Provider.Includes );
                // This engine writes to no migration log and skips the environment mismatch check,
                // since it only builds the shadow.
                var engine = new MigrationEngine(
                    project,
                    ctx.Provider,
                    shadowEnv,
                    session,
                    Actor.Current( ToolVersion ),
                    NullMigrationLog.Instance,
                    ParseVariables( g.Variables )
                ) { Preprocessing = ctx.Config.Preprocessor, AllowEnvironmentMismatch = true };
                await engine.DeployAsync( new DeployOptions { To = through, OnlyRepeatables = through is null }, ct );
                if( keepShadow )
                {
                    g.Out.Info( $"shadow database kept: {scratch.Environment.Database}" );
                }

                // The shadow session is passed first and the live session second; repeatable
                // scripts and the exclusions (defaults plus --exclude) go along as options.
                string[] repeatables = [.. project.Repeatables.Select( s => s.Script )];
                result = await shadow.Scripter.ScriptAsync(
                    session,
                    ctx.Session,
                    new SchemaScriptOptions
                    {
                        Exclude = [.. DefaultScriptExclusions, .. exclude],
                        StateSchema = ctx.Environment.StateSchema,
                        RepeatableScripts = repeatables,
                    },
                    ct
                );
            }
        }
        finally
        {
            // The tunnel is closed even when creating, deploying or scripting fails.
            shadow.Tunnel?.Dispose();
        }

        foreach( var line in result.Summary )
        {
            Console.WriteLine( $"  {line}" );
        }

        // The notices hold the scripter's warnings plus findings from EnvironmentValues; they are
        // printed here and also embedded in the deploy script's header.
        var notices = new List<string>( result.Warnings );
        notices.AddRange( EnvironmentValues( ctx.Engine, result.Deploy ) );
        foreach( var warning in notices )
        {
            g.Out.Warn( warning );
        }

        // With no deploy statements, the command claims that the database matches the plan only
        // when there were no notices.
        if( result.Deploy.Length == 0 )
        {
            g.Out.Success( notices.Count == 0 ? $"no schema differences: '{ctx.Environment.Name}' matches the plan." : "nothing to script." );
            return Ok;
        }

        var deploy = GeneratedScript( ctx, $"Deploy {name}", result.Summary, notices, result.Deploy );
        // The revert script carries no summary or notices.
        var revert = GeneratedScript( ctx, $"Revert {name}", [], [], result.Revert );
        // A dry run prints only the deploy script and leaves both the plan and the changes
        // directory untouched.
        if( dryRun )
        {
            Console.WriteLine( deploy );
            g.Out.Success( $"would add {name} ({result.Summary.Count} difference(s)); nothing written." );
            return Ok;
        }

        // The scripts are written before the plan line is appended, so a failed write leaves the
        // plan unchanged.
        var changeDirectory = Path.Combine( root, "changes", name );
        Directory.CreateDirectory( changeDirectory );
        File.WriteAllText( Path.Combine( changeDirectory, "deploy.sql" ), deploy, Utf8NoBom );
        File.WriteAllText( Path.Combine( changeDirectory, "revert.sql" ), revert, Utf8NoBom );

        author = Author( root, author );
        AppendLine(
            planPath,
            PlanFile.FormatChange(
                new PlanChange( name, requires, ChangeFlags.None, DateTimeOffset.UtcNow, author, note ?? $"generated from {ctx.Environment.Name}", 0 )
            )
        );
        g.Out.Success( $"added {name}: {result.Summary.Count} difference(s){(result.DataLoss ? ", WITH DATA LOSS" : string.Empty)}. Review the scripts before committing." );
        g.Out.Info( $"  changes/{name}/deploy.sql" );
        g.Out.Info( $"  changes/{name}/revert.sql" );

        if( record )
        {
            // The project is reloaded so that the engine sees the change just added to the plan
            // and the disk.
            var project = MigrationProject.Load( Open( g ).ProjectDir, ctx.Provider.Id, ctx.Environment.Name, ctx.Provider.Includes );
            // Unlike the shadow engine, this one uses the live session and g.Out, and the mismatch
            // check follows the global ClaimEnvironment option.
            await new MigrationEngine(
                project,
                ctx.Provider,
                ctx.Environment,
                ctx.Session,
                Actor.Current( ToolVersion ),
                g.Out,
                ParseVariables( g.Variables )
            ) { Preprocessing = ctx.Config.Preprocessor, AllowEnvironmentMismatch = g.ClaimEnvironment }.RecordAppliedAsync( name, "generated from this database by trek add --from-diff", ct );
            g.Out.Info( $"recorded {name} as applied in '{ctx.Environment.Name}' (it already has these changes). If you edit the scripts, use 'trek repair {name}' here or 'trek rebase'." );
        }

        return Ok;
    }
}
