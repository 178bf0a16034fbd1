using System.Globalization;
using System.Text;
using System.Text.Json;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// SQL Server column encryption key management (`resources.alwaysEncrypted`).
///
/// - A <em>column master key</em> (CMK) is metadata only - a reference to where the private key lives (a
///   certificate in the Windows certificate store, a key in Azure Key Vault, an HSM...). Create is `CREATE
///   COLUMN MASTER KEY`; the key material itself is managed outside this tool and must be reachable from every machine
///   that runs it. A CMK marked `enclaveComputations` must also be <strong>signed</strong>
///   with the private key: the signature - computed here via the key store provider - is sent to the server as `CREATE
///   COLUMN MASTER KEY ... WITH (..., ENCLAVE_COMPUTATIONS (SIGNATURE = 0x...))`. The signature covers key path + enclave flag, so
///   CMKs are created directly with the final setting rather than created and altered.
/// - A <em>column encryption key</em> (CEK) is a random 32-byte AES-256 key stored in the database, wrapped (encrypted) by a CMK. CEK
///   rotation adds a second wrapped value created with the new CMK (`ALTER COLUMN ENCRYPTION KEY ... ADD VALUE`). When the
///   configuration names a different CMK, a value wrapped by the new CMK is added (unless it already exists) and every value
///   wrapped by another CMK is dropped (rotation complete).
///
/// Action payload for CEK actions (JSON): `{ "Operation": "create" | "add" | "drop", "ColumnMasterKey": "...", "FromColumnMasterKey": "..." }`.
/// </summary>
public sealed class SqlServerEnvironmentResources : IEnvironmentResources
{
    private const string CmkType = "column master key";
    private const string CekType = "column encryption key";
    private const string Algorithm = "RSA_OAEP";

    /// <summary>The JSON payload of a CEK action.</summary>
    private sealed record CekPayload(string Operation, string ColumnMasterKey, string? FromColumnMasterKey);

    /// <summary>Static validation of the alwaysEncrypted block (no database needed).</summary>
    public IReadOnlyList<string> Validate(DeploymentEnvironment environment)
    {
        var problems = new List<string>();
        foreach (var unknown in AlwaysEncryptedSettings.UnknownSections(environment.ProviderSettings))
            problems.Add($"environment '{environment.Name}': unknown SQL Server setting '{unknown}'. Known: alwaysEncrypted, schemaFingerprint.");
        // Fingerprint settings are only checked here so their errors join the same list; the
        // parsed value is not needed.
        try { SchemaFingerprintSettings.From(environment); } catch (MigrationException ex) { problems.Add(ex.Message); }

        AlwaysEncryptedSettings? settings;
        try { settings = AlwaysEncryptedSettings.From(environment); }
        catch (MigrationException ex) { problems.Add(ex.Message); return problems; }
        if (settings is null) return problems;

        foreach (var (name, cmk) in settings.ColumnMasterKeys)
            if (string.IsNullOrWhiteSpace(cmk.KeyPath))
                problems.Add($"environment '{environment.Name}': column master key '{name}' needs keyPath.");

        foreach (var (name, cek) in settings.ColumnEncryptionKeys)
            if (!settings.ColumnMasterKeys.ContainsKey(cek.ColumnMasterKey))
                problems.Add(
                    $"environment '{environment.Name}': column encryption key '{name}' uses column master key "
                    + $"'{cek.ColumnMasterKey}', which is not defined under columnMasterKeys.");

        if (settings.Attestation is { } attestation && !Enum.TryParse<SqlConnectionAttestationProtocol>(attestation.Protocol, ignoreCase: true, out _))
            problems.Add($"environment '{environment.Name}': unknown attestation protocol '{attestation.Protocol}' (AAS, HGS, None).");
        return problems;
    }

    /// <summary>
    /// Diffs the database against the configured CMKs and CEKs. Reports (but never aborts on) an environment whose server cannot deliver what
    /// is configured - an `enclaveComputations` key without Always Encrypted with secure enclaves - so that a plain `validate` / `plan` on an
    /// unsupported server still runs to the end and lists every problem.
    /// </summary>
    public async Task<IReadOnlyList<ResourceAction>> PlanAsync(IDatabaseSession session, DeploymentEnvironment environment, CancellationToken cancellationToken)
    {
        var settings = AlwaysEncryptedSettings.From(environment);
        if (settings is null || (settings.ColumnMasterKeys.Count == 0 && settings.ColumnEncryptionKeys.Count == 0))
            return [];

        // The enclave column only exists on servers that support enclaves; elsewhere a constant
        // false column keeps the later allow_enclave_computations read working on every server.
        var enclaves = await SqlServerCompatibility.HasEnclaveComputationsAsync(session, cancellationToken).ConfigureAwait(false);

        var dbCmks = (await session.QueryAsync(
                "SELECT name, key_store_provider_name, key_path, " + (enclaves ? "allow_enclave_computations" : "CAST(0 AS bit) AS allow_enclave_computations") + " FROM sys.column_master_keys;",
                null, cancellationToken).ConfigureAwait(false))
            .ToDictionary(r => (string)r["name"], StringComparer.Ordinal);
        // Inner joins list only keys that have at least one value; a CEK appears once per wrapping
        // CMK, so during a rotation its list holds two or more names.
        var dbCekValues = (await session.QueryAsync(
                """
                SELECT k.name AS cek, m.name AS cmk
                FROM sys.column_encryption_keys k
                JOIN sys.column_encryption_key_values v ON v.column_encryption_key_id = k.column_encryption_key_id
                JOIN sys.column_master_keys m ON m.column_master_key_id = v.column_master_key_id;
                """,
                null, cancellationToken).ConfigureAwait(false))
            .GroupBy(r => (string)r["cek"], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(r => (string)r["cmk"]).ToList(), StringComparer.Ordinal);

        var actions = new List<ResourceAction>();
        // Ordinal ordering keeps the plan output stable between runs regardless of dictionary
        // order.
        foreach (var (name, cmk) in settings.ColumnMasterKeys.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var store = KeyStoreProviders.Normalize(cmk.KeyStore);
            // Checked before the database lookup, so an unsupported server is reported even when a
            // CMK of that name already exists.
            if (cmk.EnclaveComputations && !enclaves)
                actions.Add(new(
                    ResourceActionKind.Conflict,
                    CmkType,
                    name,
                    "enclaveComputations needs Always Encrypted with secure enclaves (SQL Server 2019 or later, or Azure SQL); this server does not support it. Remove enclaveComputations for this environment or use a newer server."));
            else if (!dbCmks.TryGetValue(name, out var dbCmk))
                actions.Add(new(ResourceActionKind.Apply, CmkType, name, $"create {CmkType} in {store}{(cmk.EnclaveComputations ? " (enclave-enabled)" : string.Empty)}"));
            else
            {
                var dbStore = (string)dbCmk["key_store_provider_name"];
                var dbPath = (string)dbCmk["key_path"];
                var dbEnclave = Convert.ToBoolean(dbCmk["allow_enclave_computations"], CultureInfo.InvariantCulture);
                // Store and path compare case-insensitively, the enclave flag exactly; any
                // difference is reported instead of altered, because CMK metadata cannot be
                // changed in place.
                if (!string.Equals(dbStore, store, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(dbPath, cmk.KeyPath, StringComparison.OrdinalIgnoreCase)
                    || dbEnclave != cmk.EnclaveComputations)
                    actions.Add(new(
                        ResourceActionKind.Conflict,
                        CmkType,
                        name,
                        $"database has {dbStore} '{dbPath}'{(dbEnclave ? " (enclave)" : string.Empty)} but this environment configures {store} '{cmk.KeyPath}'{(cmk.EnclaveComputations ? " (enclave)" : string.Empty)}. "
                            + "Column master key metadata cannot be changed; define a new column master key name and point the column encryption keys at it to rotate."));
                else
                    actions.Add(new(ResourceActionKind.InSync, CmkType, name, $"{store} key path matches"));
            }
        }

        foreach (var (name, cek) in settings.ColumnEncryptionKeys.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            if (!dbCekValues.TryGetValue(name, out var wrappingCmks))
            {
                // No row for this CEK means it is absent from the database, so a fresh key is
                // planned and nothing is dropped for it.
                actions.Add(new(ResourceActionKind.Apply, CekType, name, $"create {CekType} (new random key protected by {cek.ColumnMasterKey})", Payload(new("create", cek.ColumnMasterKey, null))));
                continue;
            }

            // The add and the drops for the same CEK are emitted in that order, so the new value
            // exists before any old one is removed and the key never loses every value.
            if (!wrappingCmks.Contains(cek.ColumnMasterKey, StringComparer.Ordinal))
                actions.Add(new(
                    ResourceActionKind.Apply,
                    CekType,
                    name,
                    $"add value protected by {cek.ColumnMasterKey} (rotation from {string.Join(", ", wrappingCmks)})",
                    Payload(new("add", cek.ColumnMasterKey, wrappingCmks[0]))));
            else
                actions.Add(new(ResourceActionKind.InSync, CekType, name, $"protected by {cek.ColumnMasterKey}"));

            // Every value not wrapped by the configured CMK is dropped, including extras left by
            // an earlier, interrupted rotation.
            foreach (var oldCmk in wrappingCmks.Where(c => !string.Equals(c, cek.ColumnMasterKey, StringComparison.Ordinal)))
                actions.Add(new(
                    ResourceActionKind.Destructive,
                    CekType,
                    name,
                    $"drop value protected by old column master key {oldCmk} (rotation complete)",
                    Payload(new("drop", oldCmk, null))));
        }

        // CMKs still wrapping some CEK value get a different message from orphaned ones, since an
        // orphan can be dropped by hand without touching data.
        var attachedCmks = dbCekValues.Values.SelectMany(v => v).ToHashSet(StringComparer.Ordinal);
        // Configured names are compared ordinally, so a CMK whose name differs only in case from a
        // configured one shows up as unconfigured.
        foreach (var name in dbCmks.Keys.Where(n => !settings.ColumnMasterKeys.ContainsKey(n)).Order(StringComparer.Ordinal))
            actions.Add(new(
                ResourceActionKind.Info,
                CmkType,
                name,
                attachedCmks.Contains(name) ? "exists in the database but not in this environment's configuration" : "exists in the database, is not configured and protects no column encryption key; drop it manually when no longer needed"));
        foreach (var name in dbCekValues.Keys.Where(n => !settings.ColumnEncryptionKeys.ContainsKey(n)).Order(StringComparer.Ordinal))
            actions.Add(new(ResourceActionKind.Info, CekType, name, "exists in the database but not in this environment's configuration"));

        return actions;
    }

    /// <summary>Create column master keys before column encryption keys; drop column encryption key values before column master keys.</summary>
    public async Task ApplyAsync(IDatabaseSession session, DeploymentEnvironment environment, IReadOnlyList<ResourceAction> actions, CancellationToken cancellationToken)
    {
        var settings = AlwaysEncryptedSettings.From(environment)
            ?? throw new MigrationException("No alwaysEncrypted settings.");
        // The cast ties this provider to sessions it opened itself; the key stores are needed to
        // sign, wrap and unwrap.
        var stores = ((SqlServerSession)session).KeyStores
            ?? throw new MigrationException("The session was opened without Always Encrypted key stores.");

        // Actions run in the given order; the summary's ordering rule depends on the caller
        // passing CMK creates before CEK actions and drops last.
        foreach (var action in actions)
            switch (action.ResourceType)
            {
                case CmkType:
                    // Every CMK action reaching here is treated as a create, looked up by name in
                    // the configuration; a name missing from the configuration throws.
                    await CreateCmkAsync(session, stores, action.Name, settings.ColumnMasterKeys[action.Name], cancellationToken).ConfigureAwait(false);
                    break;
                case CekType:
                    // Payload must be present for CEK actions; Operation values other than create,
                    // add and drop fall through and do nothing.
                    var payload = JsonSerializer.Deserialize<CekPayload>(action.Payload!)!;
                    switch (payload.Operation)
                    {
                        case "create":
                            await CreateCekAsync(session, stores, settings, action.Name, payload.ColumnMasterKey, cancellationToken).ConfigureAwait(false);
                            break;
                        case "add":
                            await AddCekValueAsync(session, stores, settings, action.Name, payload.ColumnMasterKey, payload.FromColumnMasterKey!, cancellationToken).ConfigureAwait(false);
                            break;
                        case "drop":
                            await session.ExecuteAsync($"ALTER COLUMN ENCRYPTION KEY {Quote(action.Name)} DROP VALUE (COLUMN_MASTER_KEY = {Quote(payload.ColumnMasterKey)});", null, cancellationToken).ConfigureAwait(false);
                            break;
                    }
                    break;
            }
    }

    /// <summary>Creates a column master key, signing its metadata for trusted-enclave use when <c>enclaveComputations</c> is requested.</summary>
    private static async Task CreateCmkAsync(
        IDatabaseSession session,
        IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> stores,
        string name,
        ColumnMasterKeySettings cmk,
        CancellationToken cancellationToken)
    {
        var store = KeyStoreProviders.Normalize(cmk.KeyStore);
        var enclave = string.Empty;
        if (cmk.EnclaveComputations)
        {
            // The signature covers the key path and the enclave flag, so it is computed with the
            // exact path being created; a later change to either would invalidate it.
            var signature = KeyStoreProviders.Get(stores, store).SignColumnMasterKeyMetadata(cmk.KeyPath, allowEnclaveComputations: true);
            // The signature goes into the statement as a hex binary literal, e.g. bytes 0xAB 0x01
            // become 0xAB01.
            enclave = ", ENCLAVE_COMPUTATIONS (SIGNATURE = 0x" + Convert.ToHexString(signature) + ")";
        }

        await session.ExecuteAsync(
            $"CREATE COLUMN MASTER KEY {Quote(name)} WITH (KEY_STORE_PROVIDER_NAME = {Literal(store)}, KEY_PATH = {Literal(cmk.KeyPath)}{enclave});",
            null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a column encryption key: random AES-256, wrapped by the configured CMK.</summary>
    private static async Task CreateCekAsync(
        IDatabaseSession session,
        IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> stores,
        AlwaysEncryptedSettings settings,
        string name,
        string cmkName,
        CancellationToken cancellationToken)
    {
        var cmk = settings.ColumnMasterKeys[cmkName];
        // 32 random bytes give the 256-bit key the column encryption key holds; it exists only in
        // memory and is stored solely in wrapped form.
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        try
        {
            // The configured store name is passed as written, while CreateCmkAsync normalizes it
            // first.
            var wrapped = KeyStoreProviders.Get(stores, cmk.KeyStore)
                .EncryptColumnEncryptionKey(cmk.KeyPath, Algorithm, key);
            await session.ExecuteAsync(
                $"CREATE COLUMN ENCRYPTION KEY {Quote(name)} WITH VALUES (COLUMN_MASTER_KEY = {Quote(cmkName)}, ALGORITHM = '{Algorithm}', ENCRYPTED_VALUE = 0x{Convert.ToHexString(wrapped)});",
                null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The plaintext key is wiped whether wrapping or the insert succeeds or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>CEK rotation step: unwrap with the current CMK, wrap with the new one, add the second value.</summary>
    private static async Task AddCekValueAsync(
        IDatabaseSession session,
        IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider> stores,
        AlwaysEncryptedSettings settings,
        string name,
        string newCmkName,
        string oldCmkName,
        CancellationToken cancellationToken)
    {
        // Read the key wrapped by the *old* CMK, unwrap it with that CMK's store, and re-wrap with the new one.
        var existing = await session.QueryAsync(
            """
            SELECT v.encrypted_value, v.encryption_algorithm_name, m.key_store_provider_name, m.key_path
            FROM sys.column_encryption_keys k
            JOIN sys.column_encryption_key_values v ON v.column_encryption_key_id = k.column_encryption_key_id
            JOIN sys.column_master_keys m ON m.column_master_key_id = v.column_master_key_id
            WHERE k.name = @cek AND m.name = @cmk;
            """,
            new Dictionary<string, object?> { ["cek"] = name, ["cmk"] = oldCmkName },
            cancellationToken).ConfigureAwait(false);
        // Zero rows means the planned source value is gone, for example after a concurrent
        // rotation; more than one is not expected for a single CEK and CMK pair.
        if (existing.Count != 1)
            throw new MigrationException($"{CekType} {name}: no value protected by {oldCmkName}.");

        var wrapped = existing[0];
        // Unwrapping uses the store, path and algorithm recorded in the database for the old
        // value, not the configuration, so an old CMK no longer configured can still be read.
        var key = KeyStoreProviders.Get(stores, (string)wrapped["key_store_provider_name"]).DecryptColumnEncryptionKey(
            (string)wrapped["key_path"], (string)wrapped["encryption_algorithm_name"], (byte[])wrapped["encrypted_value"]);
        try
        {
            // The new CMK must be configured; Validate ensures every CEK names a defined CMK.
            var newCmk = settings.ColumnMasterKeys[newCmkName];
            var rewrapped = KeyStoreProviders.Get(stores, newCmk.KeyStore)
                .EncryptColumnEncryptionKey(newCmk.KeyPath, Algorithm, key);
            await session.ExecuteAsync(
                $"ALTER COLUMN ENCRYPTION KEY {Quote(name)} ADD VALUE (COLUMN_MASTER_KEY = {Quote(newCmkName)}, ALGORITHM = '{Algorithm}', ENCRYPTED_VALUE = 0x{Convert.ToHexString(rewrapped)});",
                null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Wipes the unwrapped key whether re-wrapping or the ADD VALUE statement succeeds or
            // fails.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    private static string Payload(CekPayload payload) => JsonSerializer.Serialize(payload);

    /// <summary>A T-SQL bracketed identifier.</summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>A T-SQL string literal.</summary>
    private static string Literal(string value) => "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
