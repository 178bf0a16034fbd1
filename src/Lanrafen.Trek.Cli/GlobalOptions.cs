/*
 * Groups the settings passed to CLI commands, including output, variables and an optional bundle.
 */
using System.CommandLine;

namespace Lanrafen.Trek.Cli;

public sealed record GlobalOptions(
    string ProjectDir,
    string? Environment,
    string? ConnectionString,
    string[] Variables,
    bool ClaimEnvironment,
    ConsoleOutput Out,
    string? Bundle = null)
{
    /// <summary>
    /// Enabled by default; only an object initializer can set it to false.
    /// </summary>
    public bool AgentsFile { get; init; } = true;
}
