/*
 * Tests for the text post-processor: voice commands run first, then custom vocabulary, and an app
 * profile's vocabulary overrides the stored one. Rule-based Clean formatting runs when AI
 * formatting is on, and a disabled processor returns its input unchanged. The vocabulary and
 * profile files sit in a per-test temp folder.
 */
using IceWhisper.Core.PostProcessing;

namespace IceWhisper.Tests;

public sealed class PostProcessingTests : IDisposable
{
    /// <summary>
    /// The id "slack" matches the profile added in the first test.
    /// </summary>
    private static readonly PostProcessingAppInfo Slack = new("Slack", "slack", IsTerminal: false);
    private readonly TempDirectory _temp = new();
    private readonly CustomVocabularyStore _vocabulary;
    private readonly AppProfileManager _profiles;

    public PostProcessingTests()
    {
        _vocabulary = new CustomVocabularyStore(_temp.File("custom-vocabulary.json"));
        _profiles = new AppProfileManager(_temp.File("app-profiles.json"));
    }

    public void Dispose() => _temp.Dispose();

    private TextPostProcessor CreateProcessor(bool enabled = true, bool aiFormatting = false, TextFormattingMode mode = TextFormattingMode.Raw) =>
        new(new VoiceCommandProcessor(), _vocabulary, _profiles, new AiFormatter(), enabled, aiFormatting, mode);

    [Fact]
    public async Task VoiceCommandsAndVocabularyRunWithProfileOverridesWinning()
    {
        _vocabulary.SetSnapshot(new CustomVocabularySnapshot(
            new Dictionary<string, string> { ["ice whisper"] = "IceWhisper", ["jason"] = "Jayson" },
            new[] { "GitHub" },
            new Dictionary<string, string> { ["teh"] = "the" }));
        var overrides = new CustomVocabularySnapshot();
        // The key is upper case but still matches "jason", and this profile entry beats the stored
        // "Jayson".
        overrides.Corrections["JASON"] = "JSON";
        _profiles.Upsert(new AppProfile("slack", "Slack", vocabularyOverrides: overrides));

        var processor = CreateProcessor();
        var result = await processor.ProcessAsync("ice whisper posts jason to github comma tehn period", Slack);

        // "comma" and "period" become punctuation, "ice whisper" and "github" get the stored
        // forms, and "tehn" becomes "then".
        Assert.Equal("IceWhisper posts JSON to GitHub, then.", result.Text);
        // AI formatting is off here, so no "ai-format" step is listed.
        Assert.Equal(new[] { "voice-commands", "custom-vocabulary" }, result.AppliedTransforms);
        // "open quote" and "close quote" become quotation marks around "hi".
        Assert.Equal("she said \"hi\" and left.", (await processor.ProcessAsync("she said open quote hi close quote and left period", null)).Text);

        // Without the profile's app, the stored correction applies; the store reloads from disk.
        var reloaded = new CustomVocabularyStore(_temp.File("custom-vocabulary.json"));
        Assert.Equal("Jayson on GitHub", reloaded.Apply("jason on github", null));
    }

    [Fact]
    public async Task RuleBasedCleanFormattingAndDisabledPassThrough()
    {
        // Clean mode drops "um", the repeated "the" and the trailing "and", then capitalises and
        // adds a full stop.
        var processor = CreateProcessor(aiFormatting: true, mode: TextFormattingMode.Clean);
        var cleaned = await processor.ProcessAsync("um so the the meeting is at noon and", null);
        Assert.Equal("So the meeting is at noon.", cleaned.Text);
        Assert.Contains("ai-format", cleaned.AppliedTransforms);

        // Once disabled, even "period" stays as typed and no transforms are listed.
        processor.SetEnabled(false);
        var raw = await processor.ProcessAsync("um so the the meeting period", null);
        Assert.Equal("um so the the meeting period", raw.Text);
        Assert.Empty(raw.AppliedTransforms);
    }
}
