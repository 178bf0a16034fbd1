namespace Lanrafen.Trek.Core.Providers;

/// <summary>One server-level change: create, rename, drop or recreate a database or role. Just data: the orchestrator plans resource work, then hands these to a provider to run.</summary>
public sealed record ResourceAction(ResourceActionKind Kind, string ResourceType, string Name, string Description, string? Payload = null);
