/*
 * Creates a throwaway MySQL database on a server and returns a copy of the server environment that
 * points at it, plus a cleanup callback. CreateAsync reads the server's default character set and
 * collation through Setting, creates the database with them, and closes that session. The callback
 * later drops the database unless keep was set.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using MySqlConnector;

namespace Lanrafen.Trek.Providers.MySql.Scripting;

/// <summary>MySQL shadow databases.</summary>
internal sealed class MySqlScratchDatabases : IScratchDatabases
{
  private MySqlProvider provider;

  public MySqlScratchDatabases(MySqlProvider provider)
  {
    this.provider = provider;
  }

  public async Task<ScratchDatabase> CreateAsync(DeploymentEnvironment server, SessionContext context, bool keep, CancellationToken cancellationToken)
  {
    // A 14-digit UTC timestamp plus the first 8 hex characters of a GUID keeps names created
    // within the same second distinct.
    string name = "trek_shadow_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    IDatabaseSession session = await this.provider.OpenSessionAsync(server, context, cancellationToken).ConfigureAwait(false);
    try
    {
      // The @@ tokens are literal placeholders that are replaced below with values Setting has
      // already checked.
      string createSql = "CREATE DATABASE " + MySqlModel.Q(name) + " CHARACTER SET @@character_set_database COLLATE @@collation_database;";
      string characterSet = await Setting(session, "character_set_database", cancellationToken).ConfigureAwait(false);
      createSql = createSql.Replace("@@character_set_database", characterSet, StringComparison.Ordinal);
      string collation = await Setting(session, "collation_database", cancellationToken).ConfigureAwait(false);
      await session.ExecuteAsync(createSql.Replace("@@collation_database", collation, StringComparison.Ordinal), null, cancellationToken).ConfigureAwait(false);
    }
    catch (MySqlException ex)
    {
      // Only a MySqlException is wrapped here, so a MigrationException thrown by Setting passes
      // through unchanged.
      throw new MigrationException("Could not create the shadow database on " + session.Description + ": " + ex.Message + " Pass --shadow-env with a server where you may create databases (a local MySQL container works well).", ex);
    }
    finally
    {
      if (session != null)
      {
        await session.DisposeAsync();
      }
    }
    // The Database key is dropped case-insensitively so a leftover property cannot point the copy
    // back at the original database.
    Dictionary<string, string> connectionProperties = server.ConnectionProperties
      .Where(kv => !kv.Key.Equals("Database", StringComparison.OrdinalIgnoreCase))
      .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
    DeploymentEnvironment shadowDeploy = server with
    {
      Database = name,
      ConnectionProperties = connectionProperties
    };
    string connectionString = shadowDeploy.ConnectionString;
    // An explicit connection string names its own database, so it is rewritten as well.
    if (connectionString != null)
    {
      shadowDeploy = shadowDeploy with
      {
        ConnectionString = new MySqlConnectionStringBuilder(connectionString)
        {
          Database = name
        }.ConnectionString
      };
    }
    return new ScratchDatabase(shadowDeploy, async () =>
    {
      if (keep)
      {
        return;
      }
      // Idle pooled connections may still have the shadow database selected, so the pools are
      // cleared before the drop.
      MySqlConnection.ClearAllPools();
      // The drop connects to the original server environment and uses CancellationToken.None, so
      // cancelling the caller's token does not stop cleanup.
      IDatabaseSession dropSession = await this.provider.OpenSessionAsync(server, context, CancellationToken.None).ConfigureAwait(false);
      try
      {
        await dropSession.ExecuteAsync("DROP DATABASE IF EXISTS " + MySqlModel.Q(name) + ";", null, CancellationToken.None).ConfigureAwait(false);
      }
      finally
      {
        if (dropSession != null)
        {
          await dropSession.DisposeAsync();
        }
      }
    });
  }

  private static async Task<string> Setting(IDatabaseSession session, string variable, CancellationToken cancellationToken)
  {
    // The value in column v of the first row must consist only of letters, digits and underscores,
    // because it is embedded unquoted in CREATE DATABASE.
    string text = (string)(await session.QueryAsync("SELECT @@" + variable + " AS v;", null, cancellationToken).ConfigureAwait(false))[0]["v"];
    if (!Regex.IsMatch(text, "^[A-Za-z0-9_]+$"))
    {
      throw new MigrationException($"Unexpected {variable} '{text}'.");
    }
    return text;
  }
}
