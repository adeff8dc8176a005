using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using obleTor.Properties;
using obleTor.Util;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace obleTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public RegistryHelper reg = new("obleTor");
        private System.Windows.Threading.DispatcherTimer? updateTimer;
        static App()
        {
            // Register the resolver before any dependency types get loaded: the
            // bundled third-party assemblies live in lib\ subfolders, not next to
            // the exe.
            AssemblyLoadContext.Default.Resolving += ResolveDependencyAssembly;
        }

        // Subfolders under AppContext.BaseDirectory\lib that contain bundled
        // DLLs. Scanned in order; first hit wins.
        private static readonly string[] DependencyLibSubfolders =
        {
            "ui",
            "ai",
            "shell",
            "common",
        };

        /// <summary>
        /// <see cref="AssemblyLoadContext.Resolving"/> handler that loads any not-yet-
        /// loaded assembly from a <c>lib\&lt;subfolder&gt;</c> directory next to the
        /// exe. Subfolders are scanned in declaration order; first hit wins.
        /// Resource assemblies (<see cref="AssemblyName.CultureName"/> non-empty) are
        /// looked up under <c>lang\&lt;culture&gt;\&lt;name&gt;.dll</c> instead.
        /// </summary>
        private static Assembly? ResolveDependencyAssembly(AssemblyLoadContext ctx, AssemblyName name)
        {
            // Resource assemblies live in lang\<culture>\.
            if (!string.IsNullOrEmpty(name.CultureName))
            {
                var resourcePath = Path.Combine(AppContext.BaseDirectory, "lang", name.CultureName, name.Name + ".dll");
                return File.Exists(resourcePath) ? ctx.LoadFromAssemblyPath(resourcePath) : null;
            }

            foreach (var sub in DependencyLibSubfolders)
            {
                var candidate = Path.Combine(AppContext.BaseDirectory, "lib", sub, name.Name + ".dll");
                if (File.Exists(candidate))
                    return ctx.LoadFromAssemblyPath(candidate);
            }

            return null;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // --restore-and-exit: headless mode that restores all container items
            // and exits immediately.
            if (Array.IndexOf(e.Args, "--restore-and-exit") >= 0)
            {
                try { InstanceController.RestoreAllContainerItemsStandalone(); } catch (Exception) { /* best-effort */ }
                Environment.Exit(0);
                return;
            }

            // Initialize the crash reporter as early as possible so that even a
            // crash during the rest of startup is captured.
            CrashLogger.Initialize();

            // Parse launch args BEFORE the single-instance check so a secondary
            // launch can forward its request to the already-running instance.
            string? dockToOpen = null;
            string? containerItem = null;
            string? containerHereItem = null;
            bool containerHere = false;
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "--dock" && i + 1 < e.Args.Length)
                {
                    dockToOpen = e.Args[++i];
                }
                else if (e.Args[i] == "--container-item" && i + 1 < e.Args.Length)
                {
                    containerItem = e.Args[++i];
                }
                else if (e.Args[i] == "--container-here-item" && i + 1 < e.Args.Length)
                {
                    containerHereItem = e.Args[++i];
                }
                else if (e.Args[i] == "--container-here")
                {
                    containerHere = true;
                }
            }

            // Single-instance ownership: createdNew is false when another
            // instance already holds the named mutex.
            bool createdNew;
            _singleInstanceMutex = new Mutex(true, "obleTor_SingleInstance_Mutex", out createdNew);
            bool alreadyRunning = !createdNew;
            if (alreadyRunning)
            {
                if (dockToOpen != null || containerItem != null || containerHereItem != null || containerHere)
                {
                    // Secondary launch carrying work — forward to the running
                    // instance over the named pipe and exit (quietly).
                    try
                    {
                        using var client = new NamedPipeClientStream(".", "obleTorIPC", PipeDirection.Out);
                        client.Connect(2000);
                        // Wrap in `using` so the StreamWriter is disposed (flushed + closed)
                        // even if WriteLine throws.
                        using (var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true })
                        {
                            string msg = containerItem != null ? "ITEM:" + containerItem
                                : containerHereItem != null ? "CONTAINERHEREITEM:" + containerHereItem
                                : containerHere ? "CONTAINERHERE"
                                : dockToOpen!;
                            writer.WriteLine(msg);
                        }
                    }
                    catch { /* Primary may be busy; give up */ }
                    Shutdown();
                    return;
                }
                else
                {
                    // Already running with no work to forward: tell the user and
                    // exit instead of starting a second instance.
                    var modal = new Wpf.Ui.Controls.MessageBox
                    {
                        Title = "obleTor"
                    };
                    modal.Content = Lang.obleTor_AlreadyRunning;
                    modal.PrimaryButtonText = "OK";
                    modal.IsCloseButtonEnabled = false;

                    // Block synchronously.
                    modal.ShowDialogAsync().Wait();

                    Shutdown();
                    return;
                }
            }

            PendingDockFolder = dockToOpen;
            PendingContainerItem = containerItem;
            PendingContainerHereItem = containerHereItem;
            PendingContainerHere = containerHere;

            FileOpenLog.Load();
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Critical;
            base.OnStartup(e);

            // Initialize toast notifications after WPF is ready
            ToastNotificationManagerCompat.OnActivated += ToastActivatedHandler;
        }

        private void ToastActivatedHandler(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            var args = ToastArguments.Parse(toastArgs.Argument);
            // Dispatch back on UI thread
            Application.Current.Dispatcher.Invoke(async () =>
            {
                if (args.Contains("action") && args["action"] == "install_update")
                {
                    await Updater.InstallUpdate();
                }
            });
        }

        private void OnToggleSwitchLoaded(object sender, RoutedEventArgs e)
        {
        }

        private static Mutex? _singleInstanceMutex;

        // Launch arguments to be processed once MainWindow is ready
        public static string? PendingDockFolder;
        public static string? PendingContainerItem;
        public static string? PendingContainerHereItem;
        public static bool PendingContainerHere;

        internal void StartUpdateCheckTimer()
        {
            if (GetAutoUpdateSetting())
            {
                // Check for updates immediately on startup (background)
                Updater.CheckUpdateAsync("https://updates.example/version/version.json");
            }

            // Check for unauthorized modifications
            IntegrityService.CheckIntegrityAsync();

            // Refresh trusted time from server
            TrustedTimeService.RefreshFromServerAsync();

            // Then every 6 hours
            updateTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromHours(6)
            };
            updateTimer.Tick += async (s, e) =>
            {
                if (GetAutoUpdateSetting())
                {
                    await Updater.CheckUpdateAsync("https://updates.example/version/version.json");
                }

                // Periodic integrity check
                IntegrityService.CheckIntegrityAsync();

                // Refresh trusted time periodically (every 6 hours)
                TrustedTimeService.RefreshFromServerAsync();
            };
            updateTimer.Start();
        }
        private bool GetAutoUpdateSetting()
        {
            // Check registry for explicit setting
            if (reg.KeyExistsRoot("AutoUpdate"))
            {
                return (bool)reg.ReadKeyValueRoot("AutoUpdate");
            }

            // Default to true for existing installations (auto-update enabled by default)
            // This ensures users who don't have the setting get auto-updates
            return true;
        }
    }
}
