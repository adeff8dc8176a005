/*
 * Shows whether the embedding model is present, reports free space on the application's drive, and
 * lets the user download the model. The constructor calls RefreshState once to pick the initial
 * status. The click handler then asks for confirmation, resolves the current model info, and
 * checks free space again against that model's size. It streams the file to a ".part" path with
 * progress updates and renames it on success. A failure deletes the partial file and re-enables
 * the button.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using Wpf.Ui.Controls;
using obleTor.Core;

namespace obleTor;

/// <summary>
/// Dedicated window for downloading the DockAI embedding model.
/// </summary>
public partial class DockAIWindow : FluentWindow
{
    public DockAIWindow()
    {
        InitializeComponent();
        // RefreshState must run after InitializeComponent, because it writes to the named controls
        // that call creates.
        RefreshState();
    }

    /// <summary>
    /// Refreshes the UI state based on the current download/availability state of the embedding model.
    /// </summary>
    private void RefreshState()
    {
        if (DockAiModel.IsEmbeddingModelDownloaded)
        {
            StatusTextBlock.Text = "The AI model is already downloaded and ready to use.";
            FreeSpaceTextBlock.Text = $"Location: {DockAiModel.ModelDir}";
            DownloadButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            long freeBytes = GetFreeBytesForModelDisk();
            // For example, 524288000 free bytes divide by 1048576 to give 500, shown as "500 MB"
            // through the N0 format.
            double freeMB = freeBytes / (1024.0 * 1024.0);
            FreeSpaceTextBlock.Text = $"Free disk space: {freeMB:N0} MB";
            if (freeBytes < DockAiModel.DefaultEmbeddingModelRequiredFreeBytes)
            {
                // The integer division truncates, so a requirement just under a whole megabyte is
                // shown rounded down.
                StatusTextBlock.Text = $"Not enough free disk space to download the AI model ({DockAiModel.DefaultEmbeddingModelRequiredFreeBytes / (1024 * 1024):N0} MB required).";
                DownloadButton.IsEnabled = false;
            }
            else
            {
                StatusTextBlock.Text = "The AI model is not downloaded yet.";
                DownloadButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Gets the number of free bytes available on the drive the application runs from.
    /// </summary>
    /// <remarks>
    /// In case of an error when retrieving the storage info, this method returns 0,
    /// which blocks the download. The error is silently ignored to avoid breaking the UI flow.
    /// </remarks>
    /// <returns>The number of free bytes available on the application drive.</returns>
    private static long GetFreeBytesForModelDisk()
    {
        try
        {
            // For an application under C:\Apps, the root is "C:\", so the free space checked is
            // that of the whole drive.
            string root = Path.GetPathRoot(AppContext.BaseDirectory)!;
            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace;
        }
        catch
        {
            // Returning 0 makes both free-space comparisons fail, so the download stays blocked
            // instead of the error surfacing.
            return 0;
        }
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        Wpf.Ui.Controls.MessageBox messageBox = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Dock AI",
            Content = "Running the AI organizer may impact your system's performance (CPU/RAM usage). Continue with the download?",
            PrimaryButtonText = "Download",
            CloseButtonText = "Cancel",
        };
        Wpf.Ui.Controls.MessageBoxResult result = await messageBox.ShowDialogAsync();
        // Cancel or closing the dialog gives a result other than Primary, so the window is left
        // exactly as it was.
        if (result != Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            return;
        }

        // The button is disabled before any await, so a second click cannot start another download
        // while this one is still running.
        DownloadButton.IsEnabled = false;
        DownloadProgressBar.Visibility = Visibility.Visible;
        DownloadProgressBar.Value = 0;
        Directory.CreateDirectory(DockAiModel.ModelDir);

        // Resolve the current download URL/file/size before downloading.
        StatusTextBlock.Text = "Checking for the current AI model...";
        DockAiModel.ModelInfo mi = await DockAiModel.ResolveModelInfoAsync();

        long freeBytes = GetFreeBytesForModelDisk();
        // The required size comes from the resolved model info and may differ from the default
        // used in RefreshState, which is why space is checked again here.
        long requiredBytes = mi.RequiredFreeBytes;
        if (freeBytes < requiredBytes)
        {
            StatusTextBlock.Text = $"Not enough free disk space to download the AI model ({requiredBytes / (1024 * 1024):N0} MB required).";
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            DownloadButton.IsEnabled = true;
            return;
        }

        StatusTextBlock.Text = "Downloading AI model...";
        string destPath = Path.Combine(DockAiModel.ModelDir, mi.Filename);
        // Writing to a ".part" file means destPath only appears once every byte has arrived.
        string partPath = destPath + ".part";

        try
        {
            using var http = new HttpClient();
            using HttpResponseMessage response = await http.GetAsync(mi.Url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws HttpRequestException, which the catch below reports
            // through ex.Message.
            response.EnsureSuccessStatusCode();
            // ContentLength is null when the server sends no length; the bar then stays at 0 for
            // the whole download.
            long? totalBytes = response.Content.Headers.ContentLength;

            await using Stream contentStream = await response.Content.ReadAsStreamAsync();
            await using FileStream fileStream = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = await contentStream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read));
                totalRead += read;
                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    // For example, 40 MB read of 80 MB sets the bar to 50. Awaits resume on the UI
                    // context, so setting the control here works.
                    DownloadProgressBar.Value = (double)totalRead / totalBytes.Value * 100.0;
                }
            }

            // The stream is opened with FileShare.None, so it must be closed before File.Move can
            // rename the file. The later dispose from await using does nothing further.
            await fileStream.DisposeAsync();
            File.Move(partPath, destPath, overwrite: true);
            // The model is recorded as downloaded only after the rename, so a failed move leaves
            // it unmarked.
            DockAiModel.MarkModelDownloaded(mi.Filename);
        }
        catch (Exception ex)
        {
            // Delete the partial download so the next attempt starts clean.
            if (File.Exists(partPath))
            {
                try { File.Delete(partPath); } catch { }
            }
            // Only an AccessDenied or ConnectionRefused socket error inside an
            // HttpRequestException counts as blocked; every other error shows its own message.
            bool isBlocked = ex is HttpRequestException && ex.InnerException is SocketException se
                                && (se.SocketErrorCode == SocketError.AccessDenied
                                    || se.SocketErrorCode == SocketError.ConnectionRefused);
            StatusTextBlock.Text = isBlocked
                ? "Download blocked: the connection was refused, likely by a firewall or antivirus. Please allow obleTor through your firewall and try again."
                : $"Download failed: {ex.Message}";
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            DownloadButton.IsEnabled = true;
            return;
        }

        // This point is reached only when the try block finished without throwing.
        StatusTextBlock.Text = "The AI model is downloaded and ready to use.";
        FreeSpaceTextBlock.Text = $"Location: {DockAiModel.ModelDir}";
        DownloadProgressBar.Visibility = Visibility.Collapsed;
        DownloadButton.Visibility = Visibility.Collapsed;
    }
}
