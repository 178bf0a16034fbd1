namespace Lanrafen.Trek.Core.Conversion;

/// <summary>A transfer column: its name and type name.</summary>
public sealed record TransferColumn(string Name, string Type);
