using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntimeGenAI;

namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// Formats text with an instruction model in the ONNX Runtime GenAI layout (genai_config.json, the
/// ONNX graph and the tokenizer files in one folder). The model loads on warm-up or first use;
/// availability is judged from the folder alone, so the native library is never touched for a
/// folder without a model.
/// </summary>
public sealed class OnnxGenAiFormatterEngine : IAiFormatterEngine, IDisposable
{
    /// <summary>
    /// About AiFormatter's 2000-character output limit, with room to spare.
    /// </summary>
    private const int MaxNewTokens = 640;

    private readonly string _modelDirectory;
    private readonly object _gate = new();
    private Model? _model;
    private Tokenizer? _tokenizer;
    private volatile bool _disposed;

    public OnnxGenAiFormatterEngine(string modelDirectory)
    {
        _modelDirectory = modelDirectory;
    }

    public string Name => "onnx-genai";

    public bool IsAvailable => AvailabilityReason is null;

    public string? AvailabilityReason
    {
        get
        {
            if (_disposed)
            {
                return "formatter engine disposed";
            }

            if (!File.Exists(Path.Combine(_modelDirectory, "genai_config.json")))
            {
                return $"no genai_config.json in {_modelDirectory}";
            }

            return Directory.EnumerateFiles(_modelDirectory, "*.onnx").Any()
                ? null
                : $"no ONNX model in {_modelDirectory}";
        }
    }

    public Task WarmupAsync(CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            lock (_gate)
            {
                EnsureLoaded();
            }
        }, cancellationToken);

    /// <summary>
    /// The formatter's prompt is the system message and the text the user message, put through the
    /// model's own chat template; decoding is greedy and stops at the end token or after
    /// MaxNewTokens new tokens. One generation runs at a time.
    /// </summary>
    public Task<string> GenerateAsync(
        string text,
        string prompt,
        TextFormattingMode mode,
        string customPrompt,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            lock (_gate)
            {
                EnsureLoaded();
                var messages = JsonSerializer.Serialize(new[]
                {
                    new { role = "system", content = prompt },
                    new { role = "user", content = text }
                });
                // An empty template selects the one in the model's tokenizer_config.json.
                var chat = _tokenizer!.ApplyChatTemplate(string.Empty, messages, string.Empty, true);
                using var sequences = _tokenizer.Encode(chat);
                using var generatorParams = new GeneratorParams(_model!);
                generatorParams.SetSearchOption("max_length", sequences[0].Length + MaxNewTokens);
                generatorParams.SetSearchOption("do_sample", false);
                using var generator = new Generator(_model!, generatorParams);
                generator.AppendTokenSequences(sequences);
                using var stream = _tokenizer.CreateStream();

                var output = new StringBuilder();
                // Dispose sets the flag so an abandoned generation stops at the next token.
                while (!generator.IsDone() && !_disposed)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    generator.GenerateNextToken();
                    output.Append(stream.Decode(generator.GetSequence(0)[^1]));
                }

                return output.ToString().Trim();
            }
        }, cancellationToken);

    public void Dispose()
    {
        _disposed = true;
        lock (_gate)
        {
            _tokenizer?.Dispose();
            _tokenizer = null;
            _model?.Dispose();
            _model = null;
        }
    }

    /// <summary>
    /// Called under the gate; the first call loads the native library and the model.
    /// </summary>
    private void EnsureLoaded()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_model is not null)
        {
            return;
        }

        var model = new Model(_modelDirectory);
        try
        {
            _tokenizer = new Tokenizer(model);
        }
        catch
        {
            model.Dispose();
            throw;
        }

        _model = model;
    }
}
