using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace obleTor.Util;

/// <summary>
/// Checks the program file for changes made outside an update: the SHA-256 of the main assembly is
/// recorded per version under HKCU\SOFTWARE\obleTor, and a later check of the same version whose
/// hash differs is logged as an unauthorized modification.
/// </summary>
public static class IntegrityService
{
    private const string RegRoot = @"SOFTWARE\obleTor";

    public static async Task<bool> CheckIntegrityAsync()
    {
        try
        {
            string path = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;

            string hash;
            await using (var stream = File.OpenRead(path))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

            using var key = Registry.CurrentUser.CreateSubKey(RegRoot);
            if (key.GetValue("IntegrityVersion") as string == version && key.GetValue("IntegrityHash") is string recorded)
            {
                if (recorded == hash) return true;
                CrashLogger.LogDebug($"IntegrityService: {path} was modified (expected {recorded}, found {hash}).");
                return false;
            }

            key.SetValue("IntegrityVersion", version);
            key.SetValue("IntegrityHash", hash);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"IntegrityService.CheckIntegrityAsync failed: {ex}");
            return true;
        }
    }
}
