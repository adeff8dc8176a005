/*
 * Covers the desktop organizer's parts that work without a downloaded model. In DesktopOrganizerAi
 * these are the nearest-prototype choice, category bucketing and shortcut-suffix stripping.
 * DockAiModel's manifest lookup is tested with its defaults, and CategoryTranslator with category
 * titles read from a locale file. The manifest test serves JSON from a LocalHttpServer and
 * switches OBLETOR_MODEL_MANIFEST_URL between a full manifest, a partial one and an address with
 * no listener.
 */
using obleTor.Core;
using Xunit;

namespace obleTor.Tests;

public class OrganizeTests
{
    [Fact]
    public void ClassifyGivesNoGroupsWithoutTheModel()
    {
        // The empty result is checked only under the precondition that the embedding model is not
        // downloaded on the machine.
        Assert.False(DockAiModel.IsEmbeddingModelDownloaded);
        Assert.Empty(DesktopOrganizerAi.Classify(new[] { ("report.docx", ".docx"), ("game.exe", ".exe") }));
    }

    [Fact]
    public void ItemsGoToTheClosestPrototypeAndGroupUnderItsMainCategory()
    {
        var prototypes = new Dictionary<string, float[]>
        {
            ["Code - Python"] = new[] { 1f, 0f },
            ["Games"] = new[] { 0f, 1f },
        };
        // {0.9, 0.1} lies nearest the {1, 0} prototype and {0.2, 0.8} nearest {0, 1}; with no
        // prototypes at all the answer falls back to 'Other'.
        Assert.Equal("Code - Python", DesktopOrganizerAi.ClosestPrototype(new[] { 0.9f, 0.1f }, prototypes));
        Assert.Equal("Games", DesktopOrganizerAi.ClosestPrototype(new[] { 0.2f, 0.8f }, prototypes));
        Assert.Equal("Other", DesktopOrganizerAi.ClosestPrototype(new[] { 1f, 0f }, new()));

        // 'Code - Python' buckets as 'Code', while 'Games', which has no ' - ' part, stays whole.
        Assert.Equal("Code", DesktopOrganizerAi.GetCategoryBucket("Code - Python"));
        Assert.Equal("Games", DesktopOrganizerAi.GetCategoryBucket("Games"));
        Assert.Equal("Notes", DesktopOrganizerAi.StripShortcutSuffix("Notes - Shortcut"));
    }

    [Fact]
    public async Task ModelManifestIsReadAndFallsBackToTheDefault()
    {
        using var server = new LocalHttpServer(new()
        {
            ["/model.json"] = """{"url": "http://127.0.0.1/m.gguf", "filename": "m.gguf", "requiredFreeBytes": 1234}""",
            ["/partial.json"] = """{"url": "http://127.0.0.1/m.gguf"}""",
        });
        try
        {
            Environment.SetEnvironmentVariable("OBLETOR_MODEL_MANIFEST_URL", server.BaseUrl + "/model.json");
            var info = await DockAiModel.ResolveModelInfoAsync();
            Assert.Equal(("http://127.0.0.1/m.gguf", "m.gguf", 1234L), (info.Url, info.Filename, info.RequiredFreeBytes));

            Environment.SetEnvironmentVariable("OBLETOR_MODEL_MANIFEST_URL", server.BaseUrl + "/partial.json");
            // A manifest that lacks the filename takes the default filename instead of failing.
            Assert.Equal(DockAiModel.DefaultEmbeddingModelFilename, (await DockAiModel.ResolveModelInfoAsync()).Filename);

            // With nothing listening on this port the manifest cannot be read, so both the URL and
            // the required free space come from the defaults.
            Environment.SetEnvironmentVariable("OBLETOR_MODEL_MANIFEST_URL", $"http://127.0.0.1:{LicenseTests.FreePort()}/model.json");
            var fallback = await DockAiModel.ResolveModelInfoAsync();
            Assert.Equal((DockAiModel.DefaultEmbeddingModelUrl, DockAiModel.DefaultEmbeddingModelRequiredFreeBytes),
                (fallback.Url, fallback.RequiredFreeBytes));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLETOR_MODEL_MANIFEST_URL", null);
        }
    }

    [Fact]
    public void CategoryTitlesTranslateFromTheLocaleFile()
    {
        // The translator reads <culture>.json from lang/CategoryTranslations beside the test
        // binaries, so a one-entry de-DE file is written there first.
        string dir = Path.Combine(AppContext.BaseDirectory, "lang", "CategoryTranslations");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "de-DE.json"), """{"Games": "Spiele"}""");

        Assert.Equal("Spiele", CategoryTranslator.Translate("Games", "de-DE"));
        // A label missing from the file comes back unchanged, and so does any label for en-US.
        Assert.Equal("Code", CategoryTranslator.Translate("Code", "de-DE"));
        Assert.Equal("Games", CategoryTranslator.Translate("Games", "en-US"));
        Assert.True(CategoryTranslator.IsKnownCategoryLabel("Other"));
    }
}
