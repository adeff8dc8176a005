using System.Text.Json.Serialization;

namespace obleTor.Core;

/// <summary>What kind of pinboard card this is.</summary>
public enum PinboardItemKind
{
    Text,
    LocalLink,
    WebLink,
    RssFeed,
    Image,
    Map,
}
