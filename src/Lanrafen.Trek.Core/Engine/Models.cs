/*
 * Holds the data types around the migration engine: a logger that discards everything, the actor
 * identity read from the environment, init-only option records for deploy and revert, and result
 * records listing deployed or reverted names with a dry-run flag.
 */
using System;
using System.Collections.Generic;

using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// Each of its four methods has an empty body, so any message passed to it is dropped.
/// </summary>
public sealed class NullMigrationLog : IMigrationLog
{
    /// <summary>
    /// Stateless, so one shared instance can serve every caller.
    /// </summary>
    public static readonly NullMigrationLog Instance = new();
    public void Info(string message) {}
    public void Success(string message) {}
    public void Warn(string message) {}
    public void Detail(string message) {}
}

/// <summary>Identity and tool version of whoever runs a change.</summary>
public sealed record Actor(string User, string Host, string ToolVersion)
{
    /// <summary>The real machine and OS account running the deployment.</summary>
    public static Actor Current(string toolVersion) => new(Environment.UserName, Environment.MachineName, toolVersion);
}

/// <summary>
/// Properties are init-only and default to null or false.
/// </summary>
public sealed record DeployOptions
{
    public string? To { get; init; }
    public bool DryRun { get; init; }
    public OrderingPolicy? Ordering { get; init; }
    public bool SkipRepeatables { get; init; }
    public bool OnlyRepeatables { get; init; }
}

public sealed record RevertOptions
{
    public string? To { get; init; }
    public int? Last { get; init; }
    public bool All { get; init; }
    /// <summary>
    /// Defaults to an empty list, so it can be enumerated without a null check when left unset.
    /// </summary>
    public IReadOnlyList<string> Repeatables { get; init; } = [];
    public bool DryRun { get; init; }
    public bool Quiet { get; init; }
    public bool AllowVariableDrift { get; init; }
    public bool SkipRepeatables { get; init; }
}

public sealed record DeployResult(IReadOnlyList<string> Deployed, IReadOnlyList<string> Repeatables, bool DryRun);
public sealed record RevertResult(IReadOnlyList<string> Reverted, bool DryRun)
{
    /// <summary>
    /// Kept outside the positional parameters and defaulted to empty, so building with only
    /// Reverted and DryRun still gives a non-null list.
    /// </summary>
    public IReadOnlyList<string> Repeatables { get; init; } = [];
}
