/*
 * Checks whether an OpenSSH known_hosts file lists a given host key. Contains keeps only lines
 * whose key type and base64 match exactly, then passes each comma-separated host entry to Matches.
 * Matches compares plain names case-insensitively and recomputes the salted HMAC-SHA1 for hashed
 * names.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanrafen.Trek.Connectivity;

/// <summary>Reads OpenSSH <c>known_hosts</c> files (plain, comma-separated and hashed host entries).</summary>
public static class KnownHosts
{
    /// <summary>Whether the file lists, for <paramref name="host"/>:<paramref name="port"/>, a key with the given type and base64 content.</summary>
    public static bool Contains(string file, string host, int port, string keyType, string keyBase64)
    {
        if (!File.Exists(file))
        {
            return false;
        }

        // Non-default ports are stored bracketed: host db with port 2222 gives "[db]:2222", while
        // port 22 uses the bare name.
        string hostPattern = port == 22 ? host : $"[{host}]:{port}";
        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();
            // Lines starting with an @ marker are skipped, so their keys never match.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('@'))
            {
                continue;
            }

            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !string.Equals(parts[1], keyType, StringComparison.Ordinal) || !string.Equals(parts[2], keyBase64, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (string hostEntry in parts[0].Split(','))
            {
                if (Matches(hostEntry, hostPattern))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool Matches(string entry, string host)
    {
        if (!entry.StartsWith("|1|", StringComparison.Ordinal)) // hashed: |1|<salt>|<hmac-sha1(salt, host)>
        {
            return string.Equals(entry, host, StringComparison.OrdinalIgnoreCase);
        }

        // Splitting "|1|salt|hash" gives an empty first part, "1", the salt and the hash.
        string[] parts = entry.Split('|');
        if (parts.Length != 4)
        {
            return false;
        }

        byte[] salt = Convert.FromBase64String(parts[2]);
        // The bracketed pattern is what gets hashed for non-22 ports.
        byte[] mac = HMACSHA1.HashData(salt, Encoding.UTF8.GetBytes(host));
        return string.Equals(Convert.ToBase64String(mac), parts[3], StringComparison.Ordinal);
    }
}
