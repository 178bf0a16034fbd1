using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lanrafen.Trek.Core;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace Lanrafen.Trek.Cli.Mcp;

/// <summary>
/// Serves a trek project to an AI agent over the Model Context Protocol (stdio), so the agent can write
/// changes for it: add them with add_change, check the result, and let the user decide when to apply.
/// Nothing the server offers connects to a database.
/// </summary>
public static class TrekMcpServer
{
    /// <summary>
    /// Also written out in the guide hint that project_info returns, so the two texts need to stay
    /// in step.
    /// </summary>
    public const string GuideUri = "trek://guide";

    public static McpServerOptions CreateOptions(string projectDir)
    {
        var root = Path.GetFullPath(projectDir);
        // Fails before any tool is registered, so a wrong folder is reported at start-up rather
        // than on the first tool call.
        if (!File.Exists(Path.Combine(root, "trek.yaml")))
        {
            throw new MigrationException($"{Path.Combine(root, "trek.yaml")} not found. Pass the project folder: trek mcp -C <folder> (create one with 'trek init').");
        }

        // One instance serves every call, so all tools share its resolved root.
        var tools = new ProjectTools(root);
        var collection = new McpServerPrimitiveCollection<McpServerTool>();
        // DeclaredOnly with Instance, Static and Public finds both the instance tools and the
        // static Guide but skips inherited object members; static methods are bound with a null
        // target.
        foreach (var method in typeof(ProjectTools).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public))
        {
            if (method.GetCustomAttribute<McpServerToolAttribute>() != null)
            {
                collection.Add(McpServerTool.Create(method, method.IsStatic ? null : tools));
            }
        }

        // ServerInstructions and the prompt text below name tools by their McpServerTool Name
        // values, so renaming a tool means updating these strings too.
        return new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "trek", Title = "Lanrafen Trek", Version = Commands.ToolVersion },
            ServerInstructions =
                "Tools for writing database changes in a Lanrafen Trek project. Call project_info first to learn the SQL dialect, and read the guide before writing scripts. " +
                "Add changes with add_change (never edit trek.plan by hand), then run check and fix what it reports. " +
                "These tools never connect to a database: tell the user to run 'trek deploy' themselves.",
            ToolCollection = collection,
            ResourceCollection = [McpServerResource.Create(() => Commands.AiGuide, new McpServerResourceCreateOptions
            {
                UriTemplate = GuideUri,
                Name = "guide",
                Title = "Writing Lanrafen Trek changes",
                Description = "Rules and examples for deploy, revert and verify scripts, repeatables, variables and lint codes.",
                MimeType = "text/markdown"
            })],
            PromptCollection = [McpServerPrompt.Create((string request) => new[]
                {
                    new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = Commands.AiGuide } },
                    new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text =
                        $"Write a Lanrafen Trek change for this request: {request}\n\n" +
                        "Call project_info for the dialect and plan_show for existing changes, then add_change with deploy, revert and verify scripts (and requires for the changes it builds on). " +
                        "Put views, procedures and functions in repeatables with write_repeatable. " +
                        "Run check and fix every finding. Finish by telling me what to review and to run 'trek deploy'." } }
                },
                new McpServerPromptCreateOptions { Name = "write-migration", Title = "Write a migration", Description = "Write a new change for a described schema or data change." })]
        };
    }

    /// <summary>Until the client closes stdin.</summary>
    public static async Task<int> RunAsync(string projectDir, CancellationToken cancellationToken)
    {
        // Options are built first, so a missing trek.yaml throws before stdio is opened.
        var options = CreateOptions(projectDir);
        // await using disposes the server and then the transport when RunAsync finishes or throws.
        await using var transport = new StdioServerTransport(options);
        await using var server = McpServer.Create(transport, options);
        await server.RunAsync(cancellationToken).ConfigureAwait(false);
        return Commands.Ok;
    }
}
