/*
 * Keeps a per-instance list of actions in a JSON file under the roaming application data folder
 * and exposes it as an observable collection. The constructor loads the file once, and each Add,
 * Remove or Update rewrites the whole list. Loading decrypts each HTTP or MQTT item's secret blob
 * into its plaintext properties. Saving re-encrypts them into the blob first, so only the
 * encrypted form is serialized. A failed decrypt flags the item so the next save keeps its old
 * blob.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using obleTor.Util;

namespace obleTor.Core;

public class ActionStore
{
    private readonly string _path;
    public ObservableCollection<ActionItem> Items { get; } = [];

    public ActionStore(string instanceName)
    {
        // For instance name "main" the file is ApplicationData\obleTor\Actions\main.json; the name
        // goes in unchanged.
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", "Actions", instanceName + ".json");
        Load();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            string json = File.ReadAllText(_path);
            // A file holding the JSON literal null deserializes to null and leaves the list empty
            // without error.
            List<ActionItem>? items = JsonSerializer.Deserialize<List<ActionItem>>(json);
            if (items == null) return;
            foreach (ActionItem item in items)
            {
                UnprotectHttpSecret(item);
                UnprotectMqttSecret(item);
                Items.Add(item);
            }
        }
        catch (Exception ex)
        {
            // The next save would overwrite the stored actions, so the unreadable file is kept beside it.
            CrashLogger.LogDebug($"ActionStore: {_path} could not be read, kept as .bad: {ex.Message}");
            // Replaces any earlier .bad copy; if the move fails, that error is dropped and the
            // store starts empty.
            try { File.Move(_path, _path + ".bad", true); } catch { }
        }
    }

    public void Save()
    {
        try
        {
            // Protecting mutates the live items, so afterwards their in-memory blobs match what is
            // written.
            foreach (ActionItem item in Items)
            {
                ProtectHttpSecret(item);
                ProtectMqttSecret(item);
            }
            string? dir = Path.GetDirectoryName(_path);
            if (dir != null) Directory.CreateDirectory(dir);
            // Writing a temporary file and then moving it over the target leaves the previous file
            // intact if the write fails partway.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Items.ToList()));
            File.Move(tmp, _path, true);
        }
        catch { }
    }

    public void Add(ActionItem item) { Items.Add(item); Save(); }
    public void Remove(ActionItem item) { Items.Remove(item); Save(); }
    /// <summary>
    /// The argument is unused: items are edited in place, so saving the whole collection picks up
    /// the change.
    /// </summary>
    public void Update(ActionItem _) => Save();

    private static void ProtectHttpSecret(ActionItem item)
    {
        if (item.Kind != ActionTriggerKind.Http) return;
        // Nothing loaded (decrypt failed / key unreachable): keep the existing blob rather
        // than overwriting the user's secret with empty strings.
        if (item.SecretDecryptFailed && string.IsNullOrEmpty(item.HttpUrl)
            && string.IsNullOrEmpty(item.HttpHeaders) && string.IsNullOrEmpty(item.HttpBody))
            return;
        // Bundles the three fields into one object such as {"url":"…","headers":"…","body":"…"};
        // UnprotectHttpSecret reads back the same three names.
        string json = JsonSerializer.Serialize(new { url = item.HttpUrl, headers = item.HttpHeaders, body = item.HttpBody });
        item.HttpSecretEncrypted = ActionHttpSecretProtector.Encrypt(json);
        item.SecretDecryptFailed = false;
    }

    private static void UnprotectHttpSecret(ActionItem item)
    {
        if (item.Kind != ActionTriggerKind.Http || string.IsNullOrEmpty(item.HttpSecretEncrypted)) return;
        string? json = ActionHttpSecretProtector.Decrypt(item.HttpSecretEncrypted);
        // A null from Decrypt signals failure; the plaintext fields stay empty, which is what the
        // guard in ProtectHttpSecret checks for.
        if (json == null) { item.SecretDecryptFailed = true; return; }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing property or JSON null becomes an empty string; a non-string value makes
            // GetString throw, which lands in the catch below.
            item.HttpUrl = root.TryGetProperty("url", out var url) ? url.GetString() ?? "" : "";
            item.HttpHeaders = root.TryGetProperty("headers", out var headers) ? headers.GetString() ?? "" : "";
            item.HttpBody = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";
        }
        catch
        {
            // A garbled secret blob must not brick the whole actions pane — treat it the
            // same as a failed decrypt.
            item.SecretDecryptFailed = true;
        }
    }

    private static void ProtectMqttSecret(ActionItem item)
    {
        if (item.Kind != ActionTriggerKind.Mqtt) return;
        // Same rule as for HTTP: with the flag set and both fields empty, the existing blob is
        // kept.
        if (item.SecretDecryptFailed && string.IsNullOrEmpty(item.MqttUsername)
            && string.IsNullOrEmpty(item.MqttPassword))
            return;
        string json = JsonSerializer.Serialize(new { username = item.MqttUsername, password = item.MqttPassword });
        item.MqttSecretEncrypted = ActionMqttSecretProtector.Encrypt(json);
        item.SecretDecryptFailed = false;
    }

    private static void UnprotectMqttSecret(ActionItem item)
    {
        if (item.Kind != ActionTriggerKind.Mqtt || string.IsNullOrEmpty(item.MqttSecretEncrypted)) return;
        string? json = ActionMqttSecretProtector.Decrypt(item.MqttSecretEncrypted);
        if (json == null) { item.SecretDecryptFailed = true; return; }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            item.MqttUsername = root.TryGetProperty("username", out var u) ? u.GetString() ?? "" : "";
            item.MqttPassword = root.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
        }
        catch
        {
            item.SecretDecryptFailed = true;
        }
    }
}
