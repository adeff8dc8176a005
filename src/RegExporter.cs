using System;
using System.Collections.Generic;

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
