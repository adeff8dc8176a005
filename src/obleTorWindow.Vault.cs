/*
 * Runs the vault frame from two pieces of state: Instance.VaultWrappedKey, which is set once a
 * vault has been set up, and _vaultKey, which is held only while the vault is unlocked.
 * ShowVaultContent uses them to pick the setup prompt, the unlock prompt or the item list. Each
 * action that changes the vault or its lock ends by calling ShowContent, so the frame redraws
 * through that same choice. The key comes from the setup or unlock dialog and is passed to every
 * VaultStore list, add and decrypt call. LockVault zeroes it and drops it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Vault frames: set up with a password, then locked until unlocked with it. Unlocked, the frame
/// lists its notes and files, takes new notes and dropped files (encrypted into the vault folder,
/// the originals shredded), shows a note, opens a file decrypted into the staging folder, and
/// locks again on Lock now or when it closes.
/// </summary>
public partial class obleTorWindow
{
    /// <summary>The vault's master key while unlocked.</summary>
    private byte[]? _vaultKey;

    partial void ShowVaultContent()
    {
        // Each handler is removed before it is added, so there is one subscription each.
        // ShowVaultContent runs again after every ShowContent, and without the removal each redraw
        // would add another handler, so one drop would add its files several times.
        Drop -= OnVaultDrop;
        Drop += OnVaultDrop;
        Closed -= OnVaultClosed;
        Closed += OnVaultClosed;

        // Setup is offered only when no wrapped key has been saved. Once one exists, a missing
        // in-memory key means the vault is locked.
        if (Instance.VaultWrappedKey == null) ShowPrompt(Lang.obleTor_VaultSetupPrompt, Lang.obleTor_VaultSetupButton, SetUpVault);
        else if (_vaultKey == null) ShowPrompt(Lang.obleTor_VaultLockedPrompt, Lang.obleTor_VaultUnlockButton, UnlockVault);
        else ShowVaultItems();
    }

    private void SetUpVault()
    {
        var dialog = new VaultSetupDialog { Owner = this };
        // A cancelled dialog leaves both the Instance and the lock state unchanged.
        if (dialog.ShowDialog() != true) return;
        // Salt, wrapped key and iteration count are stored on the Instance and written through the
        // controller. The unwrapped key goes only into _vaultKey.
        Instance.VaultSalt = Convert.ToBase64String(dialog.Salt);
        Instance.VaultWrappedKey = Convert.ToBase64String(dialog.WrappedKey);
        Instance.VaultIterations = dialog.Iterations;
        Controller.WriteInstanceToKey(Instance);
        _vaultKey = dialog.Vmk;
        ShowContent();
    }

    private void UnlockVault()
    {
        var dialog = new VaultUnlockDialog(Instance) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // A cancelled unlock returns above and leaves _vaultKey null, which RemoveVaultFrame
        // relies on to stop.
        _vaultKey = dialog.UnwrappedVmk;
        ShowContent();
    }

    private void LockVault()
    {
        // The key bytes are cleared before the reference is dropped, so the array is not left
        // holding the key until collection.
        VaultCryptoService.ZeroKey(_vaultKey);
        _vaultKey = null;
    }

    /// <summary>
    /// Closing the window locks the vault, so a reopened frame starts at the unlock prompt.
    /// </summary>
    private void OnVaultClosed(object? sender, EventArgs e) => LockVault();

    private void ShowVaultItems()
    {
        // _vaultKey is set here, because ShowVaultContent reaches ShowVaultItems only when it is
        // not null.
        var items = VaultStore.List(Instance.Folder, _vaultKey!);
        var addNote = new Button { Content = Lang.obleTor_VaultAddNoteButton, Margin = new Thickness(0, 0, 4, 0) };
        addNote.Click += (_, _) => AddVaultNote();
        var lockNow = new Button { Content = Lang.obleTor_VaultLockNowButton };
        // Locking and then calling ShowContent sends the frame back to the unlock prompt.
        lockNow.Click += (_, _) => { LockVault(); ShowContent(); };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6), Children = { addNote, lockNow } };
        DockPanel.SetDock(toolbar, Dock.Top);

        // The empty-vault message is the default body. It is replaced by the list only when there
        // is at least one item.
        UIElement body = new TextBlock { Text = Lang.obleTor_VaultEmptyPrompt, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12) };
        if (items.Count > 0)
        {
            var list = new ListBox { ItemsSource = items, DisplayMemberPath = nameof(VaultItem.Name), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            // A double-click that leaves no item selected does nothing.
            list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is VaultItem item) OpenVaultItem(item); };
            body = list;
        }
        ShowKindContent(new DockPanel { Children = { toolbar, body } });
    }

    private void AddVaultNote()
    {
        var dialog = new VaultNoteDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        VaultStore.AddNote(Instance.Folder, _vaultKey!, dialog.NoteTitle, dialog.NoteSecret);
        ShowContent();
    }

    private void OpenVaultItem(VaultItem item)
    {
        if (item.IsNote)
        {
            // A null Secret is shown as empty text. The note is deleted only when the dialog
            // returns true and reports Deleted; any other close keeps it.
            var dialog = new VaultNoteDialog(item.Name, item.Secret ?? "") { Owner = this };
            if (dialog.ShowDialog() != true || !dialog.Deleted) return;
            VaultStore.Delete(Instance.Folder, item);
            ShowContent();
            return;
        }
        // Each open decrypts into a new staging subfolder named by a fresh GUID in 32-digit form,
        // so opening the same item twice does not overwrite the first copy. A failure is logged
        // and nothing opens.
        try { OpenWithShell(VaultStore.DecryptFile(Instance.Folder, _vaultKey!, item, Path.Combine(VaultStore.StagingFolder, Guid.NewGuid().ToString("N")))); }
        catch (Exception ex) { CrashLogger.LogDebug($"Opening vault item {item.Id} failed: {ex.Message}"); }
    }

    private void OnVaultDrop(object sender, DragEventArgs e)
    {
        // Drops are ignored while the vault is locked or when the data is not a file list.
        if (_vaultKey == null || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Only existing files are added, so dropped folders are skipped. Each file has its own
        // try, so one failure does not stop the others.
        foreach (var path in paths.Where(File.Exists))
        {
            try { VaultStore.AddFile(Instance.Folder, _vaultKey, path); }
            catch (Exception ex) { CrashLogger.LogDebug($"Adding {path} to the vault failed: {ex.Message}"); }
        }
        ShowContent();
    }

    /// <summary>Deletes the vault and its frame, after decrypting every item to a Desktop folder when asked.</summary>
    async partial void RemoveVaultFrame()
    {
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = Lang.TitleBarContextMenu_RemoveMessageBox_Title_Vault,
            Content = Lang.TitleBarContextMenu_RemoveMessageBox_Content_Vault,
            PrimaryButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_Yes_Vault,
            SecondaryButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_ExtractAndDelete_Vault,
            CloseButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_No_Vault,
        };
        var result = await box.ShowDialogAsync();
        // Only Primary (delete) and Secondary (extract, then delete) go on. Closing the box
        // cancels.
        if (result is not (Wpf.Ui.Controls.MessageBoxResult.Primary or Wpf.Ui.Controls.MessageBoxResult.Secondary)) return;
        if (result == Wpf.Ui.Controls.MessageBoxResult.Secondary && Instance.VaultWrappedKey != null)
        {
            // A locked vault is first unlocked through the usual dialog. If that is cancelled, the
            // key stays null and the removal stops.
            if (_vaultKey == null) UnlockVault();
            if (_vaultKey == null) return;
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            try
            {
                // The target is a Desktop folder named after the sanitized frame title and made
                // collision free. A failed extraction returns before the shredding, so the vault
                // stays on disk.
                VaultStore.ExtractAll(Instance.Folder, _vaultKey, InstanceController.MakeCollisionFreeDestination(
                    Path.Combine(desktop, InstanceController.SanitizeFileName(TitleTextBlock.Text)), true));
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"Extracting vault {Instance.Folder} failed: {ex.Message}");
                return;
            }
        }

        // The frame is removed first. A failure while shredding is only logged, because the frame
        // is already gone by then.
        RemoveFrame();
        try { SecureDelete.ShredDirectory(Instance.Folder); }
        catch (Exception ex) { CrashLogger.LogDebug($"Deleting vault {Instance.Folder} failed: {ex.Message}"); }
    }
}
