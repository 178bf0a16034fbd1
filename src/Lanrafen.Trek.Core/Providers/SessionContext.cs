using System;
using Lanrafen.Trek.Core.Configuration;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Per-command flags + injected services, passed explicitly rather than
/// held as global state.
/// </summary>
public sealed record SessionContext
{
    /// <summary>Empty/no-op instance — default when no session context is configured (bundle mode, tests).</summary>
    public static readonly SessionContext Empty = new();

    /// <summary>Optional explicit endpoint override: the local end of the ssh tunnel.</summary>
    public Endpoint? EndpointOverride { get; init; }

    /// <summary>Injected by Trek's entry point. Bundles running in AOT can pass null.</summary>
    public IAccessTokenProvider? Tokens { get; init; }

    /// <summary>Optional warning callback. Bundle can wire it to console; tests can capture.</summary>
    public Action<string>? Warn { get; init; }

    /// <summary>
    /// Anchor directory used to resolve relative custom key store
    /// <c>assembly</c> paths, so that they can live alongside the
    /// bundle rather than the user's cwd.
    /// </summary>
    public string? BaseDirectory { get; init; }

    /// <summary>
    /// Constructs the right <c>IAccessTokenProvider</c> for a given
    /// authentication kind and Entra options, or returns null if token
    /// acquisition isn't applicable.
    /// </summary>
    public Func<AuthenticationKind, EntraOptions, IAccessTokenProvider?>? CreateTokenProvider { get; init; }
}
