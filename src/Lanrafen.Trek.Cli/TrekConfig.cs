using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Preprocessing;

namespace Lanrafen.Trek.Cli;

/// <summary>trek.yaml: the per-project file that is part of the deployment protocol.</summary>
/// <remarks>Anything environment-specific belongs in an environment; CI secrets use ${env:NAME} or ${file:path}.</remarks>
public sealed class TrekConfig
{
    public const string FileName = "trek.yaml";

    /// <summary>Before the rename to Trek, the same file was named this.</summary>
    public const string LegacyFileName = "bsm.yaml";

    /// <summary>
    /// With JsonExtensionData on EnvironmentDto, keys that are not DTO properties are collected as
    /// provider settings rather than rejected. Enums accept camelCase names or integers, and key
    /// case is ignored.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    static readonly HashSet<string> RootKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "provider", "defaultEnvironment", "variables", "environments", "preprocessor"
    };

    private TrekConfig(string provider, string defaultEnvironment, Dictionary<string, string> variables,
        Dictionary<string, JsonObject> environments, PreprocessorOptions preprocessor, JsonObject providerSettings)
    {
        ProviderSettings = providerSettings;
        Preprocessor = preprocessor;
        Provider = provider;
        DefaultEnvironment = defaultEnvironment;
        Variables = variables;
        Environments = environments;
    }

    /// <summary>The database engine every environment in this project uses: "sqlserver" (the default),
    /// "mysql", "postgresql", or "sqlite".</summary>
    public string Provider { get; }

    /// <summary>The provider:'s own section of trek.yaml ("sqlserver:", "mysql:", …), shared by all
    /// environments - host-style settings ride here, per environment in its connectionProperties.</summary>
    public JsonObject ProviderSettings { get; }

    /// <summary>The engine adapter for this project, built from its provider and provider settings.</summary>
    public Core.Providers.IDatabaseProvider CreateProvider() => Commands.Providers.Resolve(Provider, ProviderSettings);

    /// <summary>Project-level <c>preprocessor:</c> behaviour, overridable per environment.</summary>
    public PreprocessorOptions Preprocessor { get; }

    /// <summary>The environment used when none is requested.</summary>
    public string? DefaultEnvironment { get; }

    /// <summary>Project-level variables; environments can override.</summary>
    public IReadOnlyDictionary<string, string> Variables { get; }

    /// <summary>Environments; names starting with "_" are templates, usable only in extends.</summary>
    public IReadOnlyDictionary<string, JsonObject> Environments { get; }

    /// <summary>Real deployment profiles; templates (names starting with "_") are only used by 'extends'.</summary>
    public IEnumerable<string> DeployableEnvironments => Environments.Keys.Where(k => !k.StartsWith('_')).Order(StringComparer.Ordinal);

    /// <summary>
    /// The same "_" rule as DeployableEnvironments, for callers that only have a name.
    /// </summary>
    public static bool IsTemplate(string name) => name.StartsWith('_');

    public static TrekConfig Load(string projectDir)
    {
        var path = Path.Combine(projectDir, FileName);
        if (!File.Exists(path))
        {
            // Checked only when trek.yaml is missing, so a project that has both files loads
            // trek.yaml.
            if (File.Exists(Path.Combine(projectDir, LegacyFileName)))
                throw new MigrationException(
                    $"No {FileName} found in '{projectDir}', but {LegacyFileName} is there: this is a Lanrafen SQL Migrate project. " +
                    $"Lanrafen Trek renamed the project files: rename {LegacyFileName} to {FileName} and bsm.plan to trek.plan, and the names inside the scripts " +
                    $"(-- bsm: directives, {{bsm.*}} variables, BSM_* environment variables). Databases it deployed need their journal moved once: see https://docs.example/trek/docs/upgrading/");
            throw new MigrationException($"No {FileName} found in '{projectDir}'. Run 'trek init' or pass --project <dir>.");
        }

        JsonObject root;
        // A file whose YAML root is not a mapping, including an empty file, is treated as an empty
        // mapping, so every default applies.
        try { root = YamlJson.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        catch (YamlDotNet.Core.YamlException ex) { throw new MigrationException($"{FileName} line {ex.Start.Line}: {ex.InnerException?.Message ?? ex.Message}", ex); }

        // 'profiles' became 'environments' (and 'defaultProfile' -> 'defaultEnvironment'); a silent ignore
        // would target the wrong database.
        if (root.ContainsKey("profiles"))
            throw new MigrationException($"{FileName}: 'profiles' was renamed to 'environments' (and 'defaultProfile' to 'defaultEnvironment').");

        // Every engine has a settings section named after it, so the root must be exactly the core keys plus
        // the known provider sections; anything else is rejected rather than silently ignored.
        var providerSections = Commands.Providers.SettingsSections.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Stops at the first unknown key. The message lists the core keys followed by every
        // provider section.
        foreach (var unknown in root.Select(kv => kv.Key).Where(k => !RootKeys.Contains(k) && !providerSections.Contains(k)))
            throw new MigrationException($"{FileName}: unknown top-level key '{unknown}'. Known: {string.Join(", ", RootKeys.Concat(providerSections))}.");

        // The engine comes from "provider:" (sqlserver when the line is omitted) and is shared by every
        // environment of the project. Only the section of that engine may be present at the top level.
        var provider = Scalar(root["provider"]) is { Length: > 0 } p ? p : "sqlserver";
        var section = Commands.Providers.SettingsSection(provider);
        // A section for any engine other than the selected one is an error, even if it is empty.
        foreach (var other in providerSections.Where(k => root.ContainsKey(k) && !string.Equals(k, section, StringComparison.OrdinalIgnoreCase)))
            throw new MigrationException(FileName + ": '" + other + "' settings apply only to provider: " + other + ", and this project's provider is " + provider + ".");
        JsonObject? providerSettings = null;
        // When the engine has no settings section, or the section is absent, providerSettings
        // stays null.
        if (section is not null && root[section] is { } node)
            providerSettings = node as JsonObject ?? throw new MigrationException($"{FileName}: '{section}' must be a mapping.");

        var environments = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        if (root["environments"] is JsonObject environmentsNode)
            foreach (var (name, entry) in environmentsNode)
                environments[name] = entry as JsonObject ?? throw new MigrationException($"{FileName}: environment '{name}' must be a mapping.");

        var variables = Flatten(root["variables"] as JsonObject);

        var preprocessor = new PreprocessorOptions();
        if (root["preprocessor"] is JsonObject pp)
            foreach (var (key, value) in pp)
                preprocessor = key.ToLowerInvariant() switch
                {
                    "unknown" => preprocessor with { Unknown = Enum.TryParse<UnknownVariablePolicy>(Scalar(value), true, out var policy) ? policy : throw new MigrationException($"{FileName}: preprocessor.unknown must be 'error' or 'keep'.") },
                    "sqlcmdsyntax" => preprocessor with { SqlCmdSyntax = value?.GetValue<bool>() ?? true },
                    _ => throw new MigrationException($"{FileName}: unknown preprocessor setting '{key}'. Known: unknown, sqlcmdSyntax.")
                };

        return new TrekConfig(provider, root["defaultEnvironment"]?.ToString(), variables, environments, preprocessor, providerSettings!);
    }

    /// <summary>The environment to use: explicit request, then TREK_ENV, then defaultEnvironment, then the only deployable one.</summary>
    public string SelectEnvironmentName(string? requested, bool allowTemplate = false)
    {
        // The first non-null source wins: the explicit request, then TREK_ENV, then
        // defaultEnvironment.
        var name = requested ?? Environment.GetEnvironmentVariable("TREK_ENV") ?? DefaultEnvironment;
        if (name is null)
        {
            // The fallback applies only with exactly one deployable environment. With zero or
            // several, the user must choose.
            var deployable = DeployableEnvironments.ToList();
            if (deployable.Count != 1)
                throw new MigrationException("Choose an environment with --env. Available: " + string.Join(", ", deployable) + ".");
            name = deployable[0];
        }
        if (!Environments.ContainsKey(name))
            throw new MigrationException($"Environment '{name}' is not defined in {FileName}. Available: {string.Join(", ", DeployableEnvironments)}.");
        // Checked after existence, so an undefined name gets the "not defined" message even if it
        // starts with "_".
        if (IsTemplate(name) && !allowTemplate)
            throw new MigrationException($"'{name}' is a template (names starting with '_' are only for 'extends').");
        return name;
    }

    /// <summary>Effective configuration of one environment: its extends chain merged bottom-up, maps recursively.</summary>
    public JsonObject Merge(string name)
    {
        var chain = new List<string>();
        // Each step reads the 'extends' of the name just added. When that name is not defined, it
        // is the last entry in the chain, so chain[^2] is the environment that extended it.
        for (string? current = name; current is not null; current = Environments.TryGetValue(current, out var p) ? p["extends"]?.ToString() : throw new MigrationException($"environment '{chain[^2]}' extends unknown environment '{current}'."))
        {
            // Ordinal comparison, matching the Environments dictionary, so names differing only in
            // case are separate environments and do not count as a cycle.
            if (chain.Contains(current, StringComparer.Ordinal))
                throw new MigrationException($"environment '{name}': 'extends' cycle: {string.Join(" -> ", chain)} -> {current}.");
            chain.Add(current);
        }

        var result = new JsonObject();
        // Reversed so the farthest ancestor is applied first and each nearer environment overrides
        // it. If _base has tls {mode: a, ca: x} and prod extends _base with tls {mode: b}, prod
        // ends up with tls {mode: b, ca: x}.
        foreach (var n in chain.AsEnumerable().Reverse().Select(n => Environments[n])) DeepMerge(result, n);
        // Removed because EnvironmentDto has no property for it: left in, it would land in the
        // extension data and be handed to the provider as a setting.
        result.Remove("extends");
        return result;
    }

    /// <summary>Resolves an environment (secrets via ${env:NAME} and ${file:path}, offline) into a DeploymentEnvironment whose other
    /// JSON settings stay raw for the provider to read when it opens the connection.</summary>
    public DeploymentEnvironment ResolveEnvironment(string? requested, string? connectionStringOverride, bool offline = false, bool keepUnresolved = false, bool allowTemplate = false, bool allowProduction = true)
    {
        var name = SelectEnvironmentName(requested, allowTemplate);
        var merged = Merge(name);

        // offline means no network, vault included: secret-bearing settings are removed instead - every step
        // that reaches the server behind them fails on its own, while everything else keeps working.
        if (offline)
            foreach (var secret in new[] { "password", "connectionString", "ssh", "entra", "alwaysEncrypted" })
                merged.Remove(secret);

        // A --connection-string wins over the merged server settings and their secrets, which belong to the
        // replaced connection.
        if (connectionStringOverride is not null)
        {
            // Set before ResolveSecrets, so a placeholder inside the override is resolved like any
            // other value.
            merged["connectionString"] = connectionStringOverride;
            foreach (var serverSetting in new[] { "host", "port", "database", "user", "password", "authentication", "tls" })
                merged.Remove(serverSetting);
        }

        ResolveSecrets(merged, name, keepUnresolved);

        EnvironmentDto dto;
        try { dto = JsonSerializer.Deserialize<EnvironmentDto>(merged, JsonOptions) ?? new EnvironmentDto(); }
        catch (JsonException ex) { throw new MigrationException($"environment '{name}': {ex.Message}", ex); }
        if (!allowProduction && dto.Protected == true) throw new MigrationException($"environment '{name}' is protected and cannot be used here.");

        // The copy starts from the project variables, and the environment's flattened variables
        // then override them key by key, case-insensitively.
        var variables = new Dictionary<string, string>(Variables, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in Flatten(dto.Variables is null ? null : new JsonObject(dto.Variables.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))))) variables[k] = v;

        return new DeploymentEnvironment
        {
            Name = name,
            Description = dto.Description,
            ConnectionString = dto.ConnectionString,
            Host = dto.Host,
            Port = dto.Port,
            Database = dto.Database,

            // Authentication is optional: a user and password imply password authentication; otherwise it stays unset.
            Authentication = dto.Authentication ?? (dto.User is not null && dto.Password is not null ? AuthenticationKind.Password : null),
            User = dto.User,
            Password = dto.Password,
            Entra = dto.Entra ?? new EntraOptions(),
            Tls = dto.Tls ?? new TlsOptions(),
            Ssh = dto.Ssh,
            ConnectionProperties = (dto.ConnectionProperties ?? new()).ToDictionary(kv => kv.Key, kv => Scalar(kv.Value)!, StringComparer.OrdinalIgnoreCase),

            Ordering = dto.Ordering ?? OrderingPolicy.Dependency,
            Protected = dto.Protected ?? false,
            AllowRevert = dto.AllowRevert ?? true,
            StateSchema = dto.StateSchema ?? "trek",
            CommandTimeoutSeconds = dto.CommandTimeoutSeconds,
            LockTimeoutSeconds = dto.LockTimeoutSeconds ?? 300,
            Variables = variables,
            ProviderSettings = dto.ProviderSettings is null ? [] : JsonSerializer.SerializeToNode(dto.ProviderSettings)!.AsObject()
        };
    }

    /// <summary>Names available in an environment (project + environment variables), for the script preprocessor.</summary>
    public IReadOnlySet<string> VariableNames(string environment)
    {
        var names = new HashSet<string>(Variables.Keys, StringComparer.OrdinalIgnoreCase);
        // Names come from the merged environment before secret resolution, so this needs no
        // network.
        names.UnionWith(Flatten(Merge(environment)["variables"] as JsonObject).Keys);
        return names;
    }

    /// <summary>Flattens nested variable groups into dot-keys: {cluster: {name: main}} -> cluster.name.</summary>
    public static Dictionary<string, string> Flatten(JsonObject? node, string prefix = "")
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (node is null) return result;
        foreach (var (key, value) in node)
        {
            var path = prefix + key;
            // Groups recurse with the dotted path as prefix, so {a: {b: {c: 1}}} yields "a.b.c" =
            // "1". Keys compare case-insensitively, so "Name" and "name" collide and the later one
            // wins.
            if (value is JsonObject nested)
                foreach (var (k, v) in Flatten(nested, path + ".")) result[k] = v;
            else if (value is JsonArray)
                throw new MigrationException($"Variable '{path}' is a list; variables must be scalars or groups.");
            else
                result[path] = Scalar(value);
        }
        return result;
    }

    static void DeepMerge(JsonObject target, JsonObject source)
    {
        foreach (var (key, node) in source)
        {
            // Only mapping-into-mapping merges recursively. Lists, scalars and nulls from the
            // nearer environment replace the inherited value whole. Cloning keeps the nodes in
            // Environments unattached to the result, so repeated merges start from the same input.
            if (node is JsonObject sourceObj && target[key] is JsonObject targetObj)
                DeepMerge(targetObj, sourceObj);
            else
                target[key] = node?.DeepClone();
        }
    }

    /// <summary>Replaces ${env:NAME} and ${file:path} references anywhere in the merged environment with the secret's value.</summary>
    static void ResolveSecrets(JsonNode? node, string environment, bool lenient)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because replacing a value while enumerating the object
                // would invalidate the enumeration.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                    if (obj[key] is JsonValue v && v.TryGetValue<string>(out var text))
                        obj[key] = Resolve(text, environment, lenient);
                    else
                        ResolveSecrets(obj[key], environment, lenient);
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                    if (arr[i] is JsonValue v && v.TryGetValue<string>(out var text))
                        arr[i] = Resolve(text, environment, lenient);
                    else
                        ResolveSecrets(arr[i], environment, lenient);
                break;
        }
    }

    /// <summary>Resolves secret placeholders in a value; when lenient, unresolvable placeholders are kept as they are.</summary>
    static string Resolve(string text, string environment, bool lenient)
    {
        // With lenient, a placeholder that cannot be resolved stays verbatim in the setting
        // instead of failing the whole environment.
        try { return Connectivity.SecretResolver.Resolve(text); }
        catch (MigrationException) when (lenient) { return text; }
        catch (MigrationException ex) { throw new MigrationException($"environment '{environment}': {ex.Message}", ex); }
    }

    /// <summary>
    /// The order matters. A string is taken as is, then bool, long and double, each formatted with
    /// the invariant culture so output does not depend on locale: 3 becomes "3", 1.5 becomes "1.5",
    /// true becomes "true". Null becomes "", and any other node becomes its JSON text.
    /// </summary>
    static string Scalar(JsonNode? node) => node switch
    {
        null => "",
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        JsonValue v when v.TryGetValue<long>(out var l) => l.ToString(CultureInfo.InvariantCulture),
        JsonValue v when v.TryGetValue<double>(out var d) => d.ToString(CultureInfo.InvariantCulture),
        var other => other.ToJsonString()
    };

    sealed class EnvironmentDto
    {
        public string? Description { get; set; }
        public string? ConnectionString { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? Database { get; set; }
        public AuthenticationKind? Authentication { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public EntraOptions? Entra { get; set; }
        public TlsOptions? Tls { get; set; }
        public SshOptions? Ssh { get; set; }
        public Dictionary<string, JsonNode?>? ConnectionProperties { get; set; }
        public OrderingPolicy? Ordering { get; set; }
        public bool? Protected { get; set; }
        public bool? AllowRevert { get; set; }
        public string? StateSchema { get; set; }
        public int? CommandTimeoutSeconds { get; set; }
        public int? LockTimeoutSeconds { get; set; }
        public Dictionary<string, JsonNode?>? Variables { get; set; }
        /// <summary>Remaining settings of the environment, carried to the provider.</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ProviderSettings { get; set; }
    }
}
