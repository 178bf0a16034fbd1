using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lanrafen.Trek.Core.Hashing;

/// <summary>
/// Deterministic SHA-256 over UTF-8 text normalized to LF. Length-prefixed
/// fields ensure adjacency cannot exchange bytes.
/// </summary>
public static class ContentHasher
{
    /// <summary>
    /// Unpaired surrogates throw instead of being replaced, so two different strings cannot hash
    /// alike.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Removes a UTF-8 byte-order mark and converts CRLF and CR to LF.</summary>
    public static string Normalize(string text)
    {
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        // CRLF is replaced first; otherwise it would turn into two LFs. Example: "a\r\nb\rc"
        // becomes "a\nb\nc".
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>Reads a file as UTF-8 and normalizes its line endings.</summary>
    public static string ReadNormalized(string path) => Normalize(File.ReadAllText(path, Encoding.UTF8));

    /// <summary>Hashes named parts; null and empty strings are distinct.</summary>
    public static string HashParts(params (string Name, string? Value)[] parts)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (name, value) in parts)
        {
            Append(sha, name);
            if (value == null)
            {
                // A marker byte after the name keeps null (0) distinct from empty text (1 followed
                // by a zero length).
                sha.AppendData([0]);
            }
            else
            {
                sha.AppendData([1]);
                Append(sha, Normalize(value));
            }
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>Hash for script content and description comparison.</summary>
    public static string Hash(string text) => HashParts(("text", text));

    private static void Append(IncrementalHash sha, string value)
    {
        var bytes = Utf8NoBom.GetBytes(value);
        Span<byte> length = stackalloc byte[8];
        // The byte length is written as a 64-bit little-endian prefix on every platform so hashes
        // agree across machines.
        BitConverter.TryWriteBytes(length, bytes.LongLength);
        if (!BitConverter.IsLittleEndian)
        {
            length.Reverse();
        }

        sha.AppendData(length);
        sha.AppendData(bytes);
    }
}

/// <summary>
/// Reproduces the CRC32 checksum that Flyway calculates for SQL text,
/// skipping a UTF-8 BOM and line terminators.
/// </summary>
public static class Crc32
{
    private static readonly uint[] Table = Build();

    private static uint[] Build()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            var crc = index;
            for (var bit = 0; bit < 8; bit++)
            {
                // Reflected polynomial 0xEDB88320, the standard CRC-32 table.
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            table[index] = crc;
        }
        return table;
    }

    /// <summary>Updates a raw CRC register with bytes.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> bytes)
    {
        // The register is inverted on entry and exit, so calls can be chained by passing the
        // previous result.
        crc = ~crc;
        foreach (var value in bytes)
        {
            crc = Table[(int)((crc ^ value) & 0xFFu)] ^ (crc >> 8);
        }
        return ~crc;
    }

    /// <summary>Computes the Flyway-compatible signed checksum for SQL source.</summary>
    public static int Flyway(string text)
    {
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        var crc = 0u;
        var start = 0;
        // Each line is hashed without its terminator; CRLF counts as one break. A trailing line
        // break adds no empty final line, but empty lines between breaks are still fed.
        for (var index = 0; index <= text.Length; index++)
        {
            if (index < text.Length && text[index] != '\n' && text[index] != '\r')
            {
                continue;
            }
            if (index == text.Length && start == text.Length)
            {
                break;
            }
            crc = Update(crc, Encoding.UTF8.GetBytes(text[start..index]));
            if (index < text.Length && text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
            {
                index++;
            }
            start = index + 1;
        }
        // The unsigned CRC is reinterpreted as a signed 32-bit value to match the stored checksum.
        return unchecked((int)crc);
    }
}
