using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using obleTor.Models;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Container frames (Instance.IsShortcutsOnly) use the folder view of their folder: its links show
/// their targets' names and icons and open the target on double-click. A drop hides desktop items
/// into the frame through InstanceController.ContainerItemIntoFrame, and each item's menu puts it
/// back on the desktop, renames it or deletes it together with its original.
/// </summary>
public partial class obleTorWindow
{
    private const uint SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000;

    [DllImport("shell32.dll")]
    private static extern IntPtr ILCombine(IntPtr pidl1, IntPtr pidl2);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetNameFromIDList(IntPtr pidl, uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string name);

    private void ShowContainerContent()
    {
        Drop -= OnContainerDrop;
        Drop += OnContainerDrop;
        FileListBox.ContextMenu ??= new ContextMenu();
        FileListBox.ContextMenuOpening -= BuildContainerItemMenu;
        FileListBox.ContextMenuOpening += BuildContainerItemMenu;
    }

    private string[] ReadContainedMetaLines()
    {
        string metaPath = Path.Combine(Instance.Folder, InstanceController.DesktopMetaFileName);
        return File.Exists(metaPath) ? File.ReadAllLines(metaPath) : Array.Empty<string>();
    }

    /// <summary>The meta-file line of a link, or null for an entry the container does not track.</summary>
    private string? ContainedMetaLine(string lnkFileName, string[]? metaLines = null) =>
        (metaLines ?? ReadContainedMetaLines()).FirstOrDefault(l => l.EndsWith("|" + lnkFileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The hidden desktop file or folder a link stands for (HIDDEN-FILE and HIDDEN-DIR lines), else null.</summary>
    private string? ContainedOriginal(string lnkFileName, string[]? metaLines = null) =>
        ContainedMetaLine(lnkFileName, metaLines) is { } line && line.StartsWith("HIDDEN-", StringComparison.Ordinal)
            ? line.Substring(line.IndexOf(':') + 1).Split('|')[0]
            : null;

    /// <summary>Links to hidden desktop items show the item's own name, which a rename keeps in step.</summary>
    private void NameContainedItems()
    {
        string[] metaLines = ReadContainedMetaLines();
        foreach (var item in _items)
        {
            if (ContainedOriginal(item.Name, metaLines) is not { } original) continue;
            item.DisplayName = Instance.ShowFileExtension || Directory.Exists(original)
                ? Path.GetFileName(original)
                : Path.GetFileNameWithoutExtension(original);
        }
    }

    private void OnContainerDrop(object sender, DragEventArgs e)
    {
        // Reported as a link, so the drag source neither moves nor deletes the items itself.
        e.Effects = DragDropEffects.Link;
        string[] items = e.Data.GetData(DataFormats.FileDrop) as string[] ?? ShellItemNames(e.Data);
        foreach (string item in items)
        {
            try { InstanceController.ContainerItemIntoFrame(Instance.Folder, item); }
            catch (Exception ex) { CrashLogger.LogDebug($"Containing {item} failed: {ex.Message}"); }
        }
        ReloadItems();
    }

    /// <summary>
    /// Parsing names of the items of a "Shell IDList Array" drop, such as "::{20D04FE0-…}" for This
    /// PC dragged from the desktop: each child ID list is joined to the parent's and named.
    /// </summary>
    private static string[] ShellItemNames(IDataObject data)
    {
        if (data.GetData("Shell IDList Array") is not MemoryStream stream) return Array.Empty<string>();
        byte[] cida = stream.ToArray();
        var names = new List<string>();
        var handle = GCHandle.Alloc(cida, GCHandleType.Pinned);
        try
        {
            IntPtr start = handle.AddrOfPinnedObject();
            IntPtr parent = start + BitConverter.ToInt32(cida, 4);
            for (int i = 1; i <= BitConverter.ToInt32(cida, 0); i++)
            {
                IntPtr pidl = ILCombine(parent, start + BitConverter.ToInt32(cida, 4 + 4 * i));
                if (SHGetNameFromIDList(pidl, SIGDN_DESKTOPABSOLUTEPARSING, out string name) == 0) names.Add(name);
                Interop.CoTaskMemFree(pidl);
            }
        }
        finally { handle.Free(); }
        return names.ToArray();
    }

    private void BuildContainerItemMenu(object sender, ContextMenuEventArgs e)
    {
        var menu = FileListBox.ContextMenu;
        menu.Items.Clear();
        if (FileListBox.SelectedItem is not FileItem item)
        {
            e.Handled = true;
            return;
        }
        // Only tracked items have a desktop place to go back to; an untracked entry is the item itself.
        if (ContainedMetaLine(item.Name) != null)
            AddMenuItem(menu, Lang.ContainerContextMenu_PutBack, PutBackSelectedItems);
        AddMenuItem(menu, Lang.TitleBarContextMenu_Rename, BeginRenameForCurrentSelection);
        AddMenuItem(menu, Lang.PinboardContextMenu_Delete, PerformDeleteSelectedItems);
    }

    private void PutBackSelectedItems()
    {
        foreach (var item in FileListBox.SelectedItems.Cast<FileItem>().ToList())
            if (ContainedMetaLine(item.Name) != null)
                InstanceController.UncontainSingleItem(Instance.Folder, item.Name);
        ReloadItems();
    }

    /// <summary>
    /// Renames the hidden desktop item a link stands for, with its link and meta line
    /// (RenameDesktopItem). The box holds the item's whole name, as the new name replaces it whole.
    /// False for other entries, which are renamed as in a folder frame.
    /// </summary>
    private bool BeginContainedRename(FileItem item, FrameworkElement container)
    {
        if (ContainedOriginal(item.Name) is not { } original) return false;
        string oldName = Path.GetFileName(original);
        RenameOverlayWindow.Show(this, ScreenBoundsOf(container), oldName, newName =>
        {
            if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == oldName) return;
            InstanceController.RenameDesktopItem(Instance.Folder, item.Name, newName.Trim(), out _);
            ReloadItems();
        });
        return true;
    }
}
