/*
 * Sends one GET to a fixed URL and passes the response's Date header, as UTC, to LicenseService;
 * with no header, or on any exception, nothing is reported.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using obleTor.Core;

namespace obleTor.Util
{
    /// <summary>
    /// Reads trusted UTC time from the server's HTTP Date response header and
    /// hands it to LicenseService as an anti-tamper anchor.
    ///
    /// Fire-and-forget safe: every failure is swallowed.
    /// </summary>
    public static class TrustedTimeService
    {
        private const string TimeCheckUrl = "https://updates.example/version/version.json";

        /// <summary>
        /// One lightweight request, Date header only (body is never read).
        /// </summary>
        public static async Task RefreshFromServerAsync()
        {
            try
            {
                // A new client is created and disposed on every call.
                using var http = new HttpClient();
                // GetAsync does not throw on error status codes, so a Date header from an error
                // response is still reported.
                using var response = await http.GetAsync(TimeCheckUrl);

                if (response.Headers.Date.HasValue)
                {
                    LicenseService.ReportTrustedServerTime(
                        response.Headers.Date.Value.UtcDateTime);
                }
            }
            catch (Exception)
            {
                // Offline/DNS/timeout: ignored; the next online launch will re-anchor.
            }
        }
    }
}
