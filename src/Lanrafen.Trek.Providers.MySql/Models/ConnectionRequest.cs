namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>Which MySQL or MariaDB server, database and login a metadata load opens.</summary>
public sealed record ConnectionRequest
{
    /// <summary>The saved configuration's name; part of the cache identity when set.</summary>
    public string? ConfigName { get; init; }

    public string Server { get; init; } = "localhost";

    public int Port { get; init; } = MySqlConnectionFactory.DefaultPort;

    /// <summary>The database (schema) to read; none for a server-wide listing.</summary>
    public string? DatabaseName { get; init; }

    public string? User { get; init; }

    public string? Password { get; init; }

    /// <summary>The SSH tunnel the server is reached through, if any; part of the cache identity.</summary>
    public string? SshTunnelName { get; init; }

    public string? SshTunnelId { get; init; }
}
