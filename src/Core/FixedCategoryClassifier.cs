/*
 * Supplies a fixed list of overlapping Main/Sub category pairs and turns each pair into an
 * embedding vector keyed by its "Main - Sub" label. GetPrototypes first tries a JSON cache in the
 * user's application data folder. It accepts that cache only when the stored hash equals CacheKey,
 * a SHA-256 over the model path value and every label in order. Otherwise it embeds each distinct
 * pair through DesktopOrganizerAi.EmbedDocument and rewrites the cache. Cache read and write
 * failures are logged rather than thrown, so a broken or unwritable cache costs only a
 * recomputation.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LLama;

namespace obleTor.Core;

/// <summary>
/// Curated overlap-style taxonomy for desktop organization.
/// Categories intentionally overlap.
/// </summary>
public static class FixedCategoryClassifier
{
    /// <summary>
    /// Per-user location of the embedding cache; its parent folder may not exist yet, which is why
    /// the save path creates it before writing.
    /// </summary>
    private static readonly string CacheFile =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", "category_embeddings.json");

    /// <summary>Main:Sub pairs. Each pair is embedded as a "Main - Sub" label.</summary>
    public static readonly (string Main, string Sub)[] Categories = {
        // Documents
        ("Documents", "Personal Documents"), ("Documents", "Work Documents"),
        ("Documents", "Legal Documents"), ("Documents", "Contracts"),
        ("Documents", "Agreements"), ("Documents", "Invoices"),
        ("Documents", "Receipts"), ("Documents", "Reports"),
        ("Documents", "Forms"), ("Documents", "Templates"),
        ("Documents", "Manuals"), ("Documents", "Guides"),
        ("Documents", "Certificates"), ("Documents", "Licenses"),
        ("Documents", "Applications"), ("Documents", "Archives"),
        // Finance
        ("Finance", "Banking"), ("Finance", "Taxes"),
        ("Finance", "Accounting"), ("Finance", "Invoices"),
        ("Finance", "Bills"), ("Finance", "Expenses"),
        ("Finance", "Receipts"), ("Finance", "Investments"),
        ("Finance", "Trading"), ("Finance", "Crypto"),
        ("Finance", "Insurance"), ("Finance", "Payroll"),
        ("Finance", "Budget"), ("Finance", "Financial Reports"),
        // Work
        ("Work", "Projects"), ("Work", "Project Management"),
        ("Work", "Meetings"), ("Work", "Meeting Notes"),
        ("Work", "Tasks"), ("Work", "Schedules"),
        ("Work", "Business Documents"), ("Work", "Business Plans"),
        ("Work", "Customers"), ("Work", "Clients"),
        ("Work", "CRM"), ("Work", "Sales"),
        ("Work", "Marketing"), ("Work", "Human Resources"),
        ("Work", "Career"), ("Work", "Job Applications"),
        ("Work", "Resume"), ("Work", "CV"),
        // Technology
        ("Technology", "Programming"), ("Technology", "Source Code"),
        ("Technology", "Software Development"), ("Technology", "Web Development"),
        ("Technology", "Mobile Development"), ("Technology", "Desktop Development"),
        ("Technology", "APIs"), ("Technology", "Databases"),
        ("Technology", "Scripts"), ("Technology", "Automation"),
        ("Technology", "DevOps"), ("Technology", "Cloud"),
        ("Technology", "Docker"), ("Technology", "Virtual Machines"),
        ("Technology", "Servers"), ("Technology", "Networking"),
        ("Technology", "Cyber Security"), ("Technology", "Encryption"),
        ("Technology", "AI Projects"), ("Technology", "Machine Learning"),
        ("Technology", "Datasets"), ("Technology", "LLM Models"),
        ("Technology", "Prompts"), ("Technology", "Open Source"),
        ("Technology", "GitHub"),
        // Media
        ("Media", "Photos"), ("Media", "Images"),
        ("Media", "Screenshots"), ("Media", "Wallpapers"),
        ("Media", "Graphics"), ("Media", "Illustrations"),
        ("Media", "Logos"), ("Media", "Videos"),
        ("Media", "Movies"), ("Media", "TV Series"),
        ("Media", "Animations"), ("Media", "Audio"),
        ("Media", "Music"), ("Media", "Podcasts"),
        ("Media", "Voice Recordings"),
        // Entertainment
        ("Entertainment", "Games"), ("Entertainment", "Game Saves"),
        ("Entertainment", "Game Mods"), ("Entertainment", "Game Guides"),
        ("Entertainment", "Anime"), ("Entertainment", "Manga"),
        ("Entertainment", "Comics"), ("Entertainment", "Streaming"),
        ("Entertainment", "YouTube Content"), ("Entertainment", "Fan Content"),
        ("Entertainment", "Concerts"),
        // Personal
        ("Personal", "Personal Notes"), ("Personal", "Diary"),
        ("Personal", "Journaling"), ("Personal", "Ideas"),
        ("Personal", "Goals"), ("Personal", "Self Improvement"),
        ("Personal", "Relationships"), ("Personal", "Family"),
        ("Personal", "Family History"), ("Personal", "Genealogy"),
        ("Personal", "Memories"), ("Personal", "Events"),
        ("Personal", "Birthdays"), ("Personal", "Holidays"),
        // Health
        ("Health", "Medical Records"), ("Health", "Health Documents"),
        ("Health", "Prescriptions"), ("Health", "Doctors"),
        ("Health", "Hospitals"), ("Health", "Fitness"),
        ("Health", "Workout Plans"), ("Health", "Gym"),
        ("Health", "Sports Records"), ("Health", "Nutrition"),
        // Sports
        ("Sports", "Football"), ("Sports", "Soccer"),
        ("Sports", "Basketball"), ("Sports", "Tennis"),
        ("Sports", "Golf"), ("Sports", "Baseball"),
        ("Sports", "Hockey"), ("Sports", "Swimming"),
        ("Sports", "Running"), ("Sports", "Cycling"),
        ("Sports", "Martial Arts"), ("Sports", "Boxing"),
        ("Sports", "Skiing"), ("Sports", "Snowboarding"),
        ("Sports", "Surfing"), ("Sports", "Climbing"),
        ("Sports", "Fishing"), ("Sports", "Camping"),
        ("Sports", "Outdoor Activities"),
        // Home
        ("Home", "Home Documents"), ("Home", "Property Documents"),
        ("Home", "Rental Documents"), ("Home", "Real Estate"),
        ("Home", "Furniture"), ("Home", "Interior Design"),
        ("Home", "Decoration"), ("Home", "Garden"),
        ("Home", "Gardening"), ("Home", "Plants"),
        ("Home", "Repairs"), ("Home", "Maintenance"),
        ("Home", "Renovation"), ("Home", "Smart Home"),
        ("Home", "IoT Devices"),
        // Vehicles
        ("Vehicles", "Cars"), ("Vehicles", "Car Documents"),
        ("Vehicles", "Vehicle Registration"), ("Vehicles", "Driver License"),
        ("Vehicles", "Car Insurance"), ("Vehicles", "Maintenance"),
        ("Vehicles", "Repair History"), ("Vehicles", "Fuel Records"),
        ("Vehicles", "Motorcycles"), ("Vehicles", "Bicycles"),
        ("Vehicles", "Vehicle Manuals"), ("Vehicles", "Parts"),
        // Education
        ("Education", "Courses"), ("Education", "Learning Materials"),
        ("Education", "Tutorials"), ("Education", "Books"),
        ("Education", "Ebooks"), ("Education", "Research Papers"),
        ("Education", "Articles"), ("Education", "References"),
        ("Education", "Languages"), ("Education", "English Learning"),
        ("Education", "French Learning"), ("Education", "Turkish Learning"),
        // Creative
        ("Creative", "Writing"), ("Creative", "Stories"),
        ("Creative", "Poetry"), ("Creative", "Novels"),
        ("Creative", "Blogging"), ("Creative", "Drawing"),
        ("Creative", "Painting"), ("Creative", "Crafts"),
        ("Creative", "Woodworking"), ("Creative", "Photography Projects"),
        ("Creative", "Video Projects"), ("Creative", "Music Production"),
        ("Creative", "Recording"),
        // Shopping
        ("Shopping", "Online Orders"), ("Shopping", "Product Research"),
        ("Shopping", "Wish List"), ("Shopping", "Product Reviews"),
        ("Shopping", "Comparisons"), ("Shopping", "Coupons"),
        ("Shopping", "Discounts"), ("Shopping", "Returns"),
        ("Shopping", "Warranties"), ("Shopping", "Subscriptions"),
        ("Shopping", "Memberships"),
        // Travel
        ("Travel", "Travel Plans"), ("Travel", "Flights"),
        ("Travel", "Hotels"), ("Travel", "Reservations"),
        ("Travel", "Tickets"), ("Travel", "Maps"),
        ("Travel", "Road Trips"), ("Travel", "Passport"),
        ("Travel", "Visa Documents"), ("Travel", "Immigration"),
        // Government
        ("Government", "Government Documents"), ("Government", "Identity Documents"),
        ("Government", "Passports"), ("Government", "Visas"),
        ("Government", "Immigration Documents"), ("Government", "Applications"),
        ("Government", "Official Letters"),
        // Security
        ("Security", "Passwords"), ("Security", "Credentials"),
        ("Security", "Private Keys"), ("Security", "Certificates"),
        ("Security", "Secret Files"), ("Security", "Encrypted Files"),
        ("Security", "Privacy Documents"), ("Security", "Security Logs"),
        // System
        ("System", "Software Installers"), ("System", "Applications"),
        ("System", "Drivers"), ("System", "Firmware"),
        ("System", "BIOS"), ("System", "Updates"),
        ("System", "Logs"), ("System", "Crash Reports"),
        ("System", "Backup Files"), ("System", "Temporary Files"),
        ("System", "ISO Files"), ("System", "Disk Images"),
        // Digital
        ("Digital", "Social Media"), ("Digital", "Instagram"),
        ("Digital", "Facebook"), ("Digital", "TikTok"),
        ("Digital", "LinkedIn"), ("Digital", "Online Profiles"),
        ("Digital", "Digital Identity"), ("Digital", "Cloud Storage"),
        ("Digital", "Google Drive"), ("Digital", "Dropbox"),
        ("Digital", "OneDrive"),
        // Unknown
        ("Unknown", "Unsorted"), ("Unknown", "Miscellaneous"),
        ("Unknown", "Duplicate Files"), ("Unknown", "Large Files"),
        ("Unknown", "Old Files"), ("Unknown", "Temporary"),
    };

    /// <summary>
    /// Single source of label text: the same string is the dictionary key and part of the hashed
    /// cache key, so changing the separator renames every key and invalidates the cache. Example:
    /// ("Finance", "Taxes") gives "Finance - Taxes".
    /// </summary>
    private static string PairLabel(string main, string sub) => main + " - " + sub;

    /// <summary>
    /// Serialized shape of the cache file: the hash the vectors were computed under, plus the
    /// label-to-vector map.
    /// </summary>
    private sealed class EmbeddingCacheFile
    {
        /// <summary>
        /// The empty default never equals a 64-character SHA-256 hex string, so a file without a
        /// hash is always rejected.
        /// </summary>
        public string Hash { get; set; } = "";
        public Dictionary<string, float[]> Vectors { get; set; } = new();
    }

    // Returns one embedding per category label. The on-disk cache is reused when its hash
    // matches the current model path and category list; otherwise every label is embedded
    // again and the cache is rewritten.
    internal static Dictionary<string, float[]> GetPrototypes(LLamaEmbedder embedder)
    {
        // Computed once before the cache check, so the same key is both compared against the file
        // and written back alongside fresh vectors.
        var currentHash = CacheKey();
        if (File.Exists(CacheFile))
        {
            try
            {
                var json = File.ReadAllText(CacheFile);
                var cache = JsonSerializer.Deserialize<EmbeddingCacheFile>(json);
                // Only the hash and a non-empty map are checked. A null Vectors value in the JSON
                // throws here, and the catch turns that into a recompute.
                if (cache?.Hash == currentHash && cache.Vectors.Count > 0)
                {
                    Log($"Using cached category embeddings ({cache.Vectors.Count} labels).");
                    // Copied into a case-insensitive dictionary because the deserialized one
                    // compares keys case-sensitively. If two stored keys differ only in case, this
                    // constructor throws and the catch falls back to recomputing.
                    return new Dictionary<string, float[]>(cache.Vectors, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                // Any read, parse or copy failure becomes a log line, and execution continues to
                // the fresh embedding path below.
                Log("Category cache read failed, recomputing: " + ex.Message);
            }
        }

        Log("Computing category embeddings (no valid cache)...");
        // Same comparer as the cached path, so lookups behave identically whichever way the result
        // was produced.
        var vectors = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        // Distinct removes exact repeated pairs so each is embedded once. Pairs sharing a Sub
        // under different Mains, such as Invoices under Documents and Finance, yield different
        // labels and are both embedded.
        foreach (var (main, sub) in Categories.Distinct())
        {
            var label = PairLabel(main, sub);
            // One embedding call per label, in list order; if two labels differ only by case, the
            // later one overwrites the earlier entry.
            vectors[label] = DesktopOrganizerAi.EmbedDocument(embedder, label);
        }

        try
        {
            // GetDirectoryName returns the folder part of this full file path, hence the
            // null-forgiving operator; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            var save = new EmbeddingCacheFile { Hash = currentHash, Vectors = vectors };
            // If serialization or writing fails, the computed vectors are still returned, and the
            // next call recomputes because no valid cache exists.
            File.WriteAllText(CacheFile,
                JsonSerializer.Serialize(save));
        }
        catch (Exception ex) { Log("Category cache write failed (non-fatal): " + ex.Message); }

        // Returned whether or not the save succeeded.
        return vectors;
    }

    // Hash of the embedding model path and the full category list; any change to either
    // invalidates the cached embeddings.
    private static string CacheKey()
    {
        using var sha256 = SHA256.Create();
        // Uses the full, undeduplicated list in declaration order, so reordering, adding or
        // repeating a pair changes the hash even when the set of distinct labels stays the same.
        var labelsJoined = string.Join("\n",
            Categories.Select(static c => PairLabel(c.Main, c.Sub)));
        // The model path value and the fixed text between it and the labels are hashed too, so
        // pointing at another model or editing that text also forces re-embedding.
        var embedSpec = DockAiModel.EmbeddingModelPath
                        + "\ntask: classification | query: \n" + labelsJoined;
        // Uppercase hex of the 32-byte digest, 64 characters, stored as the cache's Hash.
        return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(embedSpec)));
    }

    private static void Log(string message)
    {
        // Appends a local-time-stamped line to a log file in the temp folder. Every exception is
        // swallowed so logging cannot interrupt embedding or cache handling.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "obletor_organize_ai.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n"); } catch { }
    }
}
