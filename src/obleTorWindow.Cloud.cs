using System.Windows;
using System.Windows.Controls;
using obleTor.Core;
using obleTor.Properties;
using obleTor.Util;

namespace obleTor;

/// <summary>
/// Cloud frames: signed out, a prompt to sign in to Dropbox, Google Drive or OneDrive; signed in,
/// the entries of Instance.CloudCurrentFolderId ("root" at first), a folder entered and a file opened
/// in the browser on double-click, a way up and a sign-out. The refresh token is kept through
/// CloudCredentialProtector.
/// </summary>
public partial class obleTorWindow
{
    private static readonly string[] CloudProviders = { "Dropbox", "GoogleDrive", "OneDrive" };
    private ICloudDriveService? _cloudService;

    partial void ShowCloudContent()
    {
        string? refreshToken = CloudCredentialProtector.Decrypt(Instance.CloudRefreshTokenEncrypted ?? "");
        if (string.IsNullOrEmpty(Instance.CloudProvider) || refreshToken == null)
        {
            ShowCloudSignIn(Lang.obleTor_CloudDisconnectedPrompt);
            return;
        }
        // Kept while the frame moves between folders, so its access token is reused.
        _cloudService ??= Instance.CloudProvider switch
        {
            "Dropbox" => new DropboxService(refreshToken),
            "GoogleDrive" => new GoogleDriveService(refreshToken),
            _ => new OneDriveService(refreshToken),
        };
        _ = ListCloudFolderAsync(_cloudService);
    }

    private void ShowCloudSignIn(string text)
    {
        _cloudService = null;
        ShowPrompt(text, Lang.obleTor_CloudLoginButton, () =>
        {
            var menu = new ContextMenu { PlacementTarget = PromptButton };
            foreach (string provider in CloudProviders)
                AddMenuItem(menu, CloudProviderDisplayName.For(provider), () => _ = SignInCloudAsync(provider));
            menu.IsOpen = true;
        });
    }

    private async Task SignInCloudAsync(string provider)
    {
        var result = await (provider switch
        {
            "Dropbox" => DropboxOAuthFlow.AuthenticateAsync(CancellationToken.None),
            "GoogleDrive" => GoogleOAuthFlow.AuthenticateAsync(CancellationToken.None),
            _ => MicrosoftOAuthFlow.AuthenticateAsync(CancellationToken.None),
        });
        if (!result.Success || result.RefreshToken == null)
        {
            ShowCloudSignIn($"{Lang.obleTor_CloudDisconnectedPrompt}\n{result.ErrorMessage}");
            return;
        }
        // Dropbox gives no id_token; its account API names the account.
        Instance.CloudAccountEmail = result.AccountEmail
            ?? (provider == "Dropbox" ? await DropboxOAuthFlow.FetchAccountEmailAsync(result.AccessToken!) : null) ?? "";
        Instance.CloudProvider = provider;
        Instance.CloudRefreshTokenEncrypted = CloudCredentialProtector.Encrypt(result.RefreshToken);
        _cloudService = null;
        SetCloudFolder("root");
    }

    private string CloudFolder => Instance.CloudCurrentFolderId is { Length: > 0 } id ? id : "root";

    private async Task ListCloudFolderAsync(ICloudDriveService service)
    {
        string folder = CloudFolder;
        var result = await service.ListFolderAsync(folder);
        if (service != _cloudService || folder != CloudFolder) return; // moved on meanwhile
        if (result.IsAuthError) { ShowCloudSignIn(Lang.obleTor_CloudDisconnectedPrompt); return; }

        UIElement body = !result.Success ? RemoteMessage(string.Format(Lang.obleTor_CloudListFailed, result.ErrorMessage))
            : result.Entries.Count == 0 ? RemoteMessage(Lang.obleTor_CloudEmptyFolder)
            : RemoteList(result.Entries, e => (e.Name, e.IsDirectory, e.DisplaySize), e => _ = OpenCloudEntryAsync(service, e));
        string location = CloudProviderDisplayName.For(Instance.CloudProvider!)
            + (string.IsNullOrEmpty(Instance.CloudAccountEmail) ? "" : " · " + Instance.CloudAccountEmail);
        ShowRemoteFolder(location, folder == "root" ? null : () => _ = CloudGoUpAsync(service, folder),
            Lang.obleTor_CloudDisconnectButton, () => _ = SignOutCloudAsync(), body);
    }

    private async Task OpenCloudEntryAsync(ICloudDriveService service, CloudEntry entry)
    {
        if (entry.IsDirectory) SetCloudFolder(entry.Id);
        else if (await service.ResolveOpenUrlAsync(entry) is { } url) OpenWithShell(url);
    }

    private async Task CloudGoUpAsync(ICloudDriveService service, string folder)
    {
        var parent = await service.GetParentAsync(folder);
        if (parent.IsAuthError) ShowCloudSignIn(Lang.obleTor_CloudDisconnectedPrompt);
        else if (parent.Success) SetCloudFolder(parent.ParentId ?? "root");
        else ShowKindContent(RemoteMessage(string.Format(Lang.obleTor_CloudListFailed, parent.ErrorMessage)));
    }

    private void SetCloudFolder(string folderId)
    {
        Instance.CloudCurrentFolderId = folderId;
        Controller.WriteInstanceToKey(Instance);
        ShowContent();
    }

    // Empty rather than null, so the saved values are overwritten (null values are not written).
    private async Task SignOutCloudAsync()
    {
        if (CloudCredentialProtector.Decrypt(Instance.CloudRefreshTokenEncrypted ?? "") is { } refreshToken)
            await (Instance.CloudProvider switch
            {
                "Dropbox" => DropboxOAuthFlow.RevokeAsync(refreshToken),
                "GoogleDrive" => GoogleOAuthFlow.RevokeAsync(refreshToken),
                _ => MicrosoftOAuthFlow.RevokeAsync(refreshToken),
            });
        Instance.CloudProvider = "";
        Instance.CloudAccountEmail = "";
        Instance.CloudRefreshTokenEncrypted = "";
        _cloudService = null;
        SetCloudFolder("");
    }
}
