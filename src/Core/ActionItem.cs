/*
 * Holds one user-defined action: a display name, a trigger kind, per-kind settings for email,
 * shell, program launch, HTTP and MQTT, and a record of when it was added and last triggered. The
 * plaintext HTTP and MQTT fields are JsonIgnore'd while the *SecretEncrypted strings are
 * serialized, so whoever loads or saves items must copy between the two.
 */
using System.ComponentModel;
using Wpf.Ui.Controls;

namespace obleTor.Core;

public class ActionItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _displayName = "";
    /// <summary>
    /// Only this property raises PropertyChanged, so bindings refresh on rename; the other setters
    /// change state without notification.
    /// </summary>
    public string DisplayName { get => _displayName; set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); } }
    /// <summary>
    /// A new instance gets a fresh GUID in "N" format, 32 hex digits with no hyphens; when the JSON
    /// holds an Id, deserialization replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ActionTriggerKind Kind { get; set; } = ActionTriggerKind.Shell;
    public string EmailTo { get; set; } = "";
    public string EmailSubject { get; set; } = "";
    public string EmailBody { get; set; } = "";
    public string ShellCommand { get; set; } = "";
    public string? ShellWorkingDirectory { get; set; }
    public ActionShellKind ShellKind { get; set; }
    public bool ShellWaitForExit { get; set; } = true;
    public int ShellTimeoutSeconds { get; set; } = 30;
    public string LaunchPath { get; set; } = "";
    public string LaunchArguments { get; set; } = "";
    public string? LaunchWorkingDirectory { get; set; }
    public bool LaunchAsAdministrator { get; set; }
    // HTTP/MQTT: the URL/headers/body and the MQTT username/password are encrypted at rest because users
    // routinely type API tokens into them. Only the *Encrypted blobs are persisted.
    public string? HttpSecretEncrypted { get; set; }
    public string HttpMethod { get; set; } = "POST";
    [System.Text.Json.Serialization.JsonIgnore]
    public string HttpUrl { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string HttpHeaders { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string HttpBody { get; set; } = "";
    public string MqttBroker { get; set; } = "";
    public int MqttPort { get; set; } = 1883;
    public string MqttTopic { get; set; } = "";
    public string MqttPayload { get; set; } = "";
    public int MqttQos { get; set; } = 0;
    public string? MqttSecretEncrypted { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string MqttUsername { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string MqttPassword { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC creation time; like Id, a stored value replaces it on load.
    /// </summary>
    public DateTime DateAdded { get; set; } = DateTime.UtcNow;
    public DateTime? LastTriggeredAt { get; set; }
    /// <summary>
    /// Both stay null until a trigger result is recorded.
    /// </summary>
    public bool? LastTriggerSucceeded { get; set; }
    /// <summary>True when the stored HttpSecretEncrypted/MqttSecretEncrypted blob could not
    /// be decrypted or parsed.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SecretDecryptFailed { get; set; }

    /// <summary>
    /// This value is derived from Kind and kept out of the file; any kind not listed, such as an
    /// unknown number read from JSON, gets the help icon.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SymbolRegular KindIcon => Kind switch
    {
        ActionTriggerKind.Email => SymbolRegular.Mail24,
        ActionTriggerKind.Shell => SymbolRegular.Terminal24,
        ActionTriggerKind.Http => SymbolRegular.GlobeArrowLeft20,
        ActionTriggerKind.Mqtt => SymbolRegular.CloudSync24,
        ActionTriggerKind.Launch => SymbolRegular.AppGeneric24,
        _ => SymbolRegular.Help24,
    };

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
