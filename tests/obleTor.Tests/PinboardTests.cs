/*
 * Exercises PinboardStore persistence, RSS reading through PinboardFeed, and reminder collection.
 * Each store is named test_ plus a fresh GUID, so runs do not share files. Every test deletes the
 * store's JSON under the roaming application data folder in a finally block. FeedServer serves
 * fixed bodies like LocalHttpServer, but it sets the status code explicitly and writes an empty
 * body on a 404.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using obleTor.Core;
using Xunit;

namespace obleTor.Tests;

public class PinboardTests
{
    [Fact]
    public void StoreSavesAndLoadsEveryKindWithPinsAndReminder()
    {
        string name = "test_" + Guid.NewGuid().ToString("N");
        try
        {
            var store = new PinboardStore(name);
            var reminder = new DateTime(2030, 5, 6, 7, 8, 0);
            // The loop adds one item per enum value, with text and link derived from its kind, so
            // a kind that fails to round-trip shows up as a mismatched tuple.
            foreach (PinboardItemKind kind in Enum.GetValues<PinboardItemKind>())
                store.Add(new PinboardItem { Kind = kind, Text = "t" + kind, Link = "l" + kind, ReminderAt = reminder });
            // Only the last item gets a map pin, which checks that nested lists survive saving.
            store.Items[^1].MapPins.Add(new MapPin { Label = "home", Lat = 48.2, Lng = 16.37 });
            store.Save();

            // A second store with the same name reads the saved file, so the comparison covers
            // what reached the disk, not the in-memory list.
            var loaded = new PinboardStore(name).Items;
            Assert.Equal(store.Items.Select(i => (i.Id, i.Kind, i.Text, i.Link, i.ReminderAt)),
                loaded.Select(i => (i.Id, i.Kind, i.Text, i.Link, i.ReminderAt)));
            MapPin pin = Assert.Single(loaded[^1].MapPins);
            // The pin's Id must equal the one created before saving, so ids are stored rather than
            // regenerated on load.
            Assert.Equal(("home", 48.2, 16.37, store.Items[^1].MapPins[0].Id), (pin.Label, pin.Lat, pin.Lng, pin.Id));
        }
        finally { File.Delete(StorePath(name)); }
    }

    [Fact]
    public async Task RssCardReadsTheFeedTitlesAndReportsAFailure()
    {
        using var server = new FeedServer(new()
        {
            ["/feed"] = "<rss version=\"2.0\"><channel><title>c</title>"
                + "<item><title>Old</title><pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>"
                + "<item><title>New</title><pubDate>Wed, 03 Jan 2024 10:00:00 GMT</pubDate></item>"
                + "<item><title>Mid</title><pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate></item>"
                + "</channel></rss>",
            ["/bad"] = "<html>not a feed</html>",
        });

        // With a limit of 2, the three items come back ordered by pubDate, newest first, and cut
        // to two: New, then Mid. Old, the oldest, is dropped.
        var (titles, error) = await PinboardFeed.ReadAsync(server.Url + "feed", 2);
        Assert.Equal(["New", "Mid"], titles);
        Assert.Null(error);

        // An HTML page and a 404 both give an empty title list plus a non-empty error, not an
        // exception.
        foreach (string bad in new[] { "bad", "missing" })
        {
            (titles, error) = await PinboardFeed.ReadAsync(server.Url + bad);
            Assert.Empty(titles);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }

    [Fact]
    public void ReminderIsDueOnlyOnceItsTimeHasPassed()
    {
        string name = "test_" + Guid.NewGuid().ToString("N");
        try
        {
            var now = new DateTime(2030, 1, 1, 12, 0, 0);
            var store = new PinboardStore(name);
            var later = new PinboardItem { ReminderAt = now.AddMinutes(1) };
            var past = new PinboardItem { ReminderAt = now.AddMinutes(-1) };
            var none = new PinboardItem();
            foreach (var item in new[] { later, past, none }) store.Add(item);

            // Only the item whose time has passed is returned; 'later' is a minute ahead and
            // 'none' has no reminder.
            Assert.Equal([past], store.TakeDueReminders(now));
            // Taking a reminder clears it, so an immediate second call returns nothing.
            Assert.Empty(store.TakeDueReminders(now));
            // The cleared ReminderAt is also saved: a store freshly loaded from disk sees only
            // 'later' still holding a reminder.
            Assert.Equal([later.Id], new PinboardStore(name).Items.Where(i => i.ReminderAt != null).Select(i => i.Id));
            // A reminder set exactly at the given time counts as due.
            Assert.Equal([later], store.TakeDueReminders(now.AddMinutes(1)));
        }
        finally { File.Delete(StorePath(name)); }
    }

    private static string StorePath(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obleTor", "Pinboards", name + ".json");

    /// <summary>Serves the given bodies by path on 127.0.0.1; other paths answer 404.</summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public FeedServer(Dictionary<string, string> bodies)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    bool found = bodies.TryGetValue(context.Request.Url!.AbsolutePath, out string? body);
                    // The status is set before any body bytes are written, because the response
                    // headers go out with the first write.
                    context.Response.StatusCode = found ? 200 : 404;
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
