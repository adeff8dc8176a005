/*
 * Holds a labeled coordinate; Id defaults to a new hyphenless GUID string.
 */
using System;

namespace obleTor.Core;

public class MapPin
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public double Lat { get; set; }
    public double Lng { get; set; }
}
