/*
 * Request body for license validation, serialized under the JSON names key, hwid and appVersion.
 */
using System.Text.Json.Serialization;

namespace obleTor.Core;

public sealed class LicenseValidateRequest
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("hwid")]
    public string Hwid { get; set; } = "";

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "";
}
