/*
 * Builds a disk frame's content on each ShowDiskContent call, choosing a picker, a missing-disk
 * prompt or a live index from Instance.Folder and Instance.IsDiskMissing. Picking a disk stores
 * its root and volume serial on the instance, saves it and runs ShowContent again. The index view
 * owns one DiskIndexer at a time in _diskIndexer, and a new show or a window close disposes the
 * previous one first. A change reported for the frame's own root runs ShowContent again, so the
 * view follows the disk.
 */
using System.Windows;
using System.Windows.Controls;
using obleTor.Core;
using obleTor.Models;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Disk frames: without a disk, the disks found to pick from; with one, the lists a DiskIndexer
/// keeps of it (most used, recently changed, largest and stale files) and its space used, refreshed
/// on the indexer's events; while the disk is gone, a prompt to pick another until it comes back.
/// </summary>
public partial class obleTorWindow
{
    private DiskIndexer? _diskIndexer;

    partial void ShowDiskContent()
    {
        // The previous indexer is stopped first, so a redraw never leaves two running; removing
        // each handler before adding it keeps a single subscription however often this runs.
        StopDiskIndexer();
        DiskChangeNotifier.Changed -= OnDiskChanged;
        DiskChangeNotifier.Changed += OnDiskChanged;
        Closed -= OnDiskFrameClosed;
        Closed += OnDiskFrameClosed;

        if (Instance.Folder == "empty") ShowDiskPicker();
        else if (Instance.IsDiskMissing) ShowPrompt(Lang.obleTor_DiskMissing, Lang.obleTor_PickDifferentDisk, ShowDiskPicker);
        else ShowDiskIndex();
    }

    private void ShowDiskPicker()
    {
        // Only ready drives are offered; a drive labelled "Data" at "D:\" reads "Data (D:)".
        var disks = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new DiskListItem
        {
            VolumeSerial = VolumeInfo.GetSerial(d.Name),
            RootPath = d.Name,
            DisplayLabel = $"{d.VolumeLabel} ({d.Name.TrimEnd('\\')})",
            FreeSpaceLabel = $"{DiskIndexer.FormatBytes(d.AvailableFreeSpace)} / {DiskIndexer.FormatBytes(d.TotalSize)}",
        }).ToList();
        if (disks.Count == 0)
        {
            ShowPrompt(Lang.obleTor_NoDisksFound);
            return;
        }

        var panel = new StackPanel { Margin = new Thickness(6) };
        panel.Children.Add(new TextBlock { Text = Lang.obleTor_SelectADisk, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        foreach (var disk in disks)
        {
            var button = new Button { Content = $"{disk.DisplayLabel}   {disk.FreeSpaceLabel}", Margin = new Thickness(0, 2, 0, 2) };
            button.Click += (_, _) => PickDisk(disk);
            panel.Children.Add(button);
        }
        ShowKindContent(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    private void PickDisk(DiskListItem disk)
    {
        Instance.Folder = disk.RootPath;
        Instance.DiskVolumeSerial = disk.VolumeSerial;
        Instance.IsDiskMissing = false;
        Controller.WriteInstanceToKey(Instance);
        UpdateTitle();
        ShowContent();
    }

    private void ShowDiskIndex()
    {
        var indexer = new DiskIndexer(Instance.Folder) { VolumeSerial = Instance.DiskVolumeSerial };
        _diskIndexer = indexer;
        var usage = new TextBlock();
        var bar = new ProgressBar { Height = 4, Margin = new Thickness(0, 2, 0, 4) };
        var panel = new StackPanel { Margin = new Thickness(6) };
        panel.Children.Add(usage);
        panel.Children.Add(bar);
        var lists = new (ItemsControl List, Func<List<FileItem>> Items)[]
        {
            (AddDiskList(panel, Lang.obleTor_DiskMostUsed), () => indexer.MostUsed),
            (AddDiskList(panel, Lang.obleTor_DiskRecentlyChanged), () => indexer.RecentlyChanged),
            (AddDiskList(panel, Lang.obleTor_DiskLargeFiles), () => indexer.LargeFiles),
            (AddDiskList(panel, Lang.obleTor_DiskStaleFiles), () => indexer.StaleFiles),
        };

        void Refresh()
        {
            // A refresh queued by an indexer that has since been replaced or stopped finds
            // _diskIndexer changed and does nothing.
            if (_diskIndexer != indexer) return;
            usage.Text = $"{DiskIndexer.FormatBytes(indexer.UsedBytes)} / {DiskIndexer.FormatBytes(indexer.TotalBytes)}";
            // Maximum stays at least 1, so a TotalBytes of 0 before the first scan still gives a
            // valid range.
            bar.Maximum = Math.Max(indexer.TotalBytes, 1);
            bar.Value = indexer.UsedBytes;
            foreach (var (list, items) in lists)
            {
                var shown = items();
                // Entries without a thumbnail get the file placeholder; a thumbnail already set is
                // kept.
                foreach (var item in shown) item.Thumbnail ??= PlaceholderIcons.FileIcon;
                list.ItemsSource = shown;
            }
        }

        // Both events reach Refresh through the window's Dispatcher, so the controls are touched
        // on their own thread whichever thread raises the event.
        indexer.ScanCompleted += () => Dispatcher.InvokeAsync(Refresh);
        indexer.ActivityPulse += () => Dispatcher.InvokeAsync(Refresh);
        ShowKindContent(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Handlers are attached before Start so no event is missed, and the direct Refresh shows
        // the usage and lists as they stand right away.
        indexer.Start();
        Refresh();
    }

    /// <summary>A header and a list of files that open on double-click, counted in FileOpenLog.</summary>
    private ItemsControl AddDiskList(Panel panel, string header)
    {
        panel.Children.Add(new TextBlock { Text = header, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
        var list = new ItemsControl { ItemTemplate = (DataTemplate)FindResource("ListItemTemplate") };
        list.MouseDoubleClick += (_, e) =>
        {
            // Only a click on a rendered FileItem opens anything; clicks on empty space carry no
            // such data context and are ignored.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not FileItem item) return;
            OpenWithShell(item.FullPath);
            FileOpenLog.Record(item.FullPath);
        };
        panel.Children.Add(list);
        return list;
    }

    private void OnDiskChanged(string diskRoot, bool arrived)
    {
        // Any change on the frame's own root, compared ignoring case, redraws the frame; changes
        // to other disks are ignored.
        if (string.Equals(diskRoot, Instance.Folder, StringComparison.OrdinalIgnoreCase)) ShowContent();
    }

    private void OnDiskFrameClosed(object? sender, EventArgs e)
    {
        // Unhooking the static notifier stops it from reaching this closed window.
        DiskChangeNotifier.Changed -= OnDiskChanged;
        StopDiskIndexer();
    }

    private void StopDiskIndexer()
    {
        _diskIndexer?.Dispose();
        _diskIndexer = null;
    }
}
