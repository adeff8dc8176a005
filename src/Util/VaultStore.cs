using System.Text.Json;
using System.Text.Json.Serialization;

namespace obleTor.Util;

/// <summary>A note (title and secret) or a file held in a vault.</summary>
public class VaultItem
{
    [JsonIgnore] public string Id { get; set; } = "";
    public bool IsNote { get; set; }
    public string Name { get; set; } = "";
    public string? Secret { get; set; }
}

/// <summary>
/// The items of a vault, in the "items" folder of its Folder, all encrypted with the vault's
/// master key (VMK): per item a record &lt;id&gt;.meta (kind, name and a note's secret) and, for a
/// file, its content &lt;id&gt;.data.
/// </summary>
public static class VaultStore
{
    /// <summary>Where opened files are decrypted to; shredded at every start.</summary>
    public static string StagingFolder => Path.Combine(Path.GetTempPath(), "obleTor", "VaultStaging");

    private static string ItemPath(string vaultFolder, string id, string extension) =>
        Path.Combine(vaultFolder, "items", id + extension);

    /// <summary>The items whose records decrypt with the key, by name.</summary>
    public static List<VaultItem> List(string vaultFolder, byte[] vmk)
    {
        var items = new List<VaultItem>();
        foreach (var meta in Directory.EnumerateFiles(Path.Combine(vaultFolder, "items"), "*.meta"))
        {
            byte[]? record = VaultCryptoService.Decrypt(File.ReadAllBytes(meta), vmk);
            if (record == null) continue;
            var item = JsonSerializer.Deserialize<VaultItem>(record)!;
            item.Id = Path.GetFileNameWithoutExtension(meta);
            items.Add(item);
        }
        return items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void WriteRecord(string vaultFolder, byte[] vmk, VaultItem item) =>
        File.WriteAllBytes(ItemPath(vaultFolder, item.Id, ".meta"),
            VaultCryptoService.Encrypt(JsonSerializer.SerializeToUtf8Bytes(item), vmk));

    public static void AddNote(string vaultFolder, byte[] vmk, string title, string secret) =>
        WriteRecord(vaultFolder, vmk, new VaultItem { Id = Guid.NewGuid().ToString("N"), IsNote = true, Name = title, Secret = secret });

    /// <summary>Encrypts the file into the vault, then shreds the original.</summary>
    public static void AddFile(string vaultFolder, byte[] vmk, string path)
    {
        var item = new VaultItem { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileName(path) };
        VaultCryptoService.EncryptFileToBlob(path, ItemPath(vaultFolder, item.Id, ".data"), vmk);
        WriteRecord(vaultFolder, vmk, item);
        SecureDelete.ShredFile(path);
    }

    /// <summary>Decrypts a file item into the folder under its name and gives its path.</summary>
    public static string DecryptFile(string vaultFolder, byte[] vmk, VaultItem item, string folder)
    {
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, item.Name);
        VaultCryptoService.DecryptBlobToFile(ItemPath(vaultFolder, item.Id, ".data"), target, vmk);
        return target;
    }

    public static void Delete(string vaultFolder, VaultItem item)
    {
        SecureDelete.ShredFile(ItemPath(vaultFolder, item.Id, ".data"));
        SecureDelete.ShredFile(ItemPath(vaultFolder, item.Id, ".meta"));
    }

    /// <summary>
    /// Decrypts every item into the destination folder: a file under its name, a note as
    /// "title.txt" holding its secret; a name already there gets a number.
    /// </summary>
    public static void ExtractAll(string vaultFolder, byte[] vmk, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var item in List(vaultFolder, vmk))
        {
            string target = InstanceController.MakeCollisionFreeDestination(
                Path.Combine(destination, InstanceController.SanitizeFileName(item.IsNote ? item.Name + ".txt" : item.Name)), false);
            if (item.IsNote) File.WriteAllText(target, item.Secret);
            else VaultCryptoService.DecryptBlobToFile(ItemPath(vaultFolder, item.Id, ".data"), target, vmk);
        }
    }
}
