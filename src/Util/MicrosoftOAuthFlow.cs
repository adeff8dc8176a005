using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace obleTor.Util;

/// <summary>
/// Microsoft identity platform constants. Targets the /common endpoint so the user
/// can sign in with any Microsoft account — personal or work/school. Files.Read is
/// requested on top of offline_access; the email configuration requests Mail.Send.
/// </summary>
public static class MicrosoftOAuthFlow
{
    public const string ClientId = "YOUR_CLIENT_ID";
    // No client secret: public client flow with PKCE.
    private const string? ClientSecret = null;

    // Built on each use, so the OBLETOR_MICROSOFT_* settings are read where the endpoints are used.
    private static OAuthPkceLoopbackFlow.Config Config => new()
    {
        AuthEndpoint     = Environment.GetEnvironmentVariable("OBLETOR_MICROSOFT_AUTH_URL") ?? "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
        TokenEndpoint    = Environment.GetEnvironmentVariable("OBLETOR_MICROSOFT_TOKEN_URL") ?? "https://login.microsoftonline.com/common/oauth2/v2.0/token",
        RevokeEndpoint   = null,
        ClientId         = ClientId,
        ClientSecret     = ClientSecret,
        LoopbackHost     = "localhost",
        // openid and profile bring the id_token that holds preferred_username.
        Scope            = "openid profile offline_access Files.Read",
        ExtraAuthParams  = new Dictionary<string, string>(),
        ExtractAccountDisplayName = id =>
            id.TryGetProperty("preferred_username", out var p) ? p.GetString() : null,
        TimeoutMessage   = "Timed out waiting for Microsoft sign-in.",
    };

    private static OAuthPkceLoopbackFlow.Config EmailConfig => new()
    {
        AuthEndpoint     = Config.AuthEndpoint,
        TokenEndpoint    = Config.TokenEndpoint,
        RevokeEndpoint   = null,
        ClientId         = ClientId,
        ClientSecret     = ClientSecret,
        LoopbackHost     = "localhost",
        Scope            = "offline_access Mail.Send",
        ExtraAuthParams  = new Dictionary<string, string>(),
        ExtractAccountDisplayName = id =>
            id.TryGetProperty("preferred_username", out var p) ? p.GetString() : null,
        TimeoutMessage   = "Timed out waiting for Microsoft sign-in.",
    };

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> AuthenticateAsync(CancellationToken cancellationToken)
        => OAuthPkceLoopbackFlow.AuthenticateAsync(Config, cancellationToken);

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
        => OAuthPkceLoopbackFlow.RefreshAccessTokenAsync(Config, refreshToken, cancellationToken);

    public static Task RevokeAsync(string refreshToken)
        => OAuthPkceLoopbackFlow.RevokeAsync(Config, refreshToken);

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> AuthenticateEmailAsync(CancellationToken cancellationToken)
        => OAuthPkceLoopbackFlow.AuthenticateAsync(EmailConfig, cancellationToken);

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> RefreshEmailAccessTokenAsync(string refreshToken, CancellationToken cancellationToken)
        => OAuthPkceLoopbackFlow.RefreshAccessTokenAsync(EmailConfig, refreshToken, cancellationToken);
}
