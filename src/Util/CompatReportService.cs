using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using obleTor.Core;

namespace obleTor.Util
{
    public sealed class CompatReportRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("osBuild")]
        public int OsBuild { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("feature")]
        public string Feature { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string Error { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("hwid")]
        public string Hwid { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("osVersion")]
        public string OsVersion { get; set; } = "";
    }

    /// <summary>Fire-and-forget reporter: whenever a "may degrade on this Windows version" path meets a real
    /// exception, POST a small compat report. Never blocks, never throws — a failure to report is itself swallowed.</summary>
    public static class CompatReportService
    {
        private const string ReportUrl = "https://reports.example/api/compat/report";

        private static readonly HashSet<string> _reportedThisSession = new HashSet<string>();
        private static readonly object _lock = new object();

        /// <summary>Reports at most once per (feature, exception type) per session, so a hot loop hitting the
        /// same broken API can't hammer the collection endpoint.</summary>
        public static void ReportIssue(string feature, Exception ex)
        {
            string key = feature + "|" + ex.GetType().Name;

            lock (_lock)
            {
                if (!_reportedThisSession.Add(key))
                    return;
            }

            _ = SendAsync(feature, ex.GetType().Name + ": " + ex.Message);
        }

        private static async Task SendAsync(string feature, string errorMessage)
        {
            try
            {
                string version = Process.GetCurrentProcess().MainModule!.FileVersionInfo.FileVersion ?? "";
                string body = JsonSerializer.Serialize(new CompatReportRequest
                {
                    Feature = feature,
                    Error = errorMessage,
                    Hwid = HardwareId.Get(),
                    AppVersion = version,
                    OsBuild = Environment.OSVersion.Version.Build,
                    OsVersion = Environment.OSVersion.VersionString,
                });

                using var client = new HttpClient();
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                await client.PostAsync(ReportUrl, content).ConfigureAwait(false);
            }
            catch
            {
                // Reporting is best-effort; never let it throw into the caller or crash the UI.
            }
        }
    }
}
