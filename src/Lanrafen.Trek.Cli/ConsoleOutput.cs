using System.Text.Json;
using Lanrafen.Trek.Core.Engine;

namespace Lanrafen.Trek.Cli;

/// <summary>
/// All console output. Human prose on stdout; --json replaces it with JSON.
/// </summary>
public sealed class ConsoleOutput : IMigrationLog
{
	bool _json;
	bool _verbose;
	/// <summary>ANSI color, suppressed for redirected output and NO_COLOR (no-color.org).</summary>
	readonly bool color;

	public ConsoleOutput(bool json, bool verbose, bool noColor)
	{
		_json = json;
		_verbose = verbose;
		// Color needs all three: no --no-color flag, NO_COLOR unset, and stdout not redirected.
		color = !noColor && Environment.GetEnvironmentVariable("NO_COLOR") is null && !Console.IsOutputRedirected;
	}

	/// <summary>True when output must remain parseable; suppresses prose and prompts.</summary>
	public bool Json => _json;

	static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
	};

	public void Info(string message) { if (!_json) Console.WriteLine(message); }
	public void Success(string message) => Write(message, "\x1b[32m");
	/// <summary>
	/// Warnings and errors go to stderr and are never suppressed by --json, so stdout stays
	/// parseable.
	/// </summary>
	public void Warn(string message) => Console.Error.WriteLine(color ? "\x1b[33mwarning:\x1b[0m " + message : "warning: " + message);
	public void Error(string message) => Console.Error.WriteLine(color ? "\x1b[31merror:\x1b[0m " + message : "error: " + message);
	/// <summary>Per-statement/platform detail, shown only with --verbose.</summary>
	public void Detail(string message) { if (_verbose && !_json) Write(message, "\x1b[90m"); }
	/// <summary>Emphasis for durable destinations and object names.</summary>
	public void Highlight(string message) => Write(message, "\x1b[1m");
	/// <summary>Secondary detail that should recede from the destination.</summary>
	public void Muted(string message) => Write(message, "\x1b[90m");

	/// <summary>An aligned "label  value" line, optionally in color.</summary>
	public void Line(string label, string value, string? ansi = null)
	{
		if (_json) return;
		// The label is padded to 14 columns; longer labels shift the value right.
		string line = $"{label,-14} {value}";
		// Color is applied only when a code is passed, so plain lines carry no escape sequences.
		Console.WriteLine(color && ansi is not null
			? ansi + line + "\x1b[0m"
			: line);
	}

	/// <summary>Colors a piece of text (returns it unchanged when color is off).</summary>
	public string Paint(string text, string ansi) => color ? ansi + text + "\x1b[0m" : text;

	/// <summary>Writes one JSON document to stdout regardless of --json mode.</summary>
	public void WriteJson(object value) => Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));

	void Write(string message, string ansi)
	{
		if (_json) return;
		// Every colored write resets with \x1b[0m so the color does not leak into later output.
		Console.WriteLine(color ? ansi + message + "\x1b[0m" : message);
	}
}
