using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace obleTor.Core
{
    /// <summary>
    /// Translates fixed English category labels into the UI language. Translations are read
    /// from the active locale's JSON file under lang/CategoryTranslations/. If no translation
    /// file or key matches, the English label is returned.
    /// Only the map for the most recently requested locale is kept in memory.
    /// </summary>
    public static class CategoryTranslator
    {
        private static readonly string TranslationsDir = Path.Combine(AppContext.BaseDirectory, "lang", "CategoryTranslations");

        private static string? _cachedLocale;
        private static Dictionary<string, string>? _cachedMap;

        /// <summary>Translate English label; falls back to English if no translation file or key found.</summary>
        public static string Translate(string englishLabel, string localeCode)
        {
            if (string.IsNullOrEmpty(localeCode) || localeCode.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                return englishLabel;

            var map = GetMap(localeCode);
            return map != null && map.TryGetValue(englishLabel, out var translated) ? translated : englishLabel;
        }

        private static Dictionary<string, string>? GetMap(string locale)
        {
            if (string.Equals(_cachedLocale, locale, StringComparison.OrdinalIgnoreCase))
                return _cachedMap;

            var path = Path.Combine(TranslationsDir, locale + ".json");
            try
            {
                _cachedMap = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    : null;
            }
            catch
            {
                _cachedMap = null;
            }
            _cachedLocale = locale;
            return _cachedMap;
        }

        private static HashSet<string>? _knownLabels;

        /// <summary>
        /// True if <paramref name="label"/> is one of the app's own known group headers
        /// ("Desktop", "Other", or a fixed-category label like "Code" or "Code - Python").
        /// </summary>
        public static bool IsKnownCategoryLabel(string label)
        {
            if (_knownLabels == null)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Desktop", "Other" };
                foreach (var (cat, sub) in FixedCategoryClassifier.Categories)
                {
                    set.Add(cat);
                    set.Add($"{cat} - {sub}");
                }
                _knownLabels = set;
            }
            return _knownLabels.Contains(label);
        }
    }
}
