using System;
using System.IO;
using System.Windows;

namespace obleTor.Util
{
    /// <summary>
    /// Persists unhandled exceptions so silent "window freezes, no log" bugs are diagnosable.
    /// Writes to <c>&lt;exe dir&gt;/log/crash.log</c> and appends — never truncates.
    /// </summary>
    public static class CrashLogger
    {
        private static readonly string LogDir = Path.Combine(AppContext.BaseDirectory, "log");
        private static readonly string LogFile = Path.Combine(LogDir, "crash.log");
        private static readonly string DebugLogFile = Path.Combine(LogDir, "debug.log");

        /// <summary>
        /// Subscribes to all three unhandled-exception surfaces:
        /// <list type="bullet">
        ///   <item><description><see cref="AppDomain.UnhandledException"/> — any thread, process-terminating ones included.</description></item>
        ///   <item><description><see cref="Application.DispatcherUnhandledException"/> — UI-thread exceptions.</description></item>
        ///   <item><description><c>TaskScheduler.UnobservedTaskException</c> — faulted tasks whose exceptions were never observed.</description></item>
        /// </list>
        /// </summary>
        public static void Initialize()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Log("AppDomain.UnhandledException", e.ExceptionObject as Exception, e.IsTerminating);

                if (e.IsTerminating)
                    TryEmergencyUnhide();
            };

            Application.Current.DispatcherUnhandledException += (_, e) =>
            {
                Log("DispatcherUnhandledException", e.Exception, true);
                TryEmergencyUnhide();
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Log("UnobservedTaskException", e.Exception, false);
                e.SetObserved();
            };
        }

        /// <summary>
        /// Best-effort restore of windows and items taken over by the dock, so a crash mid-AutoReframe
        /// doesn't leave them stranded. Every step is wrapped so a failure here can never mask the original crash report.
        /// </summary>
        private static void TryEmergencyUnhide()
        {
            try
            {
                MainWindow._controller?.SaveAutoReframeManifestAndRestore();
                MainWindow._controller?.UnhideAllNamedContainerItems();
            }
            catch (Exception ex)
            {
                Log("TryEmergencyUnhide failed", ex, false);
            }
        }

        private static void Log(string source, Exception? ex, bool terminating)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                string entry =
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {source} (terminating={terminating}){Environment.NewLine}" +
                    $"{ex}{Environment.NewLine}" +
                    $"{new string('-', 80)}{Environment.NewLine}";
                File.AppendAllText(LogFile, entry);
            }
            catch { /* never throw from the crash handler */ }
        }

        /// <summary>
        /// Diagnostic breadcrumb. Writes to
        /// <c>&lt;exe dir&gt;/log/debug.log</c> and is best-effort — never throws back into the caller.
        /// </summary>
        public static void LogDebug(string message)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(DebugLogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch { /* diagnostics must never cause a failure of their own — swallow silently */ }
        }
    }
}
