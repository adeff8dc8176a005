using System.Text.RegularExpressions;
using obleTor.Models;

namespace obleTor.Core;

/// <summary>
/// What a folder or container frame lists: the entries of Instance.Folder, without the container
/// meta file, hidden entries only when ShowHiddenFiles is on, narrowed by FileFilterRegex (show)
/// and FileFilterHideRegex (hide), ordered by SortBy with folders placed by FolderOrder.
/// SortBy: 1 name, 2 date modified, 3 date created, 4 file type, 5 size.
/// FolderOrder: 0 folders first, 1 folders last, 2 mixed with the files.
/// </summary>
public static class FolderListing
{
    public static List<FileItem> Load(Instance instance) =>
        Sort(List(instance.Folder, instance.ShowHiddenFiles, instance.ShowFileExtension, instance.FileFilterRegex, instance.FileFilterHideRegex),
            instance.SortBy, instance.FolderOrder);

    internal static List<FileItem> List(string folder, bool showHidden, bool showExtension, string showRegex, string hideRegex)
    {
        var dir = new DirectoryInfo(folder);
        var items = new List<FileItem>();
        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            if (entry.Name.Equals(InstanceController.DesktopMetaFileName, StringComparison.OrdinalIgnoreCase)) continue;
            if (!showHidden && (entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
            if (showRegex.Length > 0 && !Regex.IsMatch(entry.Name, showRegex, RegexOptions.IgnoreCase)) continue;
            if (hideRegex.Length > 0 && Regex.IsMatch(entry.Name, hideRegex, RegexOptions.IgnoreCase)) continue;

            bool isFolder = entry is DirectoryInfo;
            long size = entry is FileInfo file ? file.Length : 0;
            string extension = isFolder ? "" : entry.Extension;
            bool hideExtension = !showExtension || extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase);
            items.Add(new FileItem
            {
                FullPath = entry.FullName,
                Name = entry.Name,
                DisplayName = isFolder || !hideExtension ? entry.Name : Path.GetFileNameWithoutExtension(entry.Name),
                IsFolder = isFolder,
                ItemSize = size,
                DisplaySize = isFolder ? "" : DiskIndexer.FormatBytes(size),
                DateModified = entry.LastWriteTime,
                DateCreated = entry.CreationTime,
                FileType = extension,
            });
        }
        return items;
    }

    public static List<FileItem> Sort(IEnumerable<FileItem> items, int sortBy, int folderOrder)
    {
        Func<FileItem, object> key = sortBy switch
        {
            2 => i => i.DateModified,
            3 => i => i.DateCreated,
            4 => i => i.FileType.ToLowerInvariant(),
            5 => i => i.ItemSize,
            _ => i => i.DisplayName.ToLowerInvariant(),
        };
        var ordered = folderOrder switch
        {
            1 => items.OrderBy(i => i.IsFolder),
            2 => items.OrderBy(_ => 0),
            _ => items.OrderByDescending(i => i.IsFolder),
        };
        return ordered.ThenBy(key).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The items whose shown name contains the typed search text, ignoring case.</summary>
    public static List<FileItem> Filter(IEnumerable<FileItem> items, string search) =>
        items.Where(i => search.Length == 0 || i.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
}
