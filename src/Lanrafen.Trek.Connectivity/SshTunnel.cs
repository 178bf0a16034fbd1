using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security.Cryptography;

namespace Lanrafen.Trek.Connectivity;

/// <summary>An SSH tunnel carrying one local port forward (e.g. to Postgres on <c>5432</c>).
/// Disposed at the end of the run, which tears down the forward and the connection.</summary>
public sealed class SshTunnel : IDisposable
{
    /// <summary>
    /// The SSH connection that carries the forward. Dispose releases it after the forward is
    /// stopped.
    /// </summary>
    private readonly SshClient client;
    private readonly ForwardedPortLocal forward;

    private SshTunnel(SshClient client, ForwardedPortLocal forward)
    {
        this.client = client;
        this.forward = forward;
    }

    /// <summary>The loopback endpoint that reaches the target through the tunnel.</summary>
    public Endpoint LocalEndpoint => new("127.0.0.1", (int)this.forward.BoundPort);

    /// <summary>Connects to the SSH server, authenticates and opens the local port forward to <paramref name="target"/>.</summary>
    public static SshTunnel Open(SshOptions options, Endpoint target, Action<string>? warn = null)
    {
        // The key method is listed before password when both are set. At least one method is
        // required.
        List<AuthenticationMethod> methods = [];
        if (!string.IsNullOrEmpty(options.PrivateKeyFile))
        {
            string path = ExpandHome(options.PrivateKeyFile);
            PrivateKeyFile key = string.IsNullOrEmpty(options.PrivateKeyPassphrase)
                ? new PrivateKeyFile(path)
                : new PrivateKeyFile(path, options.PrivateKeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(options.User, key));
        }

        if (!string.IsNullOrEmpty(options.Password))
        {
            methods.Add(new PasswordAuthenticationMethod(options.User, options.Password));
        }

        if (methods.Count == 0)
        {
            throw new MigrationException("ssh: set 'privateKeyFile' or 'password' for the tunnel.");
        }

        // The host-key handler is attached before Connect so that it runs during the key exchange.
        SshClient client = new(new ConnectionInfo(options.Host, options.Port, options.User, [.. methods]));

        // Host-key verification.
        client.HostKeyReceived += (_, e) =>
        {
            // Skipping the check trusts any key but still reports through warn when a callback is
            // given.
            if (options.InsecureSkipHostKeyCheck)
            {
                warn?.Invoke($"ssh: host key verification for {options.Host} is disabled (insecureSkipHostKeyCheck).");
                e.CanTrust = true;
                return;
            }

            if (!string.IsNullOrEmpty(options.HostKeyFingerprint))
            {
                // Accepts the fingerprint with or without the 7-character "SHA256:" prefix that
                // ssh-keygen prints.
                string expected = options.HostKeyFingerprint.StartsWith("SHA256:", StringComparison.Ordinal)
                    ? options.HostKeyFingerprint[7..]
                    : options.HostKeyFingerprint;
                // Trailing '=' padding is dropped on both sides, so "abc=" and "abc" compare
                // equal.
                e.CanTrust = string.Equals(expected.TrimEnd('='), e.FingerPrintSHA256.TrimEnd('='), StringComparison.Ordinal);
                return;
            }

            // Used only when no fingerprint is pinned. A missing file means no key is trusted.
            // known_hosts lists the blob's key type (ssh-rsa), not HostKeyName's algorithm (rsa-sha2-512).
            string knownHostsFile = ExpandHome(options.KnownHostsFile ?? Path.Combine("~", ".ssh", "known_hosts"));
            e.CanTrust = KnownHosts.Contains(knownHostsFile, options.Host, options.Port, new Renci.SshNet.Security.SshKeyData(e.HostKey).Name, Convert.ToBase64String(e.HostKey));
        };

        // Host-key rejection is caught first so the error hints at known_hosts. Any other SSH or
        // socket failure falls through to the second handler.
        try
        {
            client.Connect();
        }
        catch (SshConnectionException ex) when (ex.Message.Contains("Key exchange negotiation failed", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("host key", StringComparison.OrdinalIgnoreCase))
        {
            // Disposed before rethrowing because no tunnel owns the client yet.
            client.Dispose();
            throw new MigrationException($"ssh: the host key of {options.Host} is not trusted. Add it to known_hosts (ssh-keyscan) or set 'hostKeyFingerprint'.", ex);
        }
        catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException)
        {
            client.Dispose();
            throw new MigrationException($"ssh: could not connect to {options.User}@{options.Host}:{options.Port}: {ex.Message}", ex);
        }

        // Port 0 lets the OS choose a free loopback port. LocalEndpoint reads the chosen port from
        // BoundPort.
        ForwardedPortLocal forward = new("127.0.0.1", 0, target.Host, (uint)target.Port);
        client.AddForwardedPort(forward);
        forward.Start();
        return new SshTunnel(client, forward);
    }

    /// <summary>Tears down the forward and disconnects.</summary>
    public void Dispose()
    {
        // The forward is stopped before the client is disposed so that the listener closes while
        // the connection is still up.
        if (this.forward.IsStarted)
        {
            this.forward.Stop();
        }

        this.client.Dispose();
    }

    /// <summary>Expands a leading <c>~</c> to the user profile directory.</summary>
    internal static string ExpandHome(string path)
        => path.StartsWith('~')
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[1..].TrimStart('/', '\\'))
            : path;
}
