/*
 * Drives an FTP frame from the instance's Ftp fields: without a host it shows the login prompt,
 * with one it lists Instance.FtpPath through FtpService. Logging in, entering a folder, going up
 * and disconnecting all go through SetFtpPath, which saves the instance and runs ShowContent, so
 * every move redraws from the saved state. The password is encrypted at login and decrypted for
 * each listing by FtpConnection. ShowRemoteFolder and RemoteList build the location bar and the
 * rows around whatever entries a listing returns.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using obleTor.Core;
using obleTor.Properties;

namespace obleTor;

/// <summary>
/// FTP frames: without a host, a prompt that opens FtpLoginDialog; connected, the entries of
/// Instance.FtpPath (folders first), a folder entered on double-click, a way up and a disconnect
/// button. The password is kept DPAPI-encrypted (current user) in FtpPasswordEncrypted.
/// </summary>
public partial class obleTorWindow
{
    /// <summary>
    /// Extra entropy for ProtectedData; Protect and Unprotect must be given the same bytes, so
    /// changing them leaves saved passwords unreadable.
    /// </summary>
    private static readonly byte[] FtpPasswordEntropy = Encoding.UTF8.GetBytes("obleTor.FtpPassword.v1");

    partial void ShowFtpContent()
    {
        if (string.IsNullOrEmpty(Instance.FtpHost))
            ShowPrompt(Lang.obleTor_FtpDisconnectedPrompt, Lang.obleTor_FtpLoginButton, OpenFtpLogin);
        else
            _ = ListFtpFolderAsync();
    }

    private void OpenFtpLogin()
    {
        var dialog = new FtpLoginDialog { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } info) return;
        Instance.FtpHost = info.Host;
        Instance.FtpPort = info.Port;
        Instance.FtpUsername = info.Username;
        // Scope CurrentUser means only the same Windows user can decrypt it; base64 lets the bytes
        // live in a string field.
        Instance.FtpPasswordEncrypted = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(info.Password), FtpPasswordEntropy, DataProtectionScope.CurrentUser));
        SetFtpPath("/");
    }

    private FtpConnectionInfo FtpConnection()
    {
        // If decryption fails the password stays "", the failure is logged and the listing still
        // runs.
        string password = "";
        try
        {
            password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(
                Instance.FtpPasswordEncrypted ?? ""), FtpPasswordEntropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { Util.CrashLogger.LogDebug($"FTP password of {Instance.Name} unreadable: {ex.Message}"); }
        return new FtpConnectionInfo
        {
            Host = Instance.FtpHost!, Port = Instance.FtpPort, Username = Instance.FtpUsername ?? "anonymous", Password = password,
        };
    }

    private async Task ListFtpFolderAsync()
    {
        // The path is captured before the await; if FtpPath changed or the host was cleared
        // meanwhile, the result is dropped, so a slow reply cannot overwrite a newer view.
        string path = Instance.FtpPath;
        var result = await FtpService.TryListAsync(FtpConnection(), path);
        if (Instance.FtpPath != path || string.IsNullOrEmpty(Instance.FtpHost)) return; // moved on meanwhile
        string trimmed = path.TrimEnd('/');
        // For "/pub/docs/" trimmed is "/pub/docs" and parent "/pub"; for "/pub" the only slash is
        // at index 0, so parent is "/".
        string parent = trimmed.LastIndexOf('/') > 0 ? trimmed[..trimmed.LastIndexOf('/')] : "/";
        // At the root trimmed is "", so entering "pub" gives "/pub"; double-clicking a file does
        // nothing.
        UIElement body = !result.Success ? RemoteMessage(string.Format(Lang.obleTor_FtpListFailed, result.ErrorMessage))
            : result.Entries.Count == 0 ? RemoteMessage(Lang.obleTor_FtpEmptyFolder)
            : RemoteList(result.Entries, e => (e.Name, e.IsDirectory, e.DisplaySize),
                e => { if (e.IsDirectory) SetFtpPath(trimmed + "/" + e.Name); });
        // At "/" the up action is null, which disables the up button.
        ShowRemoteFolder($"{Instance.FtpHost}{path}", path == "/" ? null : () => SetFtpPath(parent),
            Lang.obleTor_FtpDisconnectButton, DisconnectFtp, body);
    }

    private void SetFtpPath(string path)
    {
        Instance.FtpPath = path;
        Controller.WriteInstanceToKey(Instance);
        ShowContent();
    }

    // Empty rather than null, so the saved values are overwritten (null values are not written).
    private void DisconnectFtp()
    {
        Instance.FtpHost = "";
        Instance.FtpUsername = "";
        Instance.FtpPasswordEncrypted = "";
        SetFtpPath("/");
    }

    // ----------------------------------------------------------
    // A remote folder (FTP and cloud frames)
    // ----------------------------------------------------------

    /// <summary>Shows a location bar (up button, location, disconnect button) above the body.</summary>
    private void ShowRemoteFolder(string location, Action? goUp, string disconnectText, Action disconnect, UIElement body)
    {
        var bar = new DockPanel { Margin = new Thickness(4) };
        var up = new Wpf.Ui.Controls.Button { Content = "↑", IsEnabled = goUp != null, Margin = new Thickness(0, 0, 4, 0) };
        up.Click += (_, _) => goUp?.Invoke();
        var leave = new Wpf.Ui.Controls.Button { Content = disconnectText, Margin = new Thickness(4, 0, 0, 0) };
        leave.Click += (_, _) => disconnect();
        DockPanel.SetDock(up, Dock.Left);
        DockPanel.SetDock(leave, Dock.Right);
        bar.Children.Add(up);
        bar.Children.Add(leave);
        // The location is added last, so it fills the space left between the two docked buttons.
        bar.Children.Add(new TextBlock { Text = location, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);
        // The body, added after the docked bar, fills the rest of the panel.
        panel.Children.Add(body);
        ShowKindContent(panel);
    }

    private static TextBlock RemoteMessage(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(12) };

    /// <summary>One row per entry (a folder's name ends in "/"), opened on double-click.</summary>
    private static ListBox RemoteList<T>(IEnumerable<T> entries, Func<T, (string Name, bool IsFolder, string Size)> show, Action<T> open)
    {
        var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        foreach (T entry in entries)
        {
            var (name, isFolder, size) = show(entry);
            var row = new DockPanel();
            var sizeText = new TextBlock { Text = size, Opacity = 0.7, Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(sizeText, Dock.Right);
            row.Children.Add(sizeText);
            row.Children.Add(new TextBlock { Text = isFolder ? name + "/" : name, TextTrimming = TextTrimming.CharacterEllipsis });
            // The entry rides in Tag, so the double-click handler gets the typed entry back from
            // the selected row.
            list.Items.Add(new ListBoxItem { Content = row, Tag = entry });
        }
        // The handler acts on the selected row, set by the first click; with nothing selected
        // nothing opens.
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is ListBoxItem { Tag: T entry }) open(entry); };
        return list;
    }
}
