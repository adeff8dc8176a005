/*
 * Lists the children of a Google Drive folder and looks up a file's parent by calling the Drive
 * REST API with a bearer token obtained from a stored refresh token. ListFolderAsync and
 * GetParentAsync each start with EnsureAccessTokenAsync, which reuses the cached token until
 * shortly before it expires. Each request then goes through AuthedGetAsync, which retries once
 * after refreshing when it gets a 401. GetOnceAsync sends the request and turns error bodies into
 * messages via ExtractError. The access token and its expiry are instance state that both refresh
 * paths update. Failures come back as result objects, with IsAuthError marking sign-in problems.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using obleTor.Util;

namespace obleTor.Core;

// Google Drive browsing via the Drive v3 REST API. It refreshes its own short-lived access token as needed.
public class GoogleDriveService : ICloudDriveService
{
    // OBLETOR_GOOGLE_DRIVE_URL overrides the Drive API root.
    private static string FilesEndpoint => (Environment.GetEnvironmentVariable("OBLETOR_GOOGLE_DRIVE_URL") ?? "https://www.googleapis.com/drive/v3") + "/files";

    /// <summary>
    /// Long-lived credential that is exchanged for a new access token on every refresh.
    /// </summary>
    private readonly string _refreshToken;
    private string? _accessToken;
    /// <summary>
    /// With a null token and a MinValue expiry, the first call on a new instance always refreshes.
    /// </summary>
    private DateTime _accessTokenExpiresUtc = DateTime.MinValue;

    public GoogleDriveService(string refreshToken) => _refreshToken = refreshToken;

    public async Task<CloudListResult> ListFolderAsync(string folderId)
    {
        var tokenRes = await EnsureAccessTokenAsync();
        if (!tokenRes.Ok) return new CloudListResult { Success = false, ErrorMessage = tokenRes.Error, IsAuthError = true };

        // The query selects items whose parents include folderId and that are not in the trash,
        // escaped as one query-string value.
        string q = Uri.EscapeDataString($"'{folderId}' in parents and trashed=false");
        // Restricts the response to these entry properties plus nextPageToken, which the loop
        // below needs.
        string f = Uri.EscapeDataString("nextPageToken,files(id,name,mimeType,size,modifiedTime,webViewLink)");
        // Folders sort first, then entries sort by name. Each page holds up to 1000 entries.
        string url = $"{FilesEndpoint}?q={q}&fields={f}&orderBy=folder,name&pageSize=1000";

        // A folder with more entries than one page holds comes back in pages, each naming the next.
        var entries = new List<CloudEntry>();
        string? pageToken = null;
        do
        {
            // The first request uses the base URL, and each later one appends the escaped token
            // from the previous page.
            var (ok, auth, body, err) = await AuthedGetAsync(pageToken == null ? url : $"{url}&pageToken={Uri.EscapeDataString(pageToken)}");
            // Sign-in failures are flagged separately so callers can tell them apart from ordinary
            // request errors.
            if (auth) return new CloudListResult { Success = false, ErrorMessage = err, IsAuthError = true };
            if (!ok) return new CloudListResult { Success = false, ErrorMessage = err };

            try
            {
                // On success GetOnceAsync always returns the body, so it is non-null here.
                using var doc = JsonDocument.Parse(body!);
                foreach (var item in doc.RootElement.GetProperty("files").EnumerateArray())
                {
                    // Only the folder MIME type marks a directory, so a missing mimeType becomes
                    // "" and the entry counts as a file.
                    string mime = item.TryGetProperty("mimeType", out var mt) ? mt.GetString() ?? "" : "";
                    // Drive sends size as a JSON string, so an absent or non-numeric size leaves
                    // Size null.
                    entries.Add(new CloudEntry
                    {
                        Id = item.GetProperty("id").GetString(),
                        Name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        IsDirectory = mime == "application/vnd.google-apps.folder",
                        Size = item.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.String
                            && long.TryParse(sz.GetString(), out long lz) ? lz : null,
                        Modified = item.TryGetProperty("modifiedTime", out var mod) && DateTime.TryParse(mod.GetString(), out var dt) ? dt : null,
                        WebViewLink = item.TryGetProperty("webViewLink", out var wl) ? wl.GetString() : null
                    });
                }
                // A missing nextPageToken ends the loop. A parse failure on any page abandons the
                // entries already collected.
                pageToken = doc.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
            }
            catch (Exception ex) { return new CloudListResult { Success = false, ErrorMessage = ex.Message }; }
        } while (pageToken != null);
        return new CloudListResult { Success = true, Entries = entries };
    }

    public async Task<CloudParentResult> GetParentAsync(string fileId)
    {
        var tokenRes = await EnsureAccessTokenAsync();
        if (!tokenRes.Ok) return new CloudParentResult { Success = false, ErrorMessage = tokenRes.Error, IsAuthError = true };

        // Only the parents and name fields are requested.
        string url = $"{FilesEndpoint}/{Uri.EscapeDataString(fileId)}?fields={Uri.EscapeDataString("parents,name")}";
        var (ok, auth, body, err) = await AuthedGetAsync(url);
        if (auth) return new CloudParentResult { Success = false, ErrorMessage = err, IsAuthError = true };
        if (!ok) return new CloudParentResult { Success = false, ErrorMessage = err };

        try
        {
            using var doc = JsonDocument.Parse(body!);
            string? parent = null;
            // Only the first listed parent is used.
            if (doc.RootElement.TryGetProperty("parents", out var parents) && parents.ValueKind == JsonValueKind.Array)
                foreach (var p in parents.EnumerateArray()) { parent = p.GetString(); break; }
            // An item with no parents maps to "root". ParentName is left null.
            return new CloudParentResult { Success = true, ParentId = parent ?? "root", ParentName = null };
        }
        catch (Exception ex) { return new CloudParentResult { Success = false, ErrorMessage = ex.Message }; }
    }

    // The listing already returned each file's viewer URL, so no extra hop is needed.
    public Task<string?> ResolveOpenUrlAsync(CloudEntry entry) => Task.FromResult(entry.WebViewLink);

    private async Task<(bool Ok, string? Error)> EnsureAccessTokenAsync()
    {
        // Refreshes two minutes early. For example, a token expiring at 10:00 is replaced on any
        // call after 09:58.
        if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiresUtc - TimeSpan.FromMinutes(2))
            return (true, null);
        var r = await GoogleOAuthFlow.RefreshAccessTokenAsync(_refreshToken);
        if (!r.Success) return (false, r.ErrorMessage);
        _accessToken = r.AccessToken;
        _accessTokenExpiresUtc = r.AccessTokenExpiresUtc;
        return (true, null);
    }

    // GETs a URL with the current bearer token. A 401 triggers one in-place token refresh + retry.
    private async Task<(bool Ok, bool AuthError, string? Body, string? Error)> AuthedGetAsync(string url)
    {
        var first = await GetOnceAsync(url);
        // Any result other than 401, success or failure, passes through with the auth flag
        // cleared.
        if (first.Status != HttpStatusCode.Unauthorized) return (first.Ok, false, first.Body, first.Error);
        // Refreshes even if the cached expiry says the token is still valid, because the server
        // rejected it.
        var t = await GoogleOAuthFlow.RefreshAccessTokenAsync(_refreshToken);
        if (!t.Success) return (false, true, null, t.ErrorMessage ?? "Sign-in expired.");
        _accessToken = t.AccessToken;
        _accessTokenExpiresUtc = t.AccessTokenExpiresUtc;
        var second = await GetOnceAsync(url);
        // A second 401 after a fresh token is reported as an auth error with a fixed message.
        if (second.Status == HttpStatusCode.Unauthorized) return (false, true, null, "Sign-in expired.");
        return (second.Ok, false, second.Body, second.Error);
    }

    private async Task<(bool Ok, bool AuthError, string? Body, string? Error, HttpStatusCode Status)> GetOnceAsync(string url)
    {
        try
        {
            using var http = new HttpClient();
            // Reads _accessToken at call time, so the retry in AuthedGetAsync sends the refreshed
            // token.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var resp = await http.GetAsync(url);
            // The body is read before the status is checked, so ExtractError can use the error
            // payload.
            string body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode) return (true, false, body, null, resp.StatusCode);
            return (false, false, null, ExtractError(body, resp.StatusCode), resp.StatusCode);
        }
        catch (Exception ex) { return (false, false, null, ex.Message, HttpStatusCode.ServiceUnavailable); }
    }

    // Pulls {"error":{"message":...}} out of a JSON API error body, falling back to the status text.
    private static string ExtractError(string? body, HttpStatusCode s)
    {
        try
        {
            // An empty or non-JSON body throws here, and the method falls back to the status name,
            // such as "Forbidden".
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m))
                return m.GetString() ?? s.ToString();
        }
        catch { /* not JSON */ }
        return s.ToString();
    }
}
