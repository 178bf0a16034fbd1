using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Creates and drops a scratch database. Engine-specific by nature, which is why this is here rather than on <see cref="IDatabaseSession"/>.
/// </summary>
public interface IScratchDatabases
{
    /// <summary>Creates an empty scratch database alongside <paramref name="server"/>'s own. <paramref name="keep"/> suppresses the drop.</summary>
    Task<ScratchDatabase> CreateAsync(DeploymentEnvironment server, SessionContext context, bool keep, CancellationToken cancellationToken);
}
