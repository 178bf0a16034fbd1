/*
 * Packs a migration project into a zip bundle that comes out byte for byte the same for the same
 * input, and later checks or unpacks such a bundle. Create loads the project and refuses it if it
 * has problems. It then gathers the relative paths that ship, reads each one as normalized text or
 * raw bytes, hashes them, and writes the manifest followed by the files in ordinal path order.
 * Verify and Extract both go through Read, which gathers every integrity problem before writing
 * anything into an empty folder. After extracting, Read reloads the project and requires its plan
 * head to match the manifest.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Bundles;

/// <summary>
/// Packs a project - migrations, repeatables, environments, included scripts and trek.yaml - into a single self-describing file, so a project can be sent as one artifact that unpacks into a plain folder and applies with the ordinary commands.
/// </summary>
public static class ProjectBundle
{
    public const string ManifestName = "trek-bundle.json";
    public const string ConfigName = "trek.yaml";

    // Entries get a fixed timestamp and the manifest is written first, so the same project always packs to the same bytes.
    private static readonly DateTimeOffset FixedTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Used both to write and to read the manifest, so camelCase property names round-trip;
    /// indentation only shapes the written bytes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Returns the manifest it wrote. It throws MigrationException when the project has problems,
    /// or when the config is requested but absent; an existing file at outputPath is overwritten by
    /// File.Create.
    /// </summary>
    public static BundleManifest Create(string root, string providerId, string outputPath, bool includeConfig, string toolVersion, IScriptIncludes? includes = null)
    {
        // Made absolute so the relative paths computed by Files and the project load resolve
        // against the same root.
        root = Path.GetFullPath(root);
        var project = MigrationProject.Load(root, providerId, environmentName: null, includes: includes);
        if (project.Problems.Count > 0)
        {
            throw new MigrationException("The project has problems; fix them before bundling:\n  " + string.Join("\n  ", project.Problems));
        }

        // which files ship: the plan index, the scripts, repeatables, environment scripts, and every file one of them pulls in - plus, optionally, the config
        var paths = new List<string> { "trek.plan" };
        foreach (var change in project.Changes)
        {
            // Every file in a change folder ships, whatever its extension, searched recursively.
            paths.AddRange(Files(root, "changes/" + change.Name, "*"));
        }

        paths.AddRange(Files(root, "repeatable", "*.sql"));
        paths.AddRange(Files(root, "environments", "*.sql"));
        paths.AddRange(project.IncludedFiles);
        // Each environment subfolder is loaded as its own environment so that includes pulled in
        // only there also ship; with no environments folder nothing is enumerated.
        foreach (var environmentDir in Directory.Exists(Path.Combine(root, "environments"))
                     ? Directory.EnumerateDirectories(Path.Combine(root, "environments"))
                     : [])
        {
            paths.AddRange(MigrationProject.Load(root, providerId, Path.GetFileName(environmentDir), includes).IncludedFiles);
        }

        if (includeConfig)
        {
            if (!File.Exists(Path.Combine(root, ConfigName)))
            {
                throw new MigrationException($"No {ConfigName} in '{root}' to bundle (use --no-config to leave it out).");
            }

            paths.Add(ConfigName);
        }

        // Distinct drops a path reached by more than one route, such as a file both enumerated and
        // pulled in as an include, and the ordinal sort fixes the entry order.
        var data = paths
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(p => (
                Path: p,
                // Scripts, the plan and the config ship normalized, so a CRLF checkout packs the same;
                // any other file in a change folder is data and ships byte for byte.
                Bytes: p.StartsWith("changes/", StringComparison.Ordinal) && !p.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
                    ? File.ReadAllBytes(Path.Combine(root, p))
                    : Encoding.UTF8.GetBytes(ContentHasher.Normalize(File.ReadAllText(Path.Combine(root, p), Encoding.UTF8)))))
            .ToList();

        // Size is the length as shipped, so a normalized script's size can differ from the file on
        // disk.
        var files = data
            .Select(f => new BundleFile(f.Path, Sha256(f.Bytes), f.Bytes.Length))
            .ToList();

        var manifest = new BundleManifest
        {
            Format = BundleManifest.CurrentFormat,
            Provider = providerId,
            PlanHead = project.HeadChainId,
            Changes = project.Changes.Count,
            Repeatables = project.Repeatables.Count,
            ToolVersion = toolVersion,
            IncludesConfig = includeConfig,
            Files = files,
            ContentHash = ContentHash(files),
        };

        // For a path with no parent folder GetDirectoryName gives null or empty, and no folder is
        // created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var stream = File.Create(outputPath);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);

        Add(zip, ManifestName, JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
        // Files are added in the same sorted order as the manifest's list.
        foreach (var (file, bytes) in data)
        {
            Add(zip, file, bytes);
        }

        return manifest;
    }

    /// <summary>Checks the manifest and every file against the bundle, and returns the manifest. Throws MigrationException.</summary>
    public static BundleManifest Verify(string bundlePath)
        => Read(bundlePath, extractTo: null);

    /// <summary>Checks the bundle, then unpacks it into <paramref name="directory"/> (created if needed; must be empty or absent). Returns the manifest. Throws MigrationException.</summary>
    public static BundleManifest Extract(string bundlePath, string directory, Func<string, IScriptIncludes>? includes = null)
        => Read(bundlePath, Path.GetFullPath(directory), includes);

    /// <summary>
    /// Shared by Verify and Extract: a null extractTo means check only. includes is a factory given
    /// the manifest's provider id, so the expander matches the bundle's provider.
    /// </summary>
    private static BundleManifest Read(string bundlePath, string? extractTo, Func<string, IScriptIncludes>? includes = null)
    {
        if (!File.Exists(bundlePath))
        {
            throw new MigrationException($"Bundle '{bundlePath}' does not exist.");
        }

        ZipArchive zip;
        try
        {
            // Only InvalidDataException, raised for a corrupt archive, is turned into a
            // MigrationException; other I/O errors propagate unchanged.
            zip = ZipFile.OpenRead(bundlePath);
        }
        catch (InvalidDataException e)
        {
            throw new MigrationException($"'{bundlePath}' is not a trek bundle: {e.Message}", e);
        }

        // Wrapping zip here disposes the archive on every exit, including each throw below.
        using (zip)
        {
            var manifestEntry = zip.GetEntry(ManifestName)
                ?? throw new MigrationException($"'{bundlePath}' is not a trek bundle: {ManifestName} is missing.");

            BundleManifest manifest;
            try
            {
                // The null check catches a manifest whose JSON is the literal null; a missing
                // required property raises JsonException and is reported as invalid.
                manifest = JsonSerializer.Deserialize<BundleManifest>(ReadAll(manifestEntry), JsonOptions)
                    ?? throw new MigrationException($"{ManifestName} is empty.");
            }
            catch (JsonException e)
            {
                throw new MigrationException($"'{bundlePath}': {ManifestName} is invalid: {e.Message}", e);
            }

            // Equal or older formats are accepted; only a format above CurrentFormat is refused,
            // e.g. 2 against 1.
            if (manifest.Format > BundleManifest.CurrentFormat)
            {
                throw new MigrationException($"'{bundlePath}' was made by a newer Lanrafen Trek (bundle format {manifest.Format}). Upgrade the tool.");
            }

            var problems = new List<string>();
            // Recomputing the hash from the listed paths and hashes catches a file list edited
            // without updating ContentHash.
            if (!string.Equals(ContentHash(manifest.Files), manifest.ContentHash, StringComparison.Ordinal))
            {
                problems.Add("the manifest's content hash does not match its file list");
            }

            // Lookups are ordinal, matching how Create deduplicated and sorted the paths.
            var listed = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
            var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var entry in zip.Entries)
            {
                // Entries ending in '/' are folders with no content, and the manifest is not part
                // of its own list.
                if (entry.FullName == ManifestName || entry.FullName.EndsWith('/'))
                {
                    continue;
                }

                if (!listed.TryGetValue(entry.FullName, out var expected))
                {
                    problems.Add($"{entry.FullName} is not listed in the manifest");
                    continue;
                }

                // A mismatching entry is still stored, but any recorded problem throws below
                // before anything is written.
                var bytes = ReadAll(entry);
                if (!string.Equals(Sha256(bytes), expected.Sha256, StringComparison.Ordinal))
                {
                    problems.Add($"{entry.FullName} has been modified (hash mismatch)");
                }

                contents[entry.FullName] = bytes;
            }

            // Every key in contents is also a manifest path, so the IsSafePath test here covers
            // every path written during extraction.
            foreach (var file in manifest.Files)
            {
                if (!IsSafePath(file.Path))
                {
                    problems.Add($"{file.Path} is not a safe relative path");
                }
                else if (!contents.ContainsKey(file.Path))
                {
                    problems.Add($"{file.Path} is listed in the manifest but missing");
                }
            }

            // All problems are reported together rather than stopping at the first.
            if (problems.Count > 0)
            {
                throw new MigrationException($"Bundle '{bundlePath}' failed verification:\n  " + string.Join("\n  ", problems));
            }

            if (extractTo is null)
            {
                return manifest;
            }

            // An absent folder is accepted; CreateDirectory below creates it along with any
            // subfolders.
            if (Directory.Exists(extractTo) && Directory.EnumerateFileSystemEntries(extractTo).Any())
            {
                throw new MigrationException($"Cannot extract the bundle into '{extractTo}': the folder is not empty.");
            }

            foreach (var (relativePath, bytes) in contents)
            {
                // Paths use '/' separators, which Path.Combine and GetFullPath also accept on
                // Windows.
                var path = Path.GetFullPath(Path.Combine(extractTo, relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
            }

            // the script contents decide the chain ids; the index has to agree, which it does unless something above changed
            var project = MigrationProject.Load(extractTo, manifest.Provider, environmentName: null, includes: includes?.Invoke(manifest.Provider));
            // Both sides are null for an empty plan, so an empty bundle passes; a mismatch throws
            // after the files are written, leaving them in extractTo.
            if (!string.Equals(project.HeadChainId, manifest.PlanHead, StringComparison.Ordinal))
            {
                throw new MigrationException($"Bundle '{bundlePath}' failed verification: its plan head is {project.HeadChainId ?? "(empty)"} but the manifest says {manifest.PlanHead ?? "(empty)"}.");
            }

            return manifest;
        }
    }

    /// <summary>
    /// Yields root-relative paths with '/' separators, recursing into subfolders, or nothing when
    /// the folder is absent; e.g. root/changes/001/up.sql becomes changes/001/up.sql.
    /// </summary>
    private static IEnumerable<string> Files(string root, string relativeDir, string pattern)
    {
        var dir = Path.Combine(root, relativeDir);
        return !Directory.Exists(dir)
            ? Array.Empty<string>()
            : Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'));
    }

    private static void Add(ZipArchive zip, string path, byte[] bytes)
    {
        var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
        entry.LastWriteTime = FixedTime;
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        // Reads the whole decompressed entry into memory; used for the manifest and for each file.
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Accepts only relative paths with forward slashes and non-empty segments:
    /// 'changes/001/up.sql' passes, while '/x', 'a\b', 'C:x', 'a//b', './a' and '../a' fail.
    /// </summary>
    private static bool IsSafePath(string path)
        => path.Length > 0
           && !path.StartsWith('/')
           && !path.Contains('\\', StringComparison.Ordinal)
           && !path.Contains(':', StringComparison.Ordinal)
           && path.Split('/').All(part => part.Length > 0 && part is not "." and not "..");

    /// <summary>
    /// Sorted by path before hashing, so the result does not depend on the order of the manifest's
    /// list; each part pairs a path with its file hash.
    /// </summary>
    private static string ContentHash(IReadOnlyList<BundleFile> files)
        => ContentHasher.HashParts([.. files.OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => (f.Path, f.Sha256))]);

    /// <summary>
    /// Lowercase hex, the same form stored in BundleFile and compared ordinally in Read.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
