using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace obleTor.Util;

/// <summary>
/// Google user OAuth for Drive browsing. Thin wrapper around <see cref="OAuthPkceLoopbackFlow"/>.
/// </summary>
public static class GoogleOAuthFlow
{
    public const string ClientId = "YOUR_GOOGLE_CLIENT_ID";

    private const string? ClientSecret = null;

    // Built on each use, so the OBLETOR_GOOGLE_* settings are read where the endpoints are used.
    private static OAuthPkceLoopbackFlow.Config Config => new()
    {
        AuthEndpoint = Environment.GetEnvironmentVariable("OBLETOR_GOOGLE_AUTH_URL") ?? "https://accounts.google.com/o/oauth2/v2/auth",
        TokenEndpoint = Environment.GetEnvironmentVariable("OBLETOR_GOOGLE_TOKEN_URL") ?? "https://oauth2.googleapis.com/token",
        RevokeEndpoint = Environment.GetEnvironmentVariable("OBLETOR_GOOGLE_REVOKE_URL") ?? "https://oauth2.googleapis.com/revoke",
        ClientId = ClientId,
        ClientSecret = ClientSecret,
        Scope = "openid email https://www.googleapis.com/auth/drive.readonly",
        ExtraAuthParams = new Dictionary<string, string> { ["access_type"] = "offline", ["prompt"] = "consent" },
        ExtractAccountDisplayName = id => id.TryGetProperty("email", out var e) ? e.GetString() : null,
        TimeoutMessage = "Timed out waiting for Google sign-in.",
    };

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> AuthenticateAsync(CancellationToken cancellationToken)
        => OAuthPkceLoopbackFlow.AuthenticateAsync(Config, cancellationToken);

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
        => OAuthPkceLoopbackFlow.RefreshAccessTokenAsync(Config, refreshToken, cancellationToken);

    public static Task RevokeAsync(string refreshToken) => OAuthPkceLoopbackFlow.RevokeAsync(Config, refreshToken);
}
