using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

/// <summary>
/// Represents a setting value stored in binary, multi-string, or string form.
/// </summary>
public class RegSettingValue
{
    /// <summary>
    /// Text of the value when it is stored as a plain string.
    /// </summary>
    public string? StringValue { get; set; }

    /// <summary>
    /// Optional array payload used when the value should be stored as a multi-string.
    /// </summary>
    public string[]? ArrayValue { get; set; }

    /// <summary>
    /// Optional binary block used when the value must be written as a binary registry value.
    /// </summary>
    public string? BinaryValue { get; set; }

    /// <summary>
    /// Gets or sets the logical registry kind for the value.
    /// </summary>
    public string Kind { get; set; } = "String";
}

/// <summary>
/// Represents a registry key node that can contain values and nested subkeys.
/// </summary>
public class RegSettingKey
{
    /// <summary>
    /// Values stored directly under this registry key.
    /// </summary>
    public Dictionary<string, RegSettingValue> Values { get; set; } = new();

    /// <summary>
    /// Nested registry subkeys under this registry key.
    /// </summary>
    public Dictionary<string, RegSettingKey> SubKeys { get; set; } = new();
}

/// <summary>
/// Export and import of the whole HKCU\SOFTWARE\obleTor tree as JSON through RegSettingKey and
/// RegSettingValue. Kind is the RegistryValueKind name: a multi-string goes to ArrayValue, a binary
/// value to BinaryValue as Base64, and every other kind (strings and numbers) to StringValue.
/// </summary>
public static class RegExporter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string RootPath => "SOFTWARE\\" + InstanceController.appName;

    public static void Export(string path)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RootPath);
        File.WriteAllText(path, ToJson(ReadKey(key)));
    }

    public static void Import(string path)
    {
        RegSettingKey root = FromJson(File.ReadAllText(path));
        using var key = Registry.CurrentUser.CreateSubKey(RootPath);
        WriteKey(key, root);
    }

    internal static string ToJson(RegSettingKey root) => JsonSerializer.Serialize(root, JsonOptions);

    /// <summary>
    /// The licence and trial values are left out of an import, so a settings file cannot bring
    /// back a deactivated licence or an earlier trial start.
    /// </summary>
    internal static RegSettingKey FromJson(string json)
    {
        RegSettingKey root = JsonSerializer.Deserialize<RegSettingKey>(json, JsonOptions) ?? new RegSettingKey();
        foreach (string name in obleTor.Core.LicenseService.StoredValueNames)
            root.Values.Remove(name);
        return root;
    }

    internal static RegSettingValue ToSettingValue(object value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.MultiString => new RegSettingValue { Kind = kind.ToString(), ArrayValue = (string[])value },
        RegistryValueKind.Binary => new RegSettingValue { Kind = kind.ToString(), BinaryValue = Convert.ToBase64String((byte[])value) },
        _ => new RegSettingValue { Kind = kind.ToString(), StringValue = Convert.ToString(value, CultureInfo.InvariantCulture) },
    };

    internal static (object Value, RegistryValueKind Kind) FromSettingValue(RegSettingValue setting)
    {
        var kind = Enum.Parse<RegistryValueKind>(setting.Kind);
        object value = kind switch
        {
            RegistryValueKind.MultiString => setting.ArrayValue ?? Array.Empty<string>(),
            RegistryValueKind.Binary => Convert.FromBase64String(setting.BinaryValue ?? ""),
            RegistryValueKind.DWord => int.Parse(setting.StringValue!, CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => long.Parse(setting.StringValue!, CultureInfo.InvariantCulture),
            _ => setting.StringValue ?? "",
        };
        return (value, kind);
    }

    private static RegSettingKey ReadKey(RegistryKey key)
    {
        var node = new RegSettingKey();
        foreach (string name in key.GetValueNames())
            node.Values[name] = ToSettingValue(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!, key.GetValueKind(name));
        foreach (string name in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(name)!;
            node.SubKeys[name] = ReadKey(subKey);
        }
        return node;
    }

    private static void WriteKey(RegistryKey key, RegSettingKey node)
    {
        foreach (var (name, setting) in node.Values)
        {
            var (value, kind) = FromSettingValue(setting);
            key.SetValue(name, value, kind);
        }
        foreach (var (name, child) in node.SubKeys)
        {
            using var subKey = key.CreateSubKey(name);
            WriteKey(subKey, child);
        }
    }
}
