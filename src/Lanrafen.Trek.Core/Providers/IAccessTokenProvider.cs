namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// The access-token acquisition for one provider: a <see cref="DefaultScope"/> and a <see cref="GetTokenAsync"/>.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Used when the caller supplies no scopes.
    /// </summary>
    string DefaultScope { get; }

    /// <summary>Acquires a token for <paramref name="scopes"/>.</summary>
    Task<AccessTokenResult> GetTokenAsync(IReadOnlyList<string> scopes, CancellationToken cancellationToken);
}
