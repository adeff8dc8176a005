using Microsoft.Win32;

namespace obleTor.Util;

/// <summary>
/// Root-level program values under HKCU\SOFTWARE\&lt;appName&gt;, such as blurBackground,
/// hasLaunched, AutoUpdate and the Explorer verb switches. A bool is stored as its text ("True" /
/// "False", as RegistryKey.SetValue writes it) and handed back as a bool, so callers can cast the
/// result of ReadKeyValueRoot with (bool).
/// </summary>
public class RegistryHelper
{
    private readonly string _rootKey;

    public RegistryHelper(string appName)
    {
        _rootKey = "SOFTWARE\\" + appName;
    }

    public bool KeyExistsRoot(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_rootKey);
        return key?.GetValue(name) != null;
    }

    public object ReadKeyValueRoot(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_rootKey);
        object value = key?.GetValue(name);
        return value is string text && bool.TryParse(text, out bool flag) ? flag : value;
    }

    public void WriteToRegistryRoot(string name, object value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_rootKey);
        key.SetValue(name, value);
    }
}
