using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Diffs a project's environment-scoped resources against a server and applies the result.</summary>
public interface IEnvironmentResources
{
    /// <summary>The resources in <paramref name="environment"/>, diffed against the server.</summary>
    Task<IReadOnlyList<ResourceAction>> PlanAsync(IDatabaseSession session, DeploymentEnvironment environment, CancellationToken cancellationToken);

    /// <summary>Runs the planned actions.</summary>
    Task ApplyAsync(IDatabaseSession session, DeploymentEnvironment environment, IReadOnlyList<ResourceAction> actions, CancellationToken cancellationToken);

    /// <summary>Findings that make reconciliation unsafe to run at all.</summary>
    IReadOnlyList<string> Validate(DeploymentEnvironment environment);
}
