/*
 * Renders an imported project as trek.yaml text by hand: a header, an optional preprocessor block,
 * the variables, then one block per environment. Nest turns flat dotted variable names into nested
 * JsonObjects, and WriteObject emits those as indented YAML mappings, using Key and Scalar to
 * decide what gets quoted. With no imported environments, a provider-specific 'local' placeholder
 * is written, and 'local' also becomes the default.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Lanrafen.Trek.Core.Import;

namespace Lanrafen.Trek.Cli;

/// <summary>
/// Writes an imported project (variables and environments) as Trek configuration.
/// </summary>
public static class ImportYaml
{
	/// <summary>
	/// Variables plus every environment's settings, as written to trek.yaml.
	/// </summary>
	public static string Write(ImportedProject imported, string providerId)
	{
		StringBuilder sb = new();
		sb.Append($"# Lanrafen Trek configuration, imported from {imported.Tool}. Review every environment before deploying.\n");
		sb.Append($"provider: {providerId}\n");
		// The import's own default wins. Otherwise 'local' is chosen only when there are no
		// environments, matching the placeholder below. With environments but no default, the line
		// is omitted.
		string? defaultEnvironment = imported.DefaultEnvironment ?? (imported.Environments.Count == 0 ? "local" : null);
		if (defaultEnvironment is not null) sb.Append($"defaultEnvironment: {Quote(defaultEnvironment)}\n");
		if (imported.DisableSqlCmdSyntax)
			sb.Append($"\n# Scripts from {imported.Tool} contain literal $(name) text, so sqlcmd-style variables are off.\n" +
				"preprocessor:\n  sqlcmdSyntax: false\n");

		sb.Append("\n# {name} in scripts. Values are not part of change hashes.\n");
		JsonObject variables = Nest(imported.Variables.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, JsonValue.Create(kv.Value))));
		if (variables.Count == 0) sb.Append("variables: {}\n");
		else
		{
			sb.Append("variables:\n");
			WriteObject(sb, variables, 1);
		}
		// Undefined names are written as commented-out entries indented under variables, so they
		// can be filled in place.
		if (imported.UndefinedVariables.Count > 0)
		{
			sb.Append($"  # Used by scripts but {imported.Tool} did not define a value; 'trek plan check' fails until you set them:\n");
			foreach (string name in imported.UndefinedVariables) sb.Append($"  # {name}: \"...\"\n");
		}

		sb.Append("\nenvironments:\n");
		// Provider ids other than sqlite, mysql, mariadb and postgresql fall through to the
		// port-1433 template. Each raw literal is normalized to LF, so output line endings do not
		// depend on the source file's.
		if (imported.Environments.Count == 0)
			sb.Append(providerId switch
			{
				// SQLite names a database file, not a server.
				"sqlite" => """
					  local:                               # where to deploy: edit to match your database file
					    database: local.db

					""".Replace("\r\n", "\n", StringComparison.Ordinal),
				"mysql" or "mariadb" => """
					  local:                               # where to deploy: edit to match your server
					    host: localhost
					    port: 3306
					    database: mydatabase
					    authentication: password
					    user: root
					    password: ${env:TREK_LOCAL_PASSWORD}
					    tls:
					      mode: optional                   # local development only

					""".Replace("\r\n", "\n", StringComparison.Ordinal),
				"postgresql" => """
					  local:                               # where to deploy: edit to match your server
					    host: localhost
					    port: 5432
					    database: mydatabase
					    authentication: password
					    user: postgres
					    password: ${env:TREK_LOCAL_PASSWORD}
					    tls:
					      mode: optional                   # local development only

					""".Replace("\r\n", "\n", StringComparison.Ordinal),
				_ => """
					  local:                               # where to deploy: edit to match your server
					    host: localhost
					    port: 1433
					    database: MyDatabase
					    authentication: password
					    user: sa
					    password: ${env:TREK_LOCAL_PASSWORD}
					    tls:
					      mode: mandatory
					      trustServerCertificate: true     # local development only

					""".Replace("\r\n", "\n", StringComparison.Ordinal),
			});
		foreach (ImportedEnvironment environment in imported.Environments)
		{
			sb.Append($"  {Key(environment.Name)}:\n");
			// The deep clone keeps the replacement of the variables node from altering the
			// imported environment's settings.
			JsonObject settings = (JsonObject)environment.Settings.DeepClone();
			if (settings["variables"] is JsonObject environmentVariables)
				settings["variables"] = Nest(environmentVariables.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value?.DeepClone())));
			// An environment key still needs a value, so empty settings get an explicit {};
			// WriteObject then adds nothing.
			if (settings.Count == 0) sb.Append("    {}\n");
			WriteObject(sb, settings, 2);
		}
		return sb.ToString();
	}

	/// <summary>Nests dotted keys: TREK_ENV.NAME becomes { TREK_ENV: { NAME: ... } }.</summary>
	static JsonObject Nest(IEnumerable<KeyValuePair<string, JsonNode?>> flat)
	{
		JsonObject root = [];
		// Keys are processed in case-insensitive order, so the output is sorted whatever the input
		// order. For example, DB.HOST creates the DB object and DB.PORT reuses it.
		foreach ((string path, JsonNode? value) in flat.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
		{
			string[] parts = path.Split('.');
			JsonObject node = root;
			foreach (string part in parts[..^1])
			{
				// A missing segment, or one already holding a scalar, becomes a new object.
				if (node[part] is not JsonObject child) node[part] = child = [];
				node = child;
			}
			node[parts[^1]] = value;
		}
		return root;
	}

	static void WriteObject(StringBuilder sb, JsonObject obj, int depth)
	{
		// Indentation is two spaces per level: depth 1 for top-level variables, 2 for settings
		// under an environment name.
		string indent = new(' ', depth * 2);
		foreach ((string key, JsonNode? value) in obj)
		{
			if (value is JsonObject child)
			{
				sb.Append($"{indent}{Key(key)}:\n");
				WriteObject(sb, child, depth + 1);
			}
			else sb.Append($"{indent}{Key(key)}: {Scalar(value)}\n");
		}
	}

	/// <summary>
	/// Booleans and values readable as int are written bare; everything else is quoted from its
	/// text form.
	/// </summary>
	static string Scalar(JsonNode? value) => value switch
	{
		null => "null",
		JsonValue v when v.TryGetValue<bool>(out bool b) => b ? "true" : "false",
		JsonValue v when v.TryGetValue<int>(out int i) => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
		_ => Quote(value.ToString()),
	};

	/// <summary>
	/// Keys made only of ASCII letters, digits, '-' and '_' stay bare; a key with a dot or space,
	/// for example, is double-quoted.
	/// </summary>
	static string Key(string key) => key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? key : Quote(key);

	/// <summary>
	/// Builds a double-quoted scalar, escaping quotes, backslashes, newline, carriage return and
	/// tab so the value stays on one line.
	/// </summary>
	static string Quote(string text)
	{
		StringBuilder sb = new("\"");
		foreach (char c in text) sb.Append(c switch
		{
			'"' => "\\\"",
			'\\' => "\\\\",
			'\n' => "\\n",
			'\r' => "\\r",
			'\t' => "\\t",
			_ => c.ToString(),
		});
		return sb.Append('"').ToString();
	}
}
