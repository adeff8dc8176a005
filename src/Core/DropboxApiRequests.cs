/*
 * Request bodies for Dropbox folder listing, cursor-based continuation and single-path calls;
 * JsonPropertyName maps each property to the snake_case field the API expects.
 */
using System.Text.Json.Serialization;

namespace obleTor.Core;

/// <summary>
/// Request body shapes for the Dropbox HTTP API.
/// </summary>
public sealed class DropboxListFolderRequest
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("include_deleted")]
    public bool IncludeDeleted { get; set; }
}

public sealed class DropboxListFolderContinueRequest
{
    [JsonPropertyName("cursor")]
    public string Cursor { get; set; } = "";
}

public sealed class DropboxPathRequest
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
}
