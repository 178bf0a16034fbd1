using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion;

/// <summary>
/// Options for a conversion. The dialect travels on the schema, so the options
/// only name the target and carry the knobs that aren't the source's business.
/// </summary>
public sealed record ConversionOptions
{
	/// <summary>The dialect to rewrite for. E.g. "postgresql", "cockroachdb", "sqlite".</summary>
	public required string TargetProvider { get; init; }

	/// <summary>How to choose target names. Null means "use the translator's natural style".</summary>
	public NameStyle? Names { get; init; }

	/// <summary>
	/// Whether the target resolves identifiers case-sensitively. When false and a
	/// source identifier differs from its lowercase form only by case, the
	/// lowercase form is used so an unquoted reference still resolves.
	/// </summary>
	public bool CaseSensitive { get; init; }
}

/// <summary>Something a conversion noticed but couldn't do exactly right.</summary>
public sealed record ConversionIssue(string Object, string Message);
