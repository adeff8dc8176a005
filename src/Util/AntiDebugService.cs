/*
 * Checks, on a dispatcher timer once a minute and once at start, whether a managed or native
 * debugger is attached or any process from a fixed name list is running. Findings are POSTed as
 * JSON together with the license key, hardware id and file version. A report is sent only when the
 * sorted set of signals differs from the last one sent. A clean check clears that memory, so the
 * same signals are reported again if they reappear. Failures are swallowed, so a check never
 * raises into the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using obleTor.Core;

namespace obleTor.Util
{
    /// <summary>
    /// This is the JSON body of a report. The attributes fix the wire names, so renaming the C#
    /// properties does not change the payload.
    /// </summary>
    public sealed class AntiDebugReportRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string Key { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("hwid")]
        public string Hwid { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("signals")]
        public List<string> Signals { get; set; } = new();
    }

    public static class AntiDebugService
    {
        [DllImport("kernel32.dll")]
        private static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(nint hProcess, [MarshalAs(UnmanagedType.Bool)] ref bool isDebuggerPresent);

        [DllImport("kernel32.dll")]
        private static extern nint GetCurrentProcess();

        /// <summary>
        /// Names are compared case-insensitively with Process.ProcessName, which carries no .exe
        /// extension.
        /// </summary>
        private static readonly string[] KnownToolProcessNames =
        {
            "cheatengine-x86_64", "cheatengine-i386", "cheatengine",
            "x64dbg", "x32dbg",
            "ida64", "ida",
            "ollydbg",
            "windbg",
            "dnspy", "dnspy-x86",
            "ilspy",
            "de4dot",
        };

        private const string ReportUrl = "https://reports.example/api/antidebug/report";

        /// <summary>
        /// Non-null once Start has run, which makes repeated Start calls do nothing.
        /// </summary>
        private static DispatcherTimer? _timer;
        /// <summary>
        /// Holds the comma-joined, ordinally sorted signals of the last report sent. It is null
        /// after a clean check or before any report.
        /// </summary>
        private static string? _lastReportedSignalsKey;

        public static void Start()
        {
            if (_timer != null)
                return;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60),
            };
            // Each tick starts a check without awaiting it. The catch inside CheckOnceAsync keeps
            // the discarded task from faulting.
            _timer.Tick += (_, _) => _ = CheckOnceAsync();
            _timer.Start();

            // Runs the first check immediately instead of waiting a full interval.
            _ = CheckOnceAsync();
        }

        private static async Task CheckOnceAsync()
        {
            try
            {
                var signals = new List<string>();

                if (Debugger.IsAttached)
                    signals.Add("managed_debugger_attached");
                if (IsDebuggerPresent())
                    signals.Add("native_debugger_present");

                bool remote = false;
                // The signal is added only when the call succeeds and also reports a debugger.
                if (CheckRemoteDebuggerPresent(GetCurrentProcess(), ref remote) && remote)
                    signals.Add("remote_debugger_present");

                foreach (string name in FindRunningKnownTools())
                    signals.Add("suspicious_process:" + name);

                if (signals.Count == 0)
                {
                    // Everything back to normal — forget the last report so a new offense starts fresh.
                    _lastReportedSignalsKey = null;
                    return;
                }

                // Sorting makes the key independent of enumeration order. For example, finding
                // x64dbg then ida, or ida then x64dbg, both give
                // "suspicious_process:ida,suspicious_process:x64dbg".
                string signalsKey = string.Join(",", signals.OrderBy(s => s, StringComparer.Ordinal));
                if (signalsKey == _lastReportedSignalsKey)
                    return;

                // The key is recorded before sending, so a failed POST is not retried for the same
                // set of signals.
                _lastReportedSignalsKey = signalsKey;

                string version = Process.GetCurrentProcess().MainModule!.FileVersionInfo.FileVersion ?? "";
                // A missing license key is sent as an empty string.
                string? key = LicenseService.GetDecryptedLicenseKeyOrNull();

                string body = JsonSerializer.Serialize(new AntiDebugReportRequest
                {
                    Key = key ?? "",
                    Hwid = HardwareId.Get(),
                    AppVersion = version,
                    Signals = signals,
                });

                using var client = new HttpClient();
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                await client.PostAsync(ReportUrl, content).ConfigureAwait(false);
            }
            catch
            {
                // Silent by design — all failure modes here just mean "no report this time".
            }
        }

        private static List<string> FindRunningKnownTools()
        {
            var result = new List<string>();
            Process[] processes;
            try
            {
                // If process enumeration fails, the check continues with no tool signals.
                processes = Process.GetProcesses();
            }
            catch
            {
                return result;
            }

            foreach (Process process in processes)
            {
                try
                {
                    if (KnownToolProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
                        result.Add(process.ProcessName);
                }
                catch
                {
                    // Process may have exited mid-enumeration, or access denied — just skip it.
                }
                finally
                {
                    // Each Process is disposed whether or not reading its name succeeded.
                    process.Dispose();
                }
            }

            return result;
        }
    }
}
