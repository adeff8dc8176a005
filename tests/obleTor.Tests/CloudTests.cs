/*
 * Drives the Dropbox, Google Drive and OneDrive clients against CloudStandIn, a local server over
 * a temp folder. Each client's API and token URLs are pointed at it through OBLETOR_* environment
 * variables. The constructor builds the folder tree, starts the server and sets the variables, and
 * Dispose clears them and stops the server, so each xUnit test instance gets its own server.
 * BrowseAsync runs one shared walk for every client. A separate test checks that a refused refresh
 * token surfaces as an auth error.
 */
using CloudServer;
using obleTor.Core;
using Xunit;

namespace obleTor.Tests;

public class CloudTests : IDisposable
{
    /// <summary>
    /// The order matters: entries pair index by index with the urls array built in the constructor.
    /// </summary>
    private static readonly string[] Settings =
    {
        "OBLETOR_DROPBOX_API_URL", "OBLETOR_DROPBOX_TOKEN_URL", "OBLETOR_GOOGLE_DRIVE_URL",
        "OBLETOR_GOOGLE_TOKEN_URL", "OBLETOR_GRAPH_URL", "OBLETOR_MICROSOFT_TOKEN_URL",
    };

    private readonly CloudStandIn _server;

    // A: empty folder, Docs: note.txt (5 bytes), b.txt (3 bytes): three entries, two Dropbox or Drive pages.
    public CloudTests()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "A"));
        Directory.CreateDirectory(Path.Combine(root, "Docs"));
        File.WriteAllText(Path.Combine(root, "b.txt"), "abc");
        File.WriteAllText(Path.Combine(root, "Docs", "note.txt"), "hello");
        // With a page size of 2, the root listing only comes out whole if the client follows on to
        // the next page.
        _server = new CloudStandIn(LicenseTests.FreePort(), root, pageSize: 2);
        string b = _server.BaseUrl;
        string[] urls = { b + "/dropbox/2", b + "/oauth2/token", b + "/drive/v3", b + "/oauth2/token", b + "/graph/v1.0", b + "/oauth2/token" };
        for (int i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], urls[i]);
    }

    public void Dispose()
    {
        foreach (string name in Settings) Environment.SetEnvironmentVariable(name, null);
        _server.Dispose();
    }

    [Fact]
    public Task DropboxListsAcrossPagesFindsAParentAndOpensAFile() => BrowseAsync(new DropboxService(_server.IssueRefreshToken()));

    [Fact]
    public Task GoogleDriveListsAcrossPagesFindsAParentAndOpensAFile() => BrowseAsync(new GoogleDriveService(_server.IssueRefreshToken()));

    [Fact]
    public Task OneDriveListsFindsAParentAndOpensAFile() => BrowseAsync(new OneDriveService(_server.IssueRefreshToken()));

    [Fact]
    public async Task ARefusedRefreshTokenIsAnAuthError()
    {
        // Every client must turn the token endpoint's refusal into a failed first listing that is
        // flagged IsAuthError and carries the same message.
        foreach (ICloudDriveService service in new ICloudDriveService[]
                 { new DropboxService("refused"), new GoogleDriveService("refused"), new OneDriveService("refused") })
        {
            CloudListResult result = await service.ListFolderAsync("root");
            Assert.False(result.Success);
            Assert.True(result.IsAuthError);
            Assert.Equal("The code or refresh token is not valid.", result.ErrorMessage);
        }
    }

    /// <summary>Lists the root (folders first, sizes), enters Docs, goes up from note.txt, opens it.</summary>
    private static async Task BrowseAsync(ICloudDriveService service)
    {
        // The root must come back with folders first and then files, each group in name order.
        CloudListResult root = await service.ListFolderAsync("root");
        Assert.True(root.Success, root.ErrorMessage);
        Assert.Equal(new[] { "A", "Docs", "b.txt" }, root.Entries.Select(e => e.Name));
        Assert.Equal(new[] { true, true, false }, root.Entries.Select(e => e.IsDirectory));
        // b.txt holds 3 bytes, which are shown as "3 B".
        Assert.Equal("3 B", root.Entries[2].DisplaySize);

        CloudEntry docs = root.Entries[1];
        CloudListResult inDocs = await service.ListFolderAsync(docs.Id);
        CloudEntry note = Assert.Single(inDocs.Entries);
        Assert.Equal(5, note.Size);

        // Going up from a file gives the id of the folder it was listed in.
        CloudParentResult parent = await service.GetParentAsync(note.Id);
        Assert.True(parent.Success, parent.ErrorMessage);
        Assert.Equal(docs.Id, parent.ParentId);

        // Going up from a top-level folder lists the root again.
        CloudParentResult top = await service.GetParentAsync(docs.Id);
        Assert.True(top.Success, top.ErrorMessage);
        // The parent of a top-level folder need not equal the literal "root". It only has to list
        // the same names as the root.
        Assert.Equal(root.Entries.Select(e => e.Name), (await service.ListFolderAsync(top.ParentId!)).Entries.Select(e => e.Name));

        // The link is fetched with a plain HttpClient and no token, and it must return the file's
        // text.
        string? link = await service.ResolveOpenUrlAsync(note);
        using var http = new HttpClient();
        Assert.Equal("hello", await http.GetStringAsync(link));
    }
}
