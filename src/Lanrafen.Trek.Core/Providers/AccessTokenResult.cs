using System;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Represents the result of an access token acquisition request,
/// containing the token and its expiration time.
/// </summary>
public sealed record AccessTokenResult(string Token, DateTimeOffset ExpiresOn);
