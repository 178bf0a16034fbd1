namespace Lanrafen.Trek.Core.Import;

/// <summary>A connection to import: the environment's name, its URL and its credentials.</summary>
public sealed record ConnectionToImport(string EnvironmentName, string Url, string? User, string? Password);
