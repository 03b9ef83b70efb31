/*
 * Tests for the text formatting path and its model files: a fallback engine that swaps in the
 * rule-based formatter, a settings store that recovers from a backup, and a model manager that
 * downloads, checks and deletes files. Each test gets its own instance, so every test has a fresh
 * TempDirectory that Dispose removes. No test touches the network: each HttpClient is built on
 * StubHandler, which answers from a delegate and lets a test record or fake every response.
 */
using System.Net;
using System.Security.Cryptography;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.PostProcessing;

namespace IceWhisper.Tests;

public sealed class FormatterTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task FallbackEngineFormatsEmailWhenOnnxModelIsMissingOrPrimaryFails()
    {
        // An empty folder has no model files, so the ONNX engine reports itself unavailable; this
        // is the first of the two primary failures below.
        var emptyModelFolder = Directory.CreateDirectory(_temp.File("no-model")).FullName;
        var onnx = new OnnxGenAiFormatterEngine(emptyModelFolder);
        Assert.False(onnx.IsAvailable);

        // Email mode turns "um the report is ready" into a greeting, the capitalised sentence with
        // a full stop, and a sign-off, separated by blank lines.
        var expected = $"Hi,{Environment.NewLine}{Environment.NewLine}The report is ready.{Environment.NewLine}{Environment.NewLine}Best,";
        // Both an unavailable primary and a throwing one must give the rule-based text, and
        // FallbackReason stays null, so using the fallback is treated as a normal result.
        foreach (var primary in new IAiFormatterEngine[] { onnx, new StubEngine(_ => throw new InvalidOperationException("boom")) })
        {
            var result = await CreateProcessor(new FallbackFormatterEngine(primary, new RuleBasedFormatterEngine()))
                .ProcessAsync("um the report is ready", null);
            Assert.Equal(expected, result.Text);
            Assert.Null(result.FallbackReason);
        }

        // When the primary answers, its text comes back unchanged, with no rule-based pass on top.
        var answered = await CreateProcessor(new FallbackFormatterEngine(new StubEngine(text => "From model: " + text), new RuleBasedFormatterEngine()))
            .ProcessAsync("the report is ready", null);
        Assert.Equal("From model: the report is ready", answered.Text);
    }

    [Fact]
    public void PostProcessingSettingsStoreSavesAndFallsBackToBackupThenDefaults()
    {
        var path = _temp.File("post-processing.json");
        var store = new PostProcessingSettingsStore(path);
        // No file exists yet, so Load returns the defaults.
        Assert.Equal(PostProcessingSettings.Default, store.Load());

        var first = new PostProcessingSettings(true, true, false, TextFormattingMode.Email, "phi");
        store.Save(first);
        Assert.Equal(first, new PostProcessingSettingsStore(path).Load());
        store.Save(first with { SelectedMode = TextFormattingMode.Bullets });

        File.WriteAllText(path, "{ not json");
        Assert.Equal(first, store.Load());

        File.WriteAllText(path + ".bak", "also broken");
        // With both files unreadable, Load falls back to a fixed settings value, written out here
        // field by field.
        Assert.Equal(new PostProcessingSettings(true, false, true, TextFormattingMode.Raw, null), store.Load());
    }

    [Fact]
    public async Task DownloadInstallsCheckedFilesAndDeleteRemovesThem()
    {
        var requested = new List<string>();
        using var client = new HttpClient(new StubHandler(request =>
        {
            requested.Add(request.RequestUri!.AbsolutePath);
            // Only the path ending in model.onnx gets ModelBytes; every other file gets the two
            // bytes "{}".
            return Ok(request.RequestUri.AbsolutePath.EndsWith("model.onnx") ? ModelBytes : "{}"u8.ToArray());
        }));
        using var manager = new FormatterModelManager(_temp.Path, client, [TestModel]);
        var progress = new ProgressRecorder();

        await manager.DownloadModelAsync("tiny", progress, CancellationToken.None);

        Assert.True(manager.IsModelAvailable("tiny"));
        Assert.Equal(ModelBytes, File.ReadAllBytes(Path.Combine(manager.ModelDirectory("tiny"), "model.onnx")));
        // Each URL path is "/" + repository + "/resolve/" + revision + "/" + remote path, taken
        // from TestModel, so "org/tiny" and "abc123" give the two paths, requested in catalogue
        // order.
        Assert.Equal(["/org/tiny/resolve/abc123/cpu/genai_config.json", "/org/tiny/resolve/abc123/cpu/model.onnx"], requested);
        // The last report names the local file with 8 of 8 bytes done.
        Assert.Equal(new FormatterModelDownloadProgress("model.onnx", ModelBytes.Length, ModelBytes.Length), progress.Reports[^1]);

        manager.DeleteModel("tiny");
        Assert.False(manager.IsModelAvailable("tiny"));
        Assert.False(manager.IsModelAvailable("unknown-id"));
        // DeleteModel removes the model's whole folder and leaves the root empty.
        Assert.Empty(Directory.GetFileSystemEntries(_temp.Path));
    }

    [Fact]
    public async Task ChecksumMismatchOrCancellationLeavesNoModel()
    {
        // Zeroed bytes of the right length pass the 8-byte minimum size but not the hash.
        using var wrongBytes = new HttpClient(new StubHandler(_ => Ok(new byte[ModelBytes.Length])));
        using var manager = new FormatterModelManager(_temp.Path, wrongBytes, [TestModel]);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.DownloadModelAsync("tiny", null, CancellationToken.None));
        Assert.Contains("Checksum mismatch", error.Message);
        Assert.False(manager.IsModelAvailable("tiny"));
        // A rejected download leaves no partial files behind.
        Assert.Empty(Directory.GetFileSystemEntries(_temp.Path));

        using var cts = new CancellationTokenSource();
        using var cancelling = new HttpClient(new StubHandler(_ =>
        {
            // The token is cancelled during the first request, after the handler has already built
            // a response.
            cts.Cancel();
            return Ok("{}"u8.ToArray());
        }));
        using var cancelled = new FormatterModelManager(_temp.Path, cancelling, [TestModel]);
        // ThrowsAny also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.DownloadModelAsync("tiny", null, cts.Token));
        Assert.Empty(Directory.GetFileSystemEntries(_temp.Path));
    }

    private static readonly byte[] ModelBytes = [1, 2, 3, 4, 5, 6, 7, 8];

    /// <summary>
    /// Only the second file has a SHA-256 and a minimum size; the first has neither, so "{}" is
    /// accepted for it.
    /// </summary>
    private static readonly FormatterModelInfo TestModel = new(
        "tiny",
        "Tiny",
        10,
        "org/tiny",
        "abc123",
        [
            new("cpu/genai_config.json", "genai_config.json"),
            new("cpu/model.onnx", "model.onnx", Convert.ToHexString(SHA256.HashData(ModelBytes)), MinimumSizeBytes: 8),
        ]);

    /// <summary>
    /// The processor has AI formatting on and uses Email mode, with its vocabulary and profile
    /// stores kept in the temp folder.
    /// </summary>
    private TextPostProcessor CreateProcessor(IAiFormatterEngine engine) =>
        new(new VoiceCommandProcessor(),
            new CustomVocabularyStore(_temp.File("custom-vocabulary.json")),
            new AppProfileManager(_temp.File("app-profiles.json")),
            new AiFormatter(engine),
            enabled: true,
            aiFormattingEnabled: true,
            TextFormattingMode.Email);

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// The stub is always available and ignores the prompt and mode, so only the delegate decides
    /// what it returns.
    /// </summary>
    private sealed class StubEngine(Func<string, string> generate) : IAiFormatterEngine
    {
        public string Name => "stub";
        public bool IsAvailable => true;
        public string? AvailabilityReason => null;
        public Task WarmupAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<string> GenerateAsync(string text, string prompt, TextFormattingMode mode, string customPrompt, CancellationToken cancellationToken = default)
            => Task.FromResult(generate(text));
    }

    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(respond(request));
    }

    /// <summary>
    /// Keeps every report in order, so a test can check the last one.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<FormatterModelDownloadProgress>
    {
        public List<FormatterModelDownloadProgress> Reports { get; } = [];

        public void Report(FormatterModelDownloadProgress value) => Reports.Add(value);
    }
}
