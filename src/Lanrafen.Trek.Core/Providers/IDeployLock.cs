using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>Takes the deploy lock for a database.</summary>
public interface IDeployLock
{
    /// <summary>Takes the deploy lock for <paramref name="stateSchema"/>, waiting up to <paramref name="timeout"/>. Disposing the result releases the lock; it must be disposed even when the deploy fails.</summary>
    Task<IAsyncDisposable> AcquireAsync(IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken);
}
