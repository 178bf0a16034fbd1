using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// Serializes deploys against one SQLite file with an exclusive lock on <c>{file}.trek-lock</c> beside it,
/// held by an open handle and released when that handle is disposed.
/// </summary>
/// <remarks>The lock file stays behind after a deploy: deleting it while another process waits on it would
/// let two processes lock two different files of the same name.</remarks>
public sealed class SqliteDeployLock : IDeployLock
{
    public async Task<IAsyncDisposable> AcquireAsync(
        IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken)
    {
        string path = ((SqliteSession)session).Path + ".trek-lock";
        DateTime deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                // FileShare.None makes the open fail in every other process until this handle closes.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                throw new MigrationException(
                    $"Timed out after {timeout.TotalSeconds:0}s waiting for the deploy lock '{path}'. " +
                    "Another trek deploy is running against this database.", e);
            }
        }
    }
}
