/*
 * Sorts desktop item names into categories by embedding each name with a local llama embedding
 * model and picking the nearest fixed category prototype. One embedder is loaded lazily and shared
 * by WarmUp and Classify, and both get their prototypes from FixedCategoryClassifier using that
 * embedder. Classify files each item under the part of its category before " - ", keeping
 * first-seen order. It returns no groups when the model is not downloaded, the input is empty or
 * any step throws. Progress and failures are appended to a log file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LLama;
using LLama.Common;
using LLama.Extensions;
using LLama.Native;
using Microsoft.Extensions.Logging.Abstractions;

namespace obleTor.Core;

public sealed record DesktopOrganizerGroup(string Name, List<int> ItemIndices);

public static class DesktopOrganizerAi
{
    /// <summary>
    /// Logging failures are swallowed so tracing can never break classification.
    /// </summary>
    private static void Trace(string msg)
    {
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { }
    }

    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "obletor_organize_ai.log");
    private static readonly object EmbedderLock = new();
    private static LLamaEmbedder? _embedder;

    internal const string EmbeddingTaskPrefix = "task: classification | query: ";

    /// <summary>
    /// Double-checked lazy load: the unlocked check skips the lock once the model is loaded, and
    /// the check inside the lock stops two threads from each loading the weights.
    /// </summary>
    private static LLamaEmbedder GetEmbedder()
    {
        if (_embedder is not null) return _embedder;
        lock (EmbedderLock)
        {
            if (_embedder is not null) return _embedder;
            // The model runs on CPU only, and mean pooling turns each text into a single vector.
            var modelParams = new ModelParams(DockAiModel.EmbeddingModelPath)
            {
                ContextSize = 512,
                GpuLayerCount = 0,
                // The important part: tells LLamaContext to actually
                // create embeddings instead of returning empty.
                Embeddings = true,
                PoolingType = LLamaPoolingType.Mean,
            };
            var weights = LLamaWeights.LoadFromFile(modelParams);
            _embedder = new LLamaEmbedder(weights, modelParams);
            return _embedder;
        }
    }

    /// <summary>Fire-and-forget model + prototype warmup. Loads the embedding model from disk and embeds
    /// the fixed category prototypes.</summary>
    public static void WarmUp()
    {
        if (!DockAiModel.IsEmbeddingModelDownloaded) return;
        try
        {
            var embedder = GetEmbedder();
            // The returned prototypes are not used here; only the work of building them ahead of
            // the first Classify matters.
            _ = FixedCategoryClassifier.GetPrototypes(embedder);
        }
        catch (Exception ex)
        {
            Trace($"WarmUp failed: {ex}");
        }
    }

    /// <summary>
    /// For example, "Media - Video" gives "Media", and a category without " - " is its own bucket.
    /// </summary>
    internal static string GetCategoryBucket(string category)
    {
        var separatorIndex = category.IndexOf(" - ", StringComparison.Ordinal);
        return separatorIndex >= 0 ? category.Substring(0, separatorIndex) : category;
    }

    /// <summary>
    /// Removes a trailing " - Shortcut" in any letter case, so "Editor - Shortcut" is embedded as
    /// "Editor".
    /// </summary>
    internal static string StripShortcutSuffix(string name)
    {
        const string shortcutSuffix = " - Shortcut";
        return name.EndsWith(shortcutSuffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^shortcutSuffix.Length]
            : name;
    }

    public static List<DesktopOrganizerGroup> Classify(IReadOnlyList<(string Name, string Kind)> items)
    {
        var result = new List<DesktopOrganizerGroup>();
        if (!DockAiModel.IsEmbeddingModelDownloaded || items.Count == 0) return result;

        Trace($"Classify: {items.Count} item(s) - " +
            string.Join(" | ", items.Select((it, i) => $"{i + 1}.{it.Name}({it.Kind})")));

        try
        {
            var embedder = GetEmbedder();
            var prototypes = FixedCategoryClassifier.GetPrototypes(embedder);

            // categoryOrder keeps the order in which buckets first appear, so groups come out in
            // item order. The dictionaries match bucket names ignoring case.
            var categoryOrder = new List<string>();
            var categoryIndices = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var categoryNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < items.Count; i++)
            {
                var name = items[i].Name;
                var docVec = EmbedDocument(embedder, StripShortcutSuffix(name));
                var bestCategory = ClosestPrototype(docVec, prototypes);
                var bucket = GetCategoryBucket(bestCategory);
                Trace($"  {name} -> {bestCategory}");

                if (!categoryIndices.TryGetValue(bucket, out var idxList))
                {
                    idxList = new List<int>();
                    categoryIndices[bucket] = idxList;
                    categoryNames[bucket] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    categoryOrder.Add(bucket);
                }
                idxList.Add(i);
                // Collects the distinct full category names per bucket so the group can be named
                // afterwards.
                categoryNames[bucket].Add(bestCategory);
            }

            foreach (var cat in categoryOrder)
            {
                var names = categoryNames[cat];
                // If every item in a bucket matched the same full category, that name is used,
                // such as "Media - Video". Matches of both "Media - Video" and "Media - Audio"
                // give the group the name "Media".
                var displayName = names.Count == 1 ? names.Single() : cat;
                result.Add(new DesktopOrganizerGroup(displayName, categoryIndices[cat]));
            }
        }
        catch (Exception ex)
        {
            Trace($"Classify FAILED: {ex}");
            // Any failure discards the partial groups, so callers get all groups or none.
            return new List<DesktopOrganizerGroup>();
        }

        Trace($"Final {result.Count} group(s): " +
            string.Join(" | ", result.Select(g => $"{g.Name}=[" + string.Join(",", g.ItemIndices) + "]")));
        return result;
    }

    // Returns the L2-normalized embedding of the task-prefixed text.
    internal static float[] EmbedDocument(LLamaEmbedder embedder, string text)
    {
        // The embedding call is awaited synchronously, and only its first vector is kept.
        var raw = embedder.GetEmbeddings(EmbeddingTaskPrefix + text).GetAwaiter().GetResult()[0].ToArray();
        raw.EuclideanNormalization();
        return raw;
    }

    /// <summary>
    /// Returns only the dot product, which equals cosine similarity only when both vectors have
    /// unit length, as EmbedDocument's output does. The loop runs over a's length, so b must be at
    /// least as long.
    /// </summary>
    internal static float Cosine(float[] a, float[] b)
    {
        var dot = 0f;
        for (var i = 0; i < a.Length; i++) dot += a[i] * b[i];
        return dot;
    }

    /// <summary>
    /// Keeps the highest-scoring category. Because the comparison is strict, the first of tied
    /// entries wins, and an empty prototype map returns "Other".
    /// </summary>
    internal static string ClosestPrototype(float[] docVec, Dictionary<string, float[]> prototypes)
    {
        var best = "Other";
        var bestScore = float.MinValue;
        foreach (var (category, protoVec) in prototypes)
        {
            var score = Cosine(docVec, protoVec);
            if (score > bestScore) { bestScore = score; best = category; }
        }
        return best;
    }
}
