/*
 * Signs a user in to Dropbox through the shared PKCE loopback OAuth flow, refreshes and revokes
 * tokens, and reads the signed-in account's email. Each call builds a fresh configuration, whose
 * endpoints can be overridden by environment variables, and passes it to OAuthPkceLoopbackFlow.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace obleTor.Util;

/// <summary>
/// Dropbox user OAuth for integrated backup accounts. Thin wrapper around
/// <see cref="OAuthPkceLoopbackFlow"/>.
/// </summary>
public static class DropboxOAuthFlow
{
    public const string ClientId = "YOUR_DROPBOX_APP_KEY";

    private const string? ClientSecret = null;

    // Built on each use, so the OBLETOR_DROPBOX_* settings are read where the endpoints are used.
    private static OAuthPkceLoopbackFlow.Config Config => new()
    {
        AuthEndpoint = Environment.GetEnvironmentVariable("OBLETOR_DROPBOX_AUTH_URL") ?? "https://www.dropbox.com/oauth2/authorize",
        TokenEndpoint = Environment.GetEnvironmentVariable("OBLETOR_DROPBOX_TOKEN_URL") ?? "https://api.dropboxapi.com/oauth2/token",
        RevokeEndpoint = null,
        ClientId = ClientId,
        ClientSecret = ClientSecret,
        FixedRedirectPort = 53987,
        Scope = "account_info.read files.metadata.read files.content.read",
        ExtraAuthParams = new Dictionary<string, string> { ["token_access_type"] = "offline" },
        ExtractAccountDisplayName = _ => null,
        TimeoutMessage = "Timed out waiting for Dropbox sign-in.",
    };

    /// <summary>
    /// The offline access type in the configuration asks Dropbox for a refresh token, which
    /// RefreshAccessTokenAsync later exchanges for new access tokens.
    /// </summary>
    public static Task<OAuthPkceLoopbackFlow.OAuthResult> AuthenticateAsync(CancellationToken cancellationToken)
        => OAuthPkceLoopbackFlow.AuthenticateAsync(Config, cancellationToken);

    public static Task<OAuthPkceLoopbackFlow.OAuthResult> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
        => OAuthPkceLoopbackFlow.RefreshAccessTokenAsync(Config, refreshToken, cancellationToken);

    /// <summary>
    /// No revoke endpoint is configured, so the outcome depends on how OAuthPkceLoopbackFlow
    /// handles a null RevokeEndpoint.
    /// </summary>
    public static Task RevokeAsync(string refreshToken) => OAuthPkceLoopbackFlow.RevokeAsync(Config, refreshToken);

    public static async Task<string?> FetchAccountEmailAsync(string accessToken)
    {
        try
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, Core.DropboxService.ApiRoot + "/users/get_current_account");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // This endpoint takes a POST whose JSON body is the literal null, since it has no
            // arguments.
            request.Content = new StringContent("null", Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            // Returns null when the email field is absent. A non-success status, network error or
            // malformed JSON also ends in null rather than an exception.
            return document.RootElement.TryGetProperty("email", out var email) ? email.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
