using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// A disposable database for script verification; disposing it drops the database.
/// </summary>
public sealed class ScratchDatabase(DeploymentEnvironment environment, Func<ValueTask> drop) : IAsyncDisposable
{
    /// <summary>
    /// The environment the scratch database was made for.
    /// </summary>
    public DeploymentEnvironment Environment { get; } = environment;
    /// <summary>
    /// Each call runs the drop callback again. Nothing here guards against disposing twice, so the
    /// callback has to cope with that itself.
    /// </summary>
    public ValueTask DisposeAsync() => drop();
}
