using Lanrafen.Trek.Core.Import;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Cli;

/// <summary>A tag appended to the plan and the change it labels.</summary>
public sealed record TaggedChange(string Tag, string Change);

/// <summary>One lint finding: the script's project path, line, code, severity and message.</summary>
public sealed record LintFinding(string Path, int Line, string Code, string Severity, string Message);

/// <summary>The offline check of a project ('trek plan check', the MCP check tool).</summary>
public sealed record CheckReport(bool Ok, int Changes, int Repeatables, string? PlanHead,
    IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings, IReadOnlyList<LintFinding> Findings);

/// <summary>A script as it would be sent to the database.</summary>
public sealed record RenderedScript(string Name, string Kind, string Text, bool UsesVolatile);

/// <summary>The instructions for AI assistants written into a project.</summary>
public static class AgentsFile
{
    public const string FileName = "AGENTS.md";
}

public static partial class Commands
{
    /// <summary>What writing an imported project needs: the folder, the import, the provider and the global options.</summary>
    private record struct ImportContext(string dir, ImportedProject imported, IDatabaseProvider provider, GlobalOptions options);
}
