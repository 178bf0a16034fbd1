/*
 * Creates a uniquely named PostgreSQL database by connecting to the server's `postgres` database,
 * then returns it with a cleanup callback. When `keep` is false, that callback clears Npgsql's
 * connection pools, ends other sessions on the new database and drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Npgsql;

namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

// Creates `trek_shadow_<timestamp>_<hex>` DATABASEs on the given server. Create runs from the
// server's `postgres` maintenance database (the one `CREATE DATABASE` can run from); the cleanup
// terminates any lingering sessions, then drops the database unless it is to be kept.
internal sealed class PostgreSqlScratchDatabases : IScratchDatabases
{
	private PostgreSqlProvider provider;
	public PostgreSqlScratchDatabases(PostgreSqlProvider provider)
		=> this.provider = provider;
	public async Task<ScratchDatabase> CreateAsync(DeploymentEnvironment server, SessionContext context, bool keep, CancellationToken cancellationToken)
	{
		// The name is a UTC timestamp to the second plus the first 8 hex digits of a hyphen-free
		// GUID, so two calls in the same second still get different names.
		string name = $"trek_shadow_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
		// Any `Database` key is removed case-insensitively so a connection property cannot
		// override the `postgres` database set on the copy.
		var cleaned = server.ConnectionProperties.Where(kv => !kv.Key.Equals("Database", StringComparison.OrdinalIgnoreCase)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
		DeploymentEnvironment maintenance = server with { Database = "postgres", ConnectionProperties = cleaned };
		IDatabaseSession session = await this.provider.OpenSessionAsync(maintenance, context, cancellationToken).ConfigureAwait(false);
		try
		{
			try
			{
				await session.ExecuteAsync("CREATE DATABASE " + Sql.Ident(name) + ";", null, cancellationToken).ConfigureAwait(false);
			}
			catch (PostgresException pe)
			{
				// Only PostgreSQL server errors are wrapped; any other exception propagates
				// unchanged, and the finally block still disposes the session.
				throw new MigrationException($"Could not create the shadow database on {session.Description}: {pe.MessageText} Pass --shadow-env with a server where you may create databases (a local PostgreSQL container works well).", pe);
			}
		}
		finally
		{
			if (session != null)
			{
				await session.DisposeAsync();
			}
		}
		// The returned environment is the maintenance copy with only the database name changed.
		return new ScratchDatabase(maintenance with { Database = name }, async () =>
		{
			if (keep)
			{
				return;
			}
			// Release pooled connections before dropping.
			NpgsqlConnection.ClearAllPools();
			// Cleanup ignores the token passed to CreateAsync, so a cancellation of that call does
			// not stop the drop.
			IDatabaseSession s = await this.provider.OpenSessionAsync(maintenance, context, CancellationToken.None).ConfigureAwait(false);
			try
			{
				// Other sessions are ended first because PostgreSQL refuses to drop a database
				// with open connections; this session's own backend is excluded.
				await s.ExecuteAsync("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @name AND pid <> pg_backend_pid();", new Dictionary<string, object?> { ["name"] = name }, CancellationToken.None).ConfigureAwait(false);
				// IF EXISTS keeps the drop from failing when the database is already gone.
				await s.ExecuteAsync("DROP DATABASE IF EXISTS " + Sql.Ident(name) + ";", null, CancellationToken.None).ConfigureAwait(false);
			}
			finally
			{
				if (s != null)
				{
					await s.DisposeAsync();
				}
			}
		});
	}

}
