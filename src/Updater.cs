using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using obleTor.Properties;

namespace obleTor;

/// <summary>
/// Update check against a version.json of the form {"version": "1.2.3", "url": "https://…/setup.exe"}.
/// A newer version is offered by a toast whose button carries action=install_update (App handles
/// it), or by a dialog when the user asked for the check. OBLETOR_UPDATE_URL, when set, replaces
/// the version.json address the callers pass.
/// </summary>
public static class Updater
{
    public sealed record UpdateInfo(Version Version, string DownloadUrl);

    private static UpdateInfo? _pending;

    /// <summary>
    /// Reads version.json and returns what it offers when that is newer than this program, else
    /// null. Throws when the file cannot be fetched or read.
    /// </summary>
    public static async Task<UpdateInfo?> FindNewerVersionAsync(string url)
    {
        url = Environment.GetEnvironmentVariable("OBLETOR_UPDATE_URL") ?? url;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var doc = JsonDocument.Parse(await http.GetStringAsync(url));
        var root = doc.RootElement;
        var offered = Version.Parse(root.GetProperty("version").GetString()!);
        string download = root.GetProperty("url").GetString()!;
        Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        return Normalize(offered) > Normalize(current) ? new UpdateInfo(offered, download) : null;
    }

    // "1.2" and "1.2.0.0" are the same version.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public static async Task CheckUpdateAsync(string url, bool manual = false)
    {
        UpdateInfo? update;
        try { update = await FindNewerVersionAsync(url); }
        catch (Exception)
        {
            if (manual) await ShowMessageAsync(Lang.obleTor_Update_CheckFailed, null);
            return;
        }

        if (update == null)
        {
            if (manual) await ShowMessageAsync(Lang.obleTor_Update_UpToDate, null);
            return;
        }

        _pending = update;
        if (manual)
        {
            if (await ShowMessageAsync(Lang.obleTor_Update_DialogContent, Lang.obleTor_Update_InstallButton))
                await InstallUpdate();
            return;
        }

        try
        {
            new ToastContentBuilder()
                .AddText("obleTor " + update.Version, hintStyle: AdaptiveTextStyle.Header)
                .AddText(Lang.obleTor_Update_DialogContent)
                .AddButton(new ToastButton()
                    .SetContent(Lang.obleTor_Update_InstallButton)
                    .AddArgument("action", "install_update"))
                .Show();
        }
        catch
        {
            // Toast best-effort.
        }
    }

    private static async Task<bool> ShowMessageAsync(string text, string? primaryButton)
    {
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = "obleTor",
            Content = text,
            PrimaryButtonText = primaryButton ?? "",
            CloseButtonText = primaryButton == null ? "OK" : Lang.License_Cancel,
        };
        return await box.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary;
    }

    /// <summary>Downloads the installer the last check found, starts it and exits the program.</summary>
    public static async Task InstallUpdate()
    {
        if (_pending == null) return;
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "obleTor", "Update");
            Directory.CreateDirectory(dir);
            string fileName = Path.GetFileName(new Uri(_pending.DownloadUrl).LocalPath);
            string target = Path.Combine(dir, string.IsNullOrEmpty(fileName) ? "obleTor-setup.exe" : fileName);

            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            await using (var source = await http.GetStreamAsync(_pending.DownloadUrl))
            await using (var file = File.Create(target))
                await source.CopyToAsync(file);

            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            MainWindow.ExitProgram();
        }
        catch (Exception ex)
        {
            Util.CrashLogger.LogDebug($"Updater.InstallUpdate failed: {ex}");
            await ShowMessageAsync(Lang.obleTor_Update_CheckFailed, null);
        }
    }
}
