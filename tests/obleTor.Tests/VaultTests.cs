/*
 * Tests VaultCryptoService's password unlock and the encrypted item files that VaultStore keeps in
 * a vault folder's items subfolder. NewVault makes a temporary vault folder containing that
 * subfolder. NewFile writes a plaintext source file into its own temporary folder. Flip toggles
 * the lowest bit of the middle byte to simulate corruption. Vault creation uses the low Iterations
 * count of 1000.
 */
using System.Security.Cryptography;
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

public class VaultTests
{
    private const int Iterations = 1000;

    private static string NewVault()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "items"));
        return folder;
    }

    private static string NewFile(string name, string text)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static void Flip(byte[] bytes) => bytes[bytes.Length / 2] ^= 1;

    [Fact]
    public void AVaultUnlocksWithItsPasswordOnly()
    {
        var (vmk, salt, iterations, wrappedKey) = VaultCryptoService.CreateVault("correct horse", Iterations);

        // The vault master key comes back with the exact password; a single letter in the wrong
        // case gives null rather than an exception.
        Assert.Equal(vmk, VaultCryptoService.UnlockVault("correct horse", salt, wrappedKey, iterations));
        Assert.Null(VaultCryptoService.UnlockVault("correct horsE", salt, wrappedKey, iterations));
        Flip(wrappedKey);
        // A flipped bit in the wrapped key also gives null, so corruption is detected instead of
        // yielding a wrong key.
        Assert.Null(VaultCryptoService.UnlockVault("correct horse", salt, wrappedKey, iterations));
    }

    [Fact]
    public void ANoteAndAFileComeBackEqualAfterLockAndUnlock()
    {
        string vault = NewVault();
        string file = NewFile("report.txt", "file content");
        var (vmk, salt, iterations, wrappedKey) = VaultCryptoService.CreateVault("pw12345678", Iterations);
        VaultStore.AddNote(vault, vmk, "Bank", "1234");
        VaultStore.AddFile(vault, vmk, file);
        // The original key is zeroed and a new one is unlocked from the password, so the items
        // below must decrypt with the recovered key.
        VaultCryptoService.ZeroKey(vmk);

        byte[] key = VaultCryptoService.UnlockVault("pw12345678", salt, wrappedKey, iterations);
        var items = VaultStore.List(vault, key);

        // AddFile removes the plaintext source once it has been stored in the vault.
        Assert.False(File.Exists(file));
        // A note is listed with IsNote true and its secret decrypted; a file is listed by name
        // with a null secret until DecryptFile writes it out.
        Assert.Equal(new[] { ("Bank", true, "1234"), ("report.txt", false, (string?)null) },
            items.Select(i => (i.Name, i.IsNote, i.Secret)));
        string opened = VaultStore.DecryptFile(vault, key, items[1], Path.Combine(vault, "staging"));
        Assert.Equal("file content", File.ReadAllText(opened));
        // No file under items contains the plaintext, so the content is stored encrypted.
        Assert.DoesNotContain("file content", string.Concat(Directory.GetFiles(Path.Combine(vault, "items")).Select(File.ReadAllText)));
    }

    [Fact]
    public void ATamperedItemDoesNotDecrypt()
    {
        string vault = NewVault();
        byte[] vmk = VaultCryptoService.GenerateVmk();
        VaultStore.AddFile(vault, vmk, NewFile("a.txt", "secret data"));
        VaultStore.AddNote(vault, vmk, "note", "secret");
        var file = VaultStore.List(vault, vmk).Single(i => !i.IsNote);
        string items = Path.Combine(vault, "items");

        string data = Path.Combine(items, file.Id + ".data");
        byte[] bytes = File.ReadAllBytes(data);
        Flip(bytes);
        File.WriteAllBytes(data, bytes);
        // Decrypting tampered data throws CryptographicException and leaves no partial file at the
        // destination.
        Assert.Throws<CryptographicException>(() => VaultStore.DecryptFile(vault, vmk, file, Path.Combine(vault, "out")));
        Assert.False(File.Exists(Path.Combine(vault, "out", "a.txt")));

        // The other .meta file belongs to the note; it is found as the one whose name lacks the
        // file's id.
        string meta = Directory.GetFiles(items, "*.meta").Single(m => !m.Contains(file.Id));
        bytes = File.ReadAllBytes(meta);
        Flip(bytes);
        File.WriteAllBytes(meta, bytes);
        // Damaged note metadata drops that note from the listing without failing the whole list;
        // the intact file still appears.
        Assert.Equal(new[] { "a.txt" }, VaultStore.List(vault, vmk).Select(i => i.Name));
        // A different key decrypts no metadata, so every item is skipped and the list is empty.
        Assert.Empty(VaultStore.List(vault, VaultCryptoService.GenerateVmk()));
    }

    [Fact]
    public void ExtractWritesEveryItemAndDeleteRemovesOne()
    {
        string vault = NewVault();
        byte[] vmk = VaultCryptoService.GenerateVmk();
        VaultStore.AddNote(vault, vmk, "a/b", "first");
        VaultStore.AddNote(vault, vmk, "a/b", "second");
        VaultStore.AddFile(vault, vmk, NewFile("doc.txt", "doc"));
        string target = Path.Combine(vault, "extracted");

        VaultStore.ExtractAll(vault, vmk, target);

        // Notes are written as <name>.txt with '/' replaced by '_', and a second note with the
        // same name gets ' (1)'.
        Assert.Equal(new[] { "a_b (1).txt", "a_b.txt", "doc.txt" }, Directory.GetFiles(target).Select(Path.GetFileName).Order());
        // Which note gets the suffix is left open; the test only checks that both contents are
        // there.
        Assert.Equal(new[] { "first", "second" }, Directory.GetFiles(target, "a_b*").Select(File.ReadAllText).Order());
        Assert.Equal("doc", File.ReadAllText(Path.Combine(target, "doc.txt")));

        VaultStore.Delete(vault, VaultStore.List(vault, vmk).Single(i => !i.IsNote));
        Assert.Equal(2, VaultStore.List(vault, vmk).Count);
        // Two notes remain with one file each, so deleting the file item removed both its .meta
        // and its .data.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(vault, "items")).Length);
    }
}
