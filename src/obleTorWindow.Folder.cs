/*
 * Lists Instance.Folder into _items through FolderListing, gives each entry its shell icon and
 * shows the search-filtered result in FileListBox. A FileSystemWatcher restarts a 300 ms timer, so
 * a burst of changes gives one reload. _folderMode is true only while a real folder is shown; the
 * timer, refresh, delete, rename and typed-search relays all check it. Without a folder the frame
 * shows a prompt and takes a dropped or picked folder, which AssignFolder saves to the instance
 * before ShowContent runs again.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using obleTor.Core;
using obleTor.Models;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Folder frames: the entries of Instance.Folder with their shell icons, opened on double-click,
/// renamed in place, sent to the Recycle Bin on Delete, filtered as the user types and reloaded when
/// the folder changes. A frame whose Folder is "empty" (or gone) takes a dropped or picked folder.
/// </summary>
public partial class obleTorWindow
{
    /// <summary>
    /// Every entry of the last listing; ApplySearch derives the shown list from it and _search, so
    /// filtering never removes entries from here.
    /// </summary>
    private List<FileItem> _items = new();
    private string _search = "";
    private bool _folderMode;
    private FileSystemWatcher? _watcher;
    private DispatcherTimer? _reloadTimer;

    private void ShowFolderContent()
    {
        // A folder that no longer exists is handled like "empty", so a moved or deleted folder
        // turns the frame back into a drop target.
        if (Instance.Folder == "empty" || !Directory.Exists(Instance.Folder))
        {
            _folderMode = false;
            ShowPrompt(Lang.obleTor_DropaFileOrFolder, Lang.TitleBarContextMenu_OpenFolder, PickFolder);
            Drop -= OnEmptyFrameDrop;
            Drop += OnEmptyFrameDrop;
            return;
        }

        _folderMode = true;
        Drop -= OnEmptyFrameDrop;
        FileListBox.ItemTemplate = (DataTemplate)FindResource(Instance.ShowInGrid ? "GridItemTemplate" : "ListItemTemplate");
        // ClearValue removes a grid panel set by an earlier show and falls back to the list's
        // default panel.
        if (Instance.ShowInGrid) FileListBox.ItemsPanel = (ItemsPanelTemplate)FindResource("GridItemsPanel");
        else FileListBox.ClearValue(ItemsControl.ItemsPanelProperty);
        ReloadItems();
        WatchFolder();
        if (Instance.IsShortcutsOnly) ShowContainerContent();
        Closed -= DisposeWatcher;
        Closed += DisposeWatcher;
    }

    private void DisposeWatcher(object? sender, EventArgs e) => _watcher?.Dispose();

    private void ReloadItems()
    {
        // A listing failure leaves an empty list, so the frame still draws.
        try { _items = FolderListing.Load(Instance); }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"Listing {Instance.Folder} failed: {ex.Message}");
            _items = new List<FileItem>();
        }
        foreach (var item in _items)
            item.Thumbnail = ShellIcon(item.FullPath, Instance.ShowShortcutArrow);
        if (Instance.IsShortcutsOnly) NameContainedItems();
        ApplySearch();
    }

    private void ApplySearch()
    {
        var shown = FolderListing.Filter(_items, _search);
        FileListBox.ItemsSource = shown;
        SearchTextBlock.Text = _search;
        SearchBorder.Visibility = _search.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only an empty container swaps in the prompt; the test is on _items, so a search that
        // matches nothing still shows the empty list.
        if (_items.Count == 0 && Instance.IsShortcutsOnly)
        {
            ShowPrompt(Lang.obleTor_DropaFileOrFolder_Container);
            return;
        }
        PromptPanel.Visibility = Visibility.Collapsed;
        FileListBox.Visibility = Visibility.Visible;
    }

    private void WatchFolder()
    {
        _watcher?.Dispose();
        _reloadTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            (_, _) => { _reloadTimer!.Stop(); if (_folderMode) ReloadItems(); }, Dispatcher);
        // The DispatcherTimer constructor above starts the timer, so it is stopped until a change
        // arrives; this also drops a reload still pending from the old watcher.
        _reloadTimer.Stop();
        // A folder that cannot be watched is only logged; the listing stays but no longer reloads
        // by itself.
        try
        {
            _watcher = new FileSystemWatcher(Instance.Folder) { IncludeSubdirectories = false };
            // Watcher events come from other threads; each restarts the timer on the UI thread, so
            // ten changes within 300 ms give one reload 300 ms after the last.
            FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(() => { _reloadTimer.Stop(); _reloadTimer.Start(); });
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            _watcher.Changed += changed;
            // Renamed has its own delegate type, so the shared handler is wrapped.
            _watcher.Renamed += (s, e) => changed(s, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) { CrashLogger.LogDebug($"Watching {Instance.Folder} failed: {ex.Message}"); }
    }

    private static ImageSource? ShellIcon(string path, bool withLinkOverlay)
    {
        var info = new Interop.SHFILEINFO();
        uint flags = Interop.SHGFI_ICON | Interop.SHGFI_LARGEICON | (withLinkOverlay ? Interop.SHGFI_LINKOVERLAY : 0);
        Interop.SHGetFileInfo(path, 0, ref info, (uint)System.Runtime.InteropServices.Marshal.SizeOf(info), flags);
        // Without an icon handle the entry gets the folder or file placeholder, by what exists at
        // the path.
        if (info.hIcon == IntPtr.Zero)
            return Directory.Exists(path) ? PlaceholderIcons.FolderIcon : PlaceholderIcons.FileIcon;
        try
        {
            // The icon is copied into a frozen bitmap usable from any thread, and the handle is
            // destroyed in finally whether or not the copy succeeds.
            var source = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally { Interop.DestroyIcon(info.hIcon); }
    }

    private void FileListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileListBox.SelectedItem is not FileItem item) return;
        OpenWithShell(item.FullPath);
        FileOpenLog.Record(item.FullPath);
    }

    // ----------------------------------------------------------
    // An empty frame becomes a folder frame
    // ----------------------------------------------------------

    private void PickFolder()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true)
            AssignFolder(dialog.FolderName);
    }

    private void OnEmptyFrameDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths && Directory.Exists(paths[0]))
            AssignFolder(paths[0]);
    }

    /// <summary>The frame takes the folder's name as its key name and shows the folder.</summary>
    private void AssignFolder(string folderPath)
    {
        string oldKey = Instance.Name;
        // Trailing separators are cut, so "C:\Work\" gives the name "Work"; a root such as "C:\"
        // has no file name and "C:" itself becomes the base name.
        string normalizedPath = folderPath.TrimEnd('\\', '/');
        string baseName = Path.GetFileName(normalizedPath);
        if (string.IsNullOrEmpty(baseName)) baseName = normalizedPath;

        Instance.Name = Controller.UniqueInstanceName(baseName);
        Instance.Folder = normalizedPath;
        Instance.TitleText = null;
        Instance.IsFolderMissing = false;
        Controller.WriteOverInstanceToKey(Instance, oldKey);
        UpdateTitle();
        ShowContent();
    }

    // ----------------------------------------------------------
    // Keyboard (through KeyboardRelayWindow)
    // ----------------------------------------------------------

    public void RefreshFrameContents()
    {
        if (_folderMode) ReloadItems();
        else ShowContent();
    }

    public void PerformDeleteSelectedItems()
    {
        if (!_folderMode) return;
        // A copy of the selection is walked, so the set of items stays fixed while files are
        // removed.
        foreach (var item in FileListBox.SelectedItems.Cast<FileItem>().ToList())
        {
            // A container item's original goes to the Recycle Bin first; the entry itself follows.
            if (Instance.IsShortcutsOnly) InstanceController.DeleteContainedItemOriginal(Instance.Folder, item.Name);
            // Each item goes to the Recycle Bin on its own; a failure is logged and the remaining
            // items are still deleted.
            try
            {
                if (item.IsFolder)
                    FileSystem.DeleteDirectory(item.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    FileSystem.DeleteFile(item.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex) { CrashLogger.LogDebug($"Delete of {item.FullPath} failed: {ex.Message}"); }
        }
        ReloadItems();
    }

    public void BeginRenameForCurrentSelection()
    {
        if (!_folderMode || FileListBox.SelectedItem is not FileItem item) return;
        if (FileListBox.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container) return;
        // A contained link is renamed through its hidden original; other entries fall through to
        // the plain rename below.
        if (Instance.IsShortcutsOnly && BeginContainedRename(item, container)) return;

        RenameOverlayWindow.Show(this, ScreenBoundsOf(container), item.DisplayName, newName =>
        {
            if (string.IsNullOrWhiteSpace(newName) || newName == item.DisplayName) return;
            // A hidden extension stays on the file.
            if (item.DisplayName != item.Name && !item.IsFolder) newName += Path.GetExtension(item.Name);
            // For a file shown without its extension, "report.txt" displayed as "report" and
            // renamed "notes" becomes "notes.txt", moved within the same folder.
            string target = Path.Combine(Path.GetDirectoryName(item.FullPath)!, newName.Trim());
            try
            {
                // A failed move, such as a name already taken, is logged and the reload shows the
                // entry unchanged.
                if (item.IsFolder) Directory.Move(item.FullPath, target);
                else File.Move(item.FullPath, target);
            }
            catch (Exception ex) { CrashLogger.LogDebug($"Rename of {item.FullPath} failed: {ex.Message}"); }
            ReloadItems();
        });
    }

    public void RelaySearchTextInput(string text)
    {
        if (!_folderMode) return;
        _search += text;
        ApplySearch();
    }

    public void RelaySearchBackspace()
    {
        if (!_folderMode || _search.Length == 0) return;
        // Backspace drops the last character; the guard above keeps the range from running on "".
        _search = _search[..^1];
        ApplySearch();
    }

    public void RelaySearchEscape()
    {
        if (!_folderMode || _search.Length == 0) return;
        _search = "";
        ApplySearch();
    }
}
