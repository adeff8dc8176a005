/*
 * Works out which embedding model file to use and where it sits on disk, using a plain-text marker
 * in the model folder that names the last downloaded file. ResolveModelInfoAsync reads a JSON
 * manifest for the download address, filename and space requirement, and falls back to built-in
 * defaults on any failure or incomplete manifest. After a download, MarkModelDownloaded records
 * the filename, so EmbeddingModelFilename, EmbeddingModelPath and IsEmbeddingModelDownloaded then
 * point at that file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace obleTor.Core;

/// <summary>Shared local disk state for the optional Dock AI model support.</summary>
public static class DockAiModel
{
    /// <summary>
    /// Models live beside the app EXE.
    /// </summary>
    public static readonly string ModelDir = Path.Combine(AppContext.BaseDirectory, "model");

    /// <summary>
    /// Holds only a filename, which EmbeddingModelPath combines with ModelDir.
    /// </summary>
    private static readonly string CurrentModelMarkerPath = Path.Combine(ModelDir, "current-model.txt");

    /// <summary>Bytes required on the selected drive before starting the model download.</summary>
    public const long DefaultEmbeddingModelRequiredFreeBytes = 419_430_400;

    /// <summary>HuggingFace download URL for the ggml embedding model.</summary>
    public const string DefaultEmbeddingModelUrl =
        "https://huggingface.co/ggml-org/embeddinggemma-300M-GGUF/resolve/main/embeddinggemma-300M-Q8_0.gguf?download=true";

    /// <summary>
    /// GGUF filename of the default embedding model.
    /// </summary>
    public const string DefaultEmbeddingModelFilename = "embeddinggemma-300M-Q8_0.gguf";

    private const string DefaultModelManifestUrl = "https://updates.example/model/model.json";

    // OBLETOR_MODEL_MANIFEST_URL and OBLETOR_MODEL_URL, when set, replace the manifest and default model addresses.
    private static string ModelManifestUrl =>
        Environment.GetEnvironmentVariable("OBLETOR_MODEL_MANIFEST_URL") ?? DefaultModelManifestUrl;

    public static string EmbeddingModelFilename
    {
        // The marker is read again on every access, so a call to MarkModelDownloaded takes effect
        // at once.
        get
        {
            try
            {
                if (File.Exists(CurrentModelMarkerPath))
                {
                    // Trim strips a trailing newline; an empty marker or an unreadable file falls
                    // through to the default filename.
                    var marker = File.ReadAllText(CurrentModelMarkerPath).Trim();
                    if (!string.IsNullOrEmpty(marker)) return marker;
                }
            }
            catch
            {
            }

            return DefaultEmbeddingModelFilename;
        }
    }

    public static string EmbeddingModelPath =>
        Path.Combine(ModelDir, EmbeddingModelFilename);

    /// <summary>
    /// Checks only that the file exists, not its size or contents.
    /// </summary>
    public static bool IsEmbeddingModelDownloaded =>
        File.Exists(EmbeddingModelPath);

    public readonly struct ModelInfo
    {
        public required string Url { get; init; }
        public required string Filename { get; init; }
        public required long RequiredFreeBytes { get; init; }
    }

    /// <summary>
    /// Built again on every access, so OBLETOR_MODEL_URL is read each time.
    /// </summary>
    private static ModelInfo DefaultModelInfo => new()
    {
        Url = Environment.GetEnvironmentVariable("OBLETOR_MODEL_URL") ?? DefaultEmbeddingModelUrl,
        Filename = DefaultEmbeddingModelFilename,
        RequiredFreeBytes = DefaultEmbeddingModelRequiredFreeBytes
    };

    public static async Task<ModelInfo> ResolveModelInfoAsync()
    {
        try
        {
            // The eight-second timeout bounds the wait; a failed request, a timeout or malformed
            // JSON goes to the catch and returns the defaults.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var manifestJson = await http.GetStringAsync(ModelManifestUrl).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(manifestJson);
            var root = doc.RootElement;

            string? url = root.TryGetProperty("url", out var e) ? e.GetString() : null;
            string? filename = root.TryGetProperty("filename", out var f) ? f.GetString() : null;
            // A missing or non-integer requiredFreeBytes keeps the default size but still uses the
            // manifest's url and filename.
            long requiredBytes = root.TryGetProperty("requiredFreeBytes", out var r) && r.TryGetInt64(out var v)
                ? v
                : DefaultEmbeddingModelRequiredFreeBytes;

            // Both fields are needed; if either is blank, the whole manifest is dropped, including
            // its requiredFreeBytes.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(filename))
                return DefaultModelInfo;

            return new ModelInfo { Url = url, Filename = filename, RequiredFreeBytes = requiredBytes };
        }
        catch
        {
            return DefaultModelInfo;
        }
    }

    /// <summary>
    /// Errors are swallowed, so if the write fails, the previous marker or default filename stays
    /// in effect.
    /// </summary>
    public static void MarkModelDownloaded(string filename)
    {
        try
        {
            Directory.CreateDirectory(ModelDir);
            File.WriteAllText(CurrentModelMarkerPath, filename);
        }
        catch
        {
        }
    }
}
