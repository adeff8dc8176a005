using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace obleTor.Util
{
    /// <summary>
    /// Samples the current Windows wallpaper and exposes its dominant accent
    /// colour so GlassLayer can colour its round-corner tint.
    ///
    /// The wallpaper is read in a small downsampling decode (48px wide) on a
    /// background thread, together with the histogram pass. Wallpaper changes
    /// fire SystemEvents.UserPreferenceChanged, which we debounce and
    /// re-sample. If no wallpaper image is available,
    /// HKCU\Control Panel\Colors\Background is used instead of the file.
    /// </summary>
    public static class WallpaperColorService
    {
        private static bool _started;
        private static DispatcherTimer? _debounceTimer;

        /// <summary>
        /// Last computed accent colour, or null if not yet sampled.
        /// Check this at startup and subscribe to <see cref="AccentColorChanged"/>
        /// for later values.
        /// </summary>
        public static Color? CurrentAccentColor { get; private set; }

        /// <summary>
        /// Fires whenever a new accent colour is computed, on the context
        /// that started the recompute (the dispatcher for wallpaper changes).
        /// </summary>
        public static event Action<Color>? AccentColorChanged;

        /// <summary>
        /// Starts the service. Subscribes to Windows' user preference change
        /// event so wallpaper swaps re-sample automatically. Also runs one
        /// initial sample so <see cref="CurrentAccentColor"/> is populated
        /// before GlassLayers start asking. No-op if already started.
        /// </summary>
        public static void Start()
        {
            if (_started) return;
            try
            {
                _started = true;
                SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
                // Kick off an initial sample so the first GlassLayer has a colour.
                _ = RecomputeAsync();
            }
            catch (Exception ex)
            {
                _started = false;
                CrashLogger.LogDebug($"WallpaperColorService.Start failed: {ex}");
            }
        }

        /// <summary>Stops the service and unsubscribes from Windows events. No-op if not started.</summary>
        public static void Stop()
        {
            if (!_started) return;
            try
            {
                _started = false;
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                _debounceTimer?.Stop();
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"WallpaperColorService.Stop failed: {ex}");
            }
        }

        private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                if (e.Category != UserPreferenceCategory.Desktop) return;

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                if (!dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(new Action(() => OnUserPreferenceChanged(sender, e)));
                    return;
                }

                // Debounce: wallpaper rotation or re-apply can fire several
                // events within a few hundred ms. Collapse them.
                if (_debounceTimer == null)
                {
                    _debounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(400)
                    };
                }
                
                _debounceTimer.Stop();
                _debounceTimer.Tick -= DebounceTick; 
                _debounceTimer.Tick += DebounceTick;
                _debounceTimer.Start();
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"WallpaperColorService.OnUserPreferenceChanged failed: {ex}");
            }
        }

        private static void DebounceTick(object? sender, EventArgs e)
        {
            try
            {
                _debounceTimer!.Stop();
                _ = RecomputeAsync();
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"WallpaperColorService.DebounceTick failed: {ex}");
            }
        }

        /// <summary>
        /// Re-reads the wallpaper, recomputes the dominant accent, and
        /// publishes the result via the <see cref="AccentColorChanged"/> event.
        /// </summary>
        public static async Task RecomputeAsync()
        {
            try
            {
                var accent = await Task.Run(() =>
                {
                    try
                    {
                        var path = GetWallpaperPath();
                        if (string.IsNullOrEmpty(path) || !File.Exists(path))
                        {
                            return GetSolidBackgroundColor();
                        }

                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelWidth = 48;              // downsampling decode — tiny memory footprint
                        bmp.UriSource = new Uri(path);
                        bmp.EndInit();
                        bmp.Freeze();
                        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return GetSolidBackgroundColor();

                        return ComputeDominantColor(bmp);
                    }
                    catch (Exception exInner)
                    {
                        CrashLogger.LogDebug($"WallpaperColorService.RecomputeAsync failed: {exInner}");
                        return (Color?)null;
                    }
                });

                if (accent.HasValue)
                {
                    CurrentAccentColor = accent;
                    AccentColorChanged?.Invoke(accent.Value);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"WallpaperColorService.RecomputeAsync (outer) failed: {ex}");
            }
        }

        /// <summary>
        /// Reads the current Windows wallpaper path from SystemParametersInfo.
        /// Returns null on failure.
        /// </summary>
        private static string? GetWallpaperPath()
        {
            var sb = new System.Text.StringBuilder(260);
            // SPI_GETDESKWALLPAPER = 0x0073
            if (!Interop.SystemParametersInfo(0x0073, (uint)sb.Capacity, sb, 0))
                return null;
            var path = sb.ToString();
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }

        /// <summary>
        /// Reads the solid-colour desktop background (used when no wallpaper
        /// image is set or it can't be read).
        /// Returns null if not available.
        /// </summary>
        private static Color? GetSolidBackgroundColor()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors");
                if (key?.GetValue("Background") is not string rgb) return null;
                var parts = rgb.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3) return null;
                if (!byte.TryParse(parts[0], out var r)) return null;
                if (!byte.TryParse(parts[1], out var g)) return null;
                if (!byte.TryParse(parts[2], out var b)) return null;
                return Color.FromRgb(r, g, b);
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"WallpaperColorService.GetSolidBackgroundColor failed: {ex}");
                return null;
            }
        }

        private static Color ComputeDominantColor(BitmapSource src)
        {
            var converted = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            var stride = width * 4;
            var pixels = new byte[height * stride];
            converted.CopyPixels(pixels, stride, 0);

            var buckets = new Dictionary<int, (long R, long G, long B, int Count)>();

            for (var i = 0; i < pixels.Length; i += 4)
            {
                var b = pixels[i];
                var g = pixels[i + 1];
                var r = pixels[i + 2];
                var a = pixels[i + 3];
                if (a < 200) continue;

                var max = Math.Max(r, Math.Max(g, b));
                var min = Math.Min(r, Math.Min(g, b));

                // Skip very dark or very light pixels.
                if (max > 235 && min > 210) continue;
                if (max < 25) continue;

                var sat = max - min;
                if (sat < 12) continue;

                var key = ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
                buckets.TryGetValue(key, out var acc);
                buckets[key] = (acc.R + r, acc.G + g, acc.B + b, acc.Count + 1);
            }

            if (buckets.Count == 0) return Color.FromRgb(90, 110, 160);

            var best = buckets.Values.OrderByDescending(v => v.Count).First();
            var avgR = (byte)(best.R / best.Count);
            var avgG = (byte)(best.G / best.Count);
            var avgB = (byte)(best.B / best.Count);

            // Return the actual average of the dominant bucket.
            return Color.FromRgb(avgR, avgG, avgB);
        }
    }
}
