/*
 * Downloads a feed through one shared client with a 20-second timeout, parses RSS or Atom with
 * SyndicationFeed and returns up to count titles, newest first; any failure, including a timeout
 * or malformed XML, gives an empty list and the exception's message.
 */
using System.ServiceModel.Syndication;
using System.Xml;

namespace obleTor.Core;

/// <summary>Reads an RSS or Atom feed for a pinboard card: its newest item titles, or why it failed.</summary>
public static class PinboardFeed
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<(List<string> Titles, string? Error)> ReadAsync(string url, int count = 5)
    {
        try
        {
            using Stream stream = await Http.GetStreamAsync(url);
            using XmlReader reader = XmlReader.Create(stream);
            SyndicationFeed feed = SyndicationFeed.Load(reader);
            // Each item is dated by the later of PublishDate and LastUpdatedTime, and an item
            // without a title gives an empty string.
            List<string> titles = feed.Items
                .OrderByDescending(i => i.PublishDate > i.LastUpdatedTime ? i.PublishDate : i.LastUpdatedTime)
                .Select(i => i.Title?.Text ?? "").Take(count).ToList();
            return (titles, null);
        }
        catch (Exception ex)
        {
            return ([], ex.Message);
        }
    }
}
