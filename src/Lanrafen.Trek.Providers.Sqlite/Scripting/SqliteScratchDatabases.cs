/*
 * Picks a uniquely named SQLite file path in the temp directory and returns a copy of the
 * environment pointed at it. Settings that would choose another file are removed. The returned
 * ScratchDatabase carries a cleanup callback that deletes the file and its side files unless keep
 * is set.
 */
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.Sqlite.Scripting;

internal sealed class SqliteScratchDatabases : IScratchDatabases
{
   public Task<ScratchDatabase> CreateAsync(DeploymentEnvironment server, SessionContext context, bool keep, CancellationToken cancellationToken)
   {
      string directory = Path.GetTempPath();
      // The name joins a UTC timestamp with eight hex characters of a new GUID.
      string path = Path.Combine(directory, $"trek_shadow_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N")[..8]}.db");
      // Data Source (with or without spaces), Filename and Mode are dropped so the path set as
      // Database decides the file.
      var properties = server.ConnectionProperties
         .Where(kv => !kv.Key.Replace(" ", "").Equals("DataSource", StringComparison.OrdinalIgnoreCase)
            && !kv.Key.Equals("Filename", StringComparison.OrdinalIgnoreCase) && !kv.Key.Equals("Mode", StringComparison.OrdinalIgnoreCase))
         .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
      return Task.FromResult(new ScratchDatabase(server with { Database = path, ConnectionString = null, ConnectionProperties = properties }, () =>
      {
         // The journal, WAL, shared-memory and lock side files go too. An IOException is ignored
         // so the remaining files are still tried.
         if (!keep) foreach (string file in new[] { path, path + "-journal", path + "-wal", path + "-shm", path + ".trek-lock" })
            { try { File.Delete(file); } catch (IOException) { } }
         return ValueTask.CompletedTask;
      }));
   }
}
