/*
 * Checks RegExporter's JSON export and import of registry-shaped settings trees, and
 * DoubleClickTracker's rule for pairing presses. The round-trip test builds one value of each
 * RegistryValueKind used and nests them under Instances/frame_1. It then serializes and parses the
 * tree and compares each value and its kind. The import test shows that license and trial values
 * in a file are dropped on import.
 */
using Microsoft.Win32;
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

public class SettingsTests
{
    [Fact]
    public void ExportJsonRoundTripKeepsEachKindOfValue()
    {
        var values = new (string Name, object Value, RegistryValueKind Kind)[]
        {
            ("Lines", new[] { "a", "b c" }, RegistryValueKind.MultiString),
            ("Blob", new byte[] { 0, 1, 254, 255 }, RegistryValueKind.Binary),
            ("Count", 42, RegistryValueKind.DWord),
            ("Ticks", 638000000000000000L, RegistryValueKind.QWord),
            ("Path", "%APPDATA%\\obleTor", RegistryValueKind.ExpandString),
            ("Name", "frame_1", RegistryValueKind.String),
        };
        var frame = new RegSettingKey();
        foreach (var (name, value, kind) in values)
            frame.Values[name] = RegExporter.ToSettingValue(value, kind);
        var root = new RegSettingKey();
        root.SubKeys["Instances"] = new RegSettingKey { SubKeys = { ["frame_1"] = frame } };

        RegSettingKey back = RegExporter.FromJson(RegExporter.ToJson(root));

        var read = back.SubKeys["Instances"].SubKeys["frame_1"].Values;
        Assert.Equal(values.Length, read.Count);
        foreach (var (name, value, kind) in values)
        {
            var (readValue, readKind) = RegExporter.FromSettingValue(read[name]);
            Assert.Equal(kind, readKind);
            // Assert.Equal compares the string and byte arrays element by element, so their
            // contents and element types must survive, not just their count.
            Assert.Equal(value, readValue);
        }
    }

    [Fact]
    public void ImportLeavesTheLicenceAndTrialValuesOut()
    {
        const string json = """
            { "Values": {
                "LicenseKey": { "StringValue": "x" }, "LicenseSignature": { "StringValue": "x" },
                "TrialStartUtc": { "StringValue": "1" }, "LastSeenUtc": { "StringValue": "1" },
                "TrustedTimeUtc": { "StringValue": "1" }, "blurBackground": { "StringValue": "True" } },
              "SubKeys": {} }
            """;

        RegSettingKey root = RegExporter.FromJson(json);

        // Of six values in the file, only blurBackground remains after import.
        Assert.Equal(new[] { "blurBackground" }, root.Values.Keys);
        Assert.Equal("String", root.Values["blurBackground"].Kind);
    }

    [Fact]
    public void DoubleClickNeedsTheSecondPressSoonAndNearAndCountsATripleClickOnce()
    {
        var tracker = new DoubleClickTracker();
        Assert.False(tracker.Press(100, 100, 1000, 500, 4, 4));
        // This second press comes 400 after the first and 2 off in each direction, which completes
        // a double click.
        Assert.True(tracker.Press(102, 98, 1400, 500, 4, 4));
        // After a completed double click the tracker starts over, so the next press is treated as
        // a first press.
        Assert.False(tracker.Press(102, 98, 1500, 500, 4, 4));   // third press of a triple click
        Assert.False(tracker.Press(102, 98, 2100, 500, 4, 4));   // too late after the last press
        Assert.False(tracker.Press(105, 98, 2200, 500, 4, 4));   // too far
        // This press follows the one at 2200 from the same position and within the gap, so the two
        // pair up even though the earlier press was itself rejected.
        Assert.True(tracker.Press(105, 98, 2300, 500, 4, 4));
    }
}
