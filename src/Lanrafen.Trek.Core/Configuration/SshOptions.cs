namespace Lanrafen.Trek.Core.Configuration;

/// <summary>
/// SSH tunnel configuration for reaching a database behind a jump host. When attached to an environment,
/// the connection string's host and port must point at the <em>tunnel's</em> local listener.
/// Exactly one of PrivateKeyFile or Password should be supplied.
/// </summary>
public sealed record SshOptions
{
    /// <summary>SSH server host. Required.</summary>
    public required string Host { get; init; }

    /// <summary>SSH server port. Defaults to 22.</summary>
    public int Port { get; init; } = 22;

    /// <summary>SSH username. Required.</summary>
    public required string User { get; init; }

    /// <summary>Path to the private key file. May be ~-expanded by the caller.</summary>
    public string? PrivateKeyFile { get; init; }

    /// <summary>Passphrase for the private key. Only meaningful with PrivateKeyFile.</summary>
    public string? PrivateKeyPassphrase { get; init; }

    /// <summary>Password authentication. Mutually exclusive with PrivateKeyFile.</summary>
    public string? Password { get; init; }

    /// <summary>
    /// OpenSSH known_hosts file used to verify the server's host key. If omitted, the default
    /// location (~/.ssh/known_hosts) is used.
    /// </summary>
    public string? KnownHostsFile { get; init; }

    /// <summary>
    /// Optional fingerprint pin. The tunnel rejects the connection unless the server's public
    /// host key fingerprint matches this exact value (colon-separated lowercase hex, e.g.
    /// "ab:cd:...:ef"). When set, the known_hosts file is not consulted for the handshake.
    /// </summary>
    public string? HostKeyFingerprint { get; init; }

    /// <summary>
    /// Disables host-key verification entirely (InsecureSkipHostKeyCheck to the tunnel). The
    /// tunnel logs a warning when this is set. Intended for labs only — never rely on this in
    /// shared or production environments, as it makes the tunnel vulnerable to MITM.
    /// </summary>
    public bool InsecureSkipHostKeyCheck { get; init; } = false;
}
