using System.Net.Http;
using System.Text.Json;

namespace obleTor.Core;

/// <summary>Snapshot of whether the licence gate should show.</summary>
public struct LicenseGateStatus
{
    /// <summary>True = paid or active trial, no gate.</summary>
    public bool IsUsable;

    /// <summary>Days remaining in trial; 0 if expired or no trial started.</summary>
    public int TrialDaysLeft;
}

/// <summary>Result of a single activation attempt.</summary>
public struct LicenseActivationResult
{
    public bool Success;
    public string Message;
}

/// <summary>
/// The licence and the trial. The key and the signed licence string the server answers with are
/// kept (DPAPI, current user) under HKCU\SOFTWARE\obleTor; so are the trial's first day, the last
/// time the program saw and the last trusted server time, which keep a clock set back from giving
/// trial days back.
/// </summary>
public static class LicenseService
{
    public const int TrialDays = 14;

    private const string DefaultLicensingBase = "https://licensing.example";
    private const string KeyValueName = "LicenseKey";
    private const string SignatureValueName = "LicenseSignature";
    private const string TrialStartValueName = "TrialStartUtc";
    private const string LastSeenValueName = "LastSeenUtc";
    private const string TrustedTimeValueName = "TrustedTimeUtc";

    /// <summary>The root values the licence and the trial keep; a settings import leaves them alone.</summary>
    internal static readonly string[] StoredValueNames =
        { KeyValueName, SignatureValueName, TrialStartValueName, LastSeenValueName, TrustedTimeValueName };

    /// <summary>Base address of the licensing server; OBLETOR_LICENSING_URL overrides it.</summary>
    internal static string LicensingBaseUrl =>
        (Environment.GetEnvironmentVariable("OBLETOR_LICENSING_URL") ?? DefaultLicensingBase).TrimEnd('/');

    private static Util.RegistryHelper Registry => new("obleTor");

    public static bool HasActivatedLicense() =>
        GetDecryptedLicenseKeyOrNull() != null && ReadProtected(SignatureValueName, Util.LicenseSignatureProtector.Decrypt) != null;

    public static string? GetDecryptedLicenseKeyOrNull() => ReadProtected(KeyValueName, Util.LicenseKeyProtector.Decrypt);

    public static LicenseGateStatus GetGateStatus()
    {
        if (HasActivatedLicense()) return new LicenseGateStatus { IsUsable = true, TrialDaysLeft = 0 };

        DateTime now = DateTime.UtcNow;
        DateTime? start = ReadTime(TrialStartValueName);
        if (start == null)
        {
            start = now;
            WriteTime(TrialStartValueName, now);
        }

        DateTime seen = EffectiveNow(now, ReadTime(LastSeenValueName), ReadTime(TrustedTimeValueName));
        WriteTime(LastSeenValueName, seen);
        int daysLeft = TrialDaysLeft(start.Value, seen);
        return new LicenseGateStatus { IsUsable = daysLeft > 0, TrialDaysLeft = daysLeft };
    }

    /// <summary>The latest of the clock, the last time seen and the last trusted server time.</summary>
    internal static DateTime EffectiveNow(DateTime nowUtc, DateTime? lastSeenUtc, DateTime? trustedUtc)
    {
        DateTime result = nowUtc;
        if (lastSeenUtc > result) result = lastSeenUtc.Value;
        if (trustedUtc > result) result = trustedUtc.Value;
        return result;
    }

    internal static int TrialDaysLeft(DateTime trialStartUtc, DateTime effectiveNowUtc)
    {
        int used = (int)Math.Floor((effectiveNowUtc - trialStartUtc).TotalDays);
        return Math.Clamp(TrialDays - Math.Max(used, 0), 0, TrialDays);
    }

    public static void ReportTrustedServerTime(DateTime utc)
    {
        DateTime? known = ReadTime(TrustedTimeValueName);
        if (known == null || utc > known) WriteTime(TrustedTimeValueName, utc);
    }

    public static async Task<LicenseActivationResult> ActivateAsync(string key)
    {
        var (result, license) = await PostAsync("/api/license/activate", key);
        if (result.Success)
        {
            Registry.WriteToRegistryRoot(KeyValueName, Util.LicenseKeyProtector.Encrypt(key)!);
            Registry.WriteToRegistryRoot(SignatureValueName, Util.LicenseSignatureProtector.Encrypt(license ?? "")!);
        }
        return result;
    }

    public static async Task<LicenseActivationResult> DeactivateThisDeviceAsync()
    {
        string? key = GetDecryptedLicenseKeyOrNull();
        if (key == null) return new LicenseActivationResult { Success = false, Message = "" };

        var (result, _) = await PostAsync("/api/license/deactivate", key);
        if (result.Success)
        {
            using var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\obleTor", writable: true);
            root?.DeleteValue(KeyValueName, false);
            root?.DeleteValue(SignatureValueName, false);
        }
        return result;
    }

    private static async Task<(LicenseActivationResult Result, string? License)> PostAsync(string path, string key)
    {
        try
        {
            var request = new LicenseValidateRequest
            {
                Key = key,
                Hwid = Util.HardwareId.Get(),
                AppVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "",
            };
            using var http = new HttpClient();
            using var content = new StringContent(JsonSerializer.Serialize(request), System.Text.Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(LicensingBaseUrl + path, content);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            bool success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            string message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            string? license = root.TryGetProperty("license", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
            return (new LicenseActivationResult { Success = success && license != null, Message = message }, license);
        }
        catch (Exception ex)
        {
            return (new LicenseActivationResult { Success = false, Message = ex.Message }, null);
        }
    }

    private static string? ReadProtected(string name, Func<string, string?> decrypt) =>
        Registry.ReadKeyValueRoot(name) is string stored ? decrypt(stored) : null;

    private static DateTime? ReadTime(string name) =>
        Registry.ReadKeyValueRoot(name) is string text && long.TryParse(text, out long ticks)
            ? new DateTime(ticks, DateTimeKind.Utc)
            : null;

    private static void WriteTime(string name, DateTime utc) => Registry.WriteToRegistryRoot(name, utc.Ticks.ToString());
}
