/*
 * Lists a Dropbox folder, works out a parent folder from a path string, and fetches a temporary
 * file link, using authenticated JSON POST calls. ListFolderAsync and ResolveOpenUrlAsync first
 * call EnsureAccessTokenAsync, which refreshes the cached access token from the stored refresh
 * token when it is missing or close to expiry. Their requests then go through CallRpcAsync, which
 * refreshes again and retries once on a 401. Both refresh paths write the same two token fields,
 * and CallRpcRawAsync reads the token from them on every send. GetParentAsync makes no network
 * call and only splits the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using obleTor.Util;

namespace obleTor.Core
{
    /// <summary>
    /// Dropbox implementation of <see cref="ICloudDriveService"/>, backed by the v2 HTTP API.
    /// Short-lived access tokens are obtained from the stored refresh token and refreshed
    /// transparently. The service only lists folders and resolves temporary links.
    ///
    /// Entries are identified by their "/Folder/File.txt"-style display path; the root folder
    /// is "root" to callers and the empty string to the API.
    /// </summary>
    public class DropboxService : ICloudDriveService
    {
        /// <summary>API root; OBLETOR_DROPBOX_API_URL overrides it.</summary>
        internal static string ApiRoot => Environment.GetEnvironmentVariable("OBLETOR_DROPBOX_API_URL") ?? "https://api.dropboxapi.com/2";

        private readonly string _refreshToken;
        private string? _accessToken;
        /// <summary>
        /// Together with the null token, MinValue makes the first EnsureAccessTokenAsync call
        /// refresh before any request is sent.
        /// </summary>
        private DateTime _accessTokenExpiresUtc = DateTime.MinValue;

        public DropboxService(string refreshToken)
        {
            _refreshToken = refreshToken;
        }

        public async Task<CloudListResult> ListFolderAsync(string folderId)
        {
            var auth = await EnsureAccessTokenAsync();
            if (!auth.ok) return new CloudListResult { Success = false, ErrorMessage = auth.error, IsAuthError = true };

            string path = folderId == "root" ? "" : folderId;
            var entries = new List<CloudEntry>();
            string? cursor = null;
            bool hasMore = true;
            try
            {
                while (hasMore)
                {
                    // The first page posts the path to list_folder; each later page posts only the
                    // cursor from the previous response to the continue endpoint.
                    string url = cursor == null
                        ? $"{ApiRoot}/files/list_folder"
                        : $"{ApiRoot}/files/list_folder/continue";
                    string body = cursor == null
                        ? JsonSerializer.Serialize(new DropboxListFolderRequest { Path = path, IncludeDeleted = false })
                        : JsonSerializer.Serialize(new DropboxListFolderContinueRequest { Cursor = cursor });
                    // An auth failure is kept apart from other failures so the caller gets
                    // IsAuthError set and can prompt for sign-in again.
                    var (ok, unauthorized, response, error) = await CallRpcAsync(url, body);
                    if (unauthorized) return new CloudListResult { Success = false, ErrorMessage = error, IsAuthError = true };
                    if (!ok) return new CloudListResult { Success = false, ErrorMessage = error };

                    // The response is non-null here because CallRpcRawAsync returns a body
                    // whenever ok is true. Malformed JSON or a missing "entries" array throws, and
                    // the catch below turns that into a plain failure.
                    using var doc = JsonDocument.Parse(response!);
                    foreach (var e in doc.RootElement.GetProperty("entries").EnumerateArray())
                    {
                        // An entry with no ".tag" counts as a file. Size and Modified are kept
                        // only for files, and a server_modified value that does not parse leaves
                        // Modified null.
                        bool isFolder = e.TryGetProperty(".tag", out var tag) && tag.GetString() == "folder";
                        entries.Add(new CloudEntry
                        {
                            Id = e.GetProperty("path_display").GetString()!,
                            Name = e.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                            IsDirectory = isFolder,
                            Size = isFolder ? null : (e.TryGetProperty("size", out var sz) ? sz.GetInt64() : null),
                            Modified = isFolder ? null : (e.TryGetProperty("server_modified", out var m) && DateTime.TryParse(m.GetString(), out var dt) ? dt : null),
                            WebViewLink = null,
                        });
                    }
                    // Paging stops when has_more is false or absent. The cursor is read only when
                    // another page follows, so the last page needs no cursor.
                    hasMore = doc.RootElement.TryGetProperty("has_more", out var hm) && hm.GetBoolean();
                    cursor = hasMore ? doc.RootElement.GetProperty("cursor").GetString() : null;
                }

                // Folders first, then alphabetical (case-insensitive).
                entries.Sort((a, b) =>
                {
                    // For example, a folder "zeta" sorts before a file "Alpha", because the
                    // directory test runs before the name comparison.
                    if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
                    return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });
                return new CloudListResult { Success = true, Entries = entries };
            }
            catch (Exception ex) { return new CloudListResult { Success = false, ErrorMessage = ex.Message }; }
        }

        public Task<CloudParentResult> GetParentAsync(string fileId)
        {
            // For example, "/Docs/a.txt" gives i = 5, so the parent is "/Docs" with name "Docs".
            // For "/a.txt" (i = 0) or a path with no slash (i = -1), the parent is empty, which
            // maps to "root" and the localized root label.
            int i = fileId.LastIndexOf('/');
            string parentId = i > 0 ? fileId[..i] : "";
            bool atRoot = string.IsNullOrEmpty(parentId);
            string parentName = atRoot
                ? Properties.Lang.obleTor_CloudRootLabel
                : parentId[(parentId.LastIndexOf('/') + 1)..];
            return Task.FromResult(new CloudParentResult { Success = true, ParentId = atRoot ? "root" : parentId, ParentName = parentName });
        }

        public async Task<string?> ResolveOpenUrlAsync(CloudEntry entry)
        {
            // Entries built by ListFolderAsync always have a null WebViewLink, so for those
            // entries the link is always fetched from the API.
            if (entry.WebViewLink != null) return entry.WebViewLink;
            var auth = await EnsureAccessTokenAsync();
            if (!auth.ok) return null;
            var body = JsonSerializer.Serialize(new DropboxPathRequest { Path = entry.Id });
            // Auth and other failures both collapse to null here, so the caller cannot tell them
            // apart.
            var (ok, _, response, _) = await CallRpcAsync($"{ApiRoot}/files/get_temporary_link", body);
            if (!ok) return null;
            try
            {
                using var doc = JsonDocument.Parse(response!);
                return doc.RootElement.TryGetProperty("link", out var l) ? l.GetString() : null;
            }
            catch { return null; }
        }

        // --- HTTP helpers ---

        /// <summary>
        /// Makes one authenticated Dropbox API RPC call. On a 401, transparently refreshes the
        /// access token and retries once before giving up as an auth error.
        /// </summary>
        private async Task<(bool ok, bool unauthorized, string? response, string? error)> CallRpcAsync(string url, string jsonBody)
        {
            var (ok, response, error, status) = await CallRpcRawAsync(url, jsonBody);
            // Any status other than 401 passes straight through, both successes and non-auth
            // failures, so only 401 triggers a retry.
            if (status != System.Net.HttpStatusCode.Unauthorized) return (ok, false, response, error);

            // Token may have expired mid-session - force a refresh and retry once.
            var refreshed = await DropboxOAuthFlow.RefreshAccessTokenAsync(_refreshToken);
            // If the refresh itself fails, the call is reported as unauthorized so the caller
            // treats it as a sign-in problem.
            if (!refreshed.Success)
                return (false, true, null, refreshed.ErrorMessage ?? "Sign-in expired.");
            _accessToken = refreshed.AccessToken;
            _accessTokenExpiresUtc = refreshed.AccessTokenExpiresUtc;

            var retry = await CallRpcRawAsync(url, jsonBody);
            // A second 401 ends the attempt with no further refresh, so the retry happens at most
            // once per call.
            if (retry.status == System.Net.HttpStatusCode.Unauthorized)
                return (false, true, null, "Sign-in expired.");
            return (retry.ok, false, retry.response, retry.error);
        }

        private async Task<(bool ok, string? response, string? error, System.Net.HttpStatusCode status)> CallRpcRawAsync(string url, string jsonBody)
        {
            try
            {
                using var client = new HttpClient();
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                // The token is read when the request is built, so the retry after a refresh sends
                // the new token.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                string body;
                using (var resp = await client.SendAsync(req))
                {
                    body = await resp.Content.ReadAsStringAsync();
                    if (resp.IsSuccessStatusCode)
                        return (true, body, null, resp.StatusCode);
                    return (false, null, ExtractError(body, resp.StatusCode), resp.StatusCode);
                }
            }
            catch (Exception ex)
            {
                // Transport exceptions map to ServiceUnavailable, which CallRpcAsync treats as a
                // non-auth failure without a retry.
                return (false, null, ex.Message, System.Net.HttpStatusCode.ServiceUnavailable);
            }
        }

        private static string ExtractError(string respBody, System.Net.HttpStatusCode status)
        {
            // Dropbox RPC errors are JSON with the short message in error_summary (e.g.
            // "path/not_found/..") - surface that only, never the full body.
            try
            {
                // A body that is not JSON, or has no error_summary, falls back to the status name,
                // for example "InternalServerError".
                using var doc = JsonDocument.Parse(respBody);
                if (doc.RootElement.TryGetProperty("error_summary", out var msg))
                    return msg.GetString() ?? status.ToString();
            }
            catch { }
            return status.ToString();
        }

        private async Task<(bool ok, string? error)> EnsureAccessTokenAsync()
        {
            // The two-minute margin means a token with 90 seconds left is refreshed now rather
            // than risk expiring mid-request.
            if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiresUtc - TimeSpan.FromMinutes(2))
                return (true, null);

            var result = await DropboxOAuthFlow.RefreshAccessTokenAsync(_refreshToken);
            // On failure the cached token and expiry stay as they were, so the next call tries the
            // refresh again.
            if (!result.Success) return (false, result.ErrorMessage);
            _accessToken = result.AccessToken;
            _accessTokenExpiresUtc = result.AccessTokenExpiresUtc;
            return (true, null);
        }
    }
}
