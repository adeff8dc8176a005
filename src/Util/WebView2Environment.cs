using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Threading.Tasks;

namespace obleTor.Util
{
    /// <summary>
    /// Shared CoreWebView2Environment singleton.
    ///
    /// WebView2 only permits ONE environment per process — the browser-process
    /// flags and user-data folder are baked in at CreateAsync time and can't be
    /// changed afterwards. Because every panel instantiates WebView2 at app
    /// startup (the DOCK button needs it up front so JsToggleDock calls can
    /// land), whichever panel calls CreateAsync first wins, and if it didn't
    /// use our isolated user-data folder, rendering stalls and
    /// clicks don't register across the whole app.
    ///
    /// Call WebView2Environment.GetAsync() once at app startup and have every
    /// panel await it before calling EnsureCoreWebView2Async.
    /// </summary>
    internal static class WebView2Environment
    {
        private static readonly object _lock = new object();
        private static System.Threading.Tasks.Task<CoreWebView2Environment>? _envTask = null;
        public static Task<CoreWebView2Environment> GetAsync()
        {
            lock (_lock)
            {
                if (_envTask == null)
                {
                    _envTask = CreateEnvironmentAsync();
                }
                return _envTask;
            }
        }
        private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "obleTor", "WebView2");
            return CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
        }
    }
}
