using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Volume frames list their folder as folder frames do. Removing one removes its virtual volume
/// too, whose files go to a new folder on the desktop.
/// </summary>
public partial class obleTorWindow
{
    async partial void RemoveVolumeFrame()
    {
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = Lang.VolumeRemove_Title,
            Content = Lang.VolumeRemove_Message,
            PrimaryButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_Yes,
            CloseButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_No,
        };
        if (await box.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary) return;

        // The frame closes first, so its folder watcher lets go of the volume before it goes.
        RemoveFrame();
        string? movedTo = Instance.VolumeId != null ? VirtualVolumeService.Remove(Instance.VolumeId) : null;
        if (movedTo == null) return;
        await new Wpf.Ui.Controls.MessageBox
        {
            Title = Lang.VolumeRemoved_Title,
            Content = string.Format(Lang.VolumeRemoved_FilesMoved, movedTo),
            CloseButtonText = "OK",
        }.ShowDialogAsync();
    }
}
