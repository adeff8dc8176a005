/*
 * Lists a OneDrive folder and looks up an item's parent through Graph REST calls, turning the JSON
 * into CloudEntry lists and result objects. Each public call first runs EnsureAccessTokenAsync,
 * which reuses the cached access token or exchanges the stored refresh token for a new one.
 * Requests then go through GetJsonAsync, which on a 401 refreshes once and retries once before
 * reporting an auth error. The access token and its expiry are state shared by both refresh paths.
 * Failures come back as result objects with messages rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using obleTor.Util;

namespace obleTor.Core;

/// <summary>Microsoft OneDrive for personal accounts via Microsoft Graph (me/drive).</summary>
public class OneDriveService : ICloudDriveService
{
    // OBLETOR_GRAPH_URL overrides the Graph API root.
    private static string GraphRoot => (Environment.GetEnvironmentVariable("OBLETOR_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0") + "/me/drive";

    /// <summary>
    /// Long-lived credential supplied by the caller; every refresh exchanges it, and it is never
    /// replaced here.
    /// </summary>
    private readonly string _refreshToken;
    private string? _accessToken;
    /// <summary>
    /// MinValue makes the first expiry check fail, so the first call always refreshes.
    /// </summary>
    private DateTime _accessTokenExpiresUtc = DateTime.MinValue;

    public OneDriveService(string refreshToken)
    {
        _refreshToken = refreshToken;
    }

    public async Task<CloudListResult> ListFolderAsync(string folderId)
    {
        // A failed refresh is flagged IsAuthError, the same as a 401 that persists after the
        // retry.
        var token = await EnsureAccessTokenAsync().ConfigureAwait(false);
        if (!token.Success)
            return new CloudListResult { Success = false, ErrorMessage = token.Error, IsAuthError = true };

        // The literal id "root" maps to the drive root path; any other id is escaped into an items
        // path, e.g. "a b" becomes items/a%20b/children.
        var pathSegment = folderId == "root" ? "root/children" : $"items/{Uri.EscapeDataString(folderId)}/children";
        const string select = "id,name,size,lastModifiedDateTime,webUrl,folder,file";
        // $select trims each item to the fields read below; $top=999 asks for up to 999 children,
        // and only the first page returned is read.
        var url = $"{GraphRoot}/{pathSegment}?$select={Uri.EscapeDataString(select)}&$top=999";
        var get = await GetJsonAsync(url).ConfigureAwait(false);
        if (get.isAuthError)
            return new CloudListResult { Success = false, ErrorMessage = get.Error, IsAuthError = true };
        if (!get.ok)
            return new CloudListResult { Success = false, ErrorMessage = get.Error };

        try
        {
            var entries = new List<CloudEntry>();
            // body is non-null here because GetJsonOnceAsync returns a body whenever ok is true; a
            // missing value array or id throws and lands in the catch.
            using var doc = JsonDocument.Parse(get.body!);
            var value = doc.RootElement.GetProperty("value");
            foreach (var item in value.EnumerateArray())
            {
                // Only the presence of a folder property matters, not its contents.
                var isFolder = item.TryGetProperty("folder", out _);
                // A missing size or an unparseable timestamp yields null rather than failing the
                // item.
                entries.Add(new CloudEntry
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    IsDirectory = isFolder,
                    Size = item.TryGetProperty("size", out var s) ? s.GetInt64() : null,
                    Modified = item.TryGetProperty("lastModifiedDateTime", out var md)
                               && DateTime.TryParse(md.GetString(), out var dt)
                        ? dt
                        : null,
                    WebViewLink = item.TryGetProperty("webUrl", out var w) ? w.GetString() : null
                });
            }

            // Folders sort first, because true orders above false when descending, then names sort
            // case-insensitively, e.g. folder Zeta comes before file alpha.
            return new CloudListResult
            {
                Success = true,
                Entries = entries
                    .OrderByDescending(e => e.IsDirectory)
                    .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }
        catch (Exception ex)
        {
            // Parse or shape errors become a failed result without IsAuthError.
            return new CloudListResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<CloudParentResult> GetParentAsync(string fileId)
    {
        var token = await EnsureAccessTokenAsync().ConfigureAwait(false);
        if (!token.Success)
            return new CloudParentResult { Success = false, ErrorMessage = token.Error, IsAuthError = true };

        const string select = "parentReference,name";
        var url = $"{GraphRoot}/items/{Uri.EscapeDataString(fileId)}?$select={Uri.EscapeDataString(select)}";
        var get = await GetJsonAsync(url).ConfigureAwait(false);
        if (get.isAuthError)
            return new CloudParentResult { Success = false, ErrorMessage = get.Error, IsAuthError = true };
        if (!get.ok)
            return new CloudParentResult { Success = false, ErrorMessage = get.Error };

        try
        {
            using var doc = JsonDocument.Parse(get.body!);
            string? parentId = null;
            // An item with no parentReference id reports "root" as its parent; ParentName is never
            // filled.
            if (doc.RootElement.TryGetProperty("parentReference", out var pr)
                && pr.TryGetProperty("id", out var pid))
                parentId = pid.GetString();

            return new CloudParentResult { Success = true, ParentId = parentId ?? "root", ParentName = null };
        }
        catch (Exception ex)
        {
            return new CloudParentResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// No request is made; the open URL is the webUrl captured while listing, which may be null.
    /// </summary>
    public Task<string> ResolveOpenUrlAsync(CloudEntry entry) => Task.FromResult(entry.WebViewLink);

    private async Task<(bool ok, bool isAuthError, string? body, string? Error)> GetJsonAsync(string url)
    {
        // Any status other than 401 is passed through with isAuthError false, including success,
        // network failure and other errors.
        var first = await GetJsonOnceAsync(url).ConfigureAwait(false);
        if (first.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            return (first.ok, false, first.body, first.Error);

        // A 401 forces a refresh even before the cached expiry, updating the shared token before a
        // single retry.
        var refreshed = await MicrosoftOAuthFlow.RefreshAccessTokenAsync(_refreshToken).ConfigureAwait(false);
        if (!refreshed.Success)
            return (false, true, null, refreshed.ErrorMessage ?? "Sign-in expired.");

        _accessToken = refreshed.AccessToken;
        _accessTokenExpiresUtc = refreshed.AccessTokenExpiresUtc;

        var second = await GetJsonOnceAsync(url).ConfigureAwait(false);
        // A second 401 with a fresh token is reported as expired sign-in, with no further retries.
        if (second.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return (false, true, null, "Sign-in expired.");
        return (second.ok, false, second.body, second.Error);
    }

    private async Task<(bool ok, string? body, string? Error, System.Net.HttpStatusCode StatusCode)> GetJsonOnceAsync(
        string url)
    {
        try
        {
            // The Bearer header reads the current _accessToken, so the retry after a refresh picks
            // up the new token.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _accessToken);
            using var res = await http.GetAsync(url).ConfigureAwait(false);
            // The body is read even on failure so that ParseGraphError can extract a message from
            // it.
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return (false, null, ParseGraphError(body, res.StatusCode), res.StatusCode);
            return (true, body, null, res.StatusCode);
        }
        catch (Exception ex)
        {
            // Exceptions map to ServiceUnavailable, which is not 401, so GetJsonAsync does not
            // retry them.
            return (false, null, ex.Message, System.Net.HttpStatusCode.ServiceUnavailable);
        }
    }

    /// <summary>
    /// Returns error.message from a Graph error body, or the status name (e.g. NotFound) when the
    /// body is not JSON, lacks that field or has a null message.
    /// </summary>
    private static string ParseGraphError(string body, System.Net.HttpStatusCode code)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err)
                && err.TryGetProperty("message", out var msg))
                return msg.GetString() ?? code.ToString();
        }
        catch
        {
            /* ignore */
        }

        return code.ToString();
    }

    private async Task<(bool Success, string? Error)> EnsureAccessTokenAsync()
    {
        // The token is reused only until two minutes before expiry: with an expiry of 12:00:00, a
        // call at 11:58:30 refreshes, while one at 11:57:59 reuses it.
        if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiresUtc - TimeSpan.FromMinutes(2))
            return (true, null);

        var result = await MicrosoftOAuthFlow.RefreshAccessTokenAsync(_refreshToken).ConfigureAwait(false);
        if (!result.Success)
            return (false, result.ErrorMessage);

        // The new expiry replaces the old one, so the two-minute margin check is measured from the
        // fresh token.
        _accessToken = result.AccessToken;
        _accessTokenExpiresUtc = result.AccessTokenExpiresUtc;
        return (true, null);
    }
}
