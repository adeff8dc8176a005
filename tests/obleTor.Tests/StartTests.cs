/*
 * Covers Updater.FindNewerVersionAsync against a LocalHttpServer serving version JSON, and
 * PipeMessage.Parse's mapping of prefixed pipe lines to request kinds.
 */
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

public class StartTests
{
    [Fact]
    public async Task UpdateCheckOffersOnlyANewerVersion()
    {
        using var server = new LocalHttpServer(new()
        {
            ["/newer.json"] = """{"version": "99.0", "url": "http://127.0.0.1/setup.exe"}""",
            ["/same.json"] = """{"version": "1.0.0.0", "url": "http://127.0.0.1/setup.exe"}""",
        });

        var newer = await Updater.FindNewerVersionAsync(server.BaseUrl + "/newer.json");
        Assert.Equal(new Version(99, 0), newer?.Version);
        Assert.Equal("http://127.0.0.1/setup.exe", newer?.DownloadUrl);

        // A version that does not exceed the current one yields null. An unreachable URL throws
        // HttpRequestException instead of returning null, so callers must catch it.
        Assert.Null(await Updater.FindNewerVersionAsync(server.BaseUrl + "/same.json"));

        string gone = $"http://127.0.0.1:{LicenseTests.FreePort()}/version.json";
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Updater.FindNewerVersionAsync(gone));
    }

    [Fact]
    public void PipeLinesRouteByPrefix()
    {
        // The prefix up to the first colon picks the kind and the rest is the payload, so the
        // drive-letter colon in the path stays intact.
        Assert.Equal((PipeRequestKind.ContainerItem, @"C:\Users\a\Desktop\x.txt"), PipeMessage.Parse(@"ITEM:C:\Users\a\Desktop\x.txt"));
        Assert.Equal((PipeRequestKind.ContainerHereItem, @"C:\d\y"), PipeMessage.Parse(@"CONTAINERHEREITEM:C:\d\y"));
        // A bare keyword with no colon gives an empty payload.
        Assert.Equal((PipeRequestKind.ContainerHere, ""), PipeMessage.Parse("CONTAINERHERE"));
        // A line that matches no prefix is taken whole as a folder path to dock.
        Assert.Equal((PipeRequestKind.DockFolder, @"C:\Projects"), PipeMessage.Parse(@"C:\Projects"));
    }
}
