namespace Lanrafen.Trek.Core.Engine;

/// <summary>One change named in a repair: its name and the scripts re-applied for it.</summary>
public sealed record RepairedChange(string Name, IReadOnlyList<string> Scripts);
