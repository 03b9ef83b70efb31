/*
 * Transcribes audio with a Whisper.net model that is loaded once from a file. The constructor
 * checks the model file and builds a factory and a processor set to either a fixed language or
 * language detection. Each call feeds the samples to the processor and joins the returned segment
 * texts. Calls are serialized on one lock and block until every segment has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using IceWhisper.Core.Pipeline;
using Whisper.net;

namespace IceWhisper.Core.Asr;

public sealed class WhisperNetEngine : IAsrTranscriber, IDisposable
{
    private readonly WhisperFactory _factory;
    private readonly WhisperProcessor _processor;
    private readonly object _inferenceLock = new();

    public WhisperNetEngine(string modelPath, string language = "en")
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            throw new ArgumentException("Model path must not be empty.", nameof(modelPath));
        }

        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("Whisper model file not found.", modelPath);
        }

        var modelFile = new FileInfo(modelPath);
        if (modelFile.Length <= 0)
        {
            throw new InvalidOperationException($"Whisper model file is empty: {modelPath}");
        }

        _factory = WhisperFactory.FromPath(modelPath);

        var builder = _factory.CreateBuilder();
        // A null, blank or 'auto' value (in any case) selects language detection; any other value
        // is passed to the processor as a fixed language.
        if (!string.IsNullOrWhiteSpace(language) && !string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase))
        {
            builder.WithLanguage(language);
        }
        else
        {
            builder.WithLanguageDetection();
        }

        _processor = builder.Build();
    }

    public Models.TranscriptionResult Transcribe(float[] audio, CancellationToken cancellationToken = default)
    {
        // Null or empty input returns an empty result with 0 ms, without taking the lock or
        // touching the processor.
        if (audio == null || audio.Length == 0)
        {
            return new Models.TranscriptionResult(string.Empty, Array.Empty<TimeSpan>(), true, 0);
        }

        lock (_inferenceLock)
        {
            // Duration is wall-clock time measured around the full segment enumeration.
            var start = DateTime.UtcNow;
            var text = CollectTranscript(_processor.ProcessAsync(audio, cancellationToken), cancellationToken);
            var duration = (DateTime.UtcNow - start).TotalMilliseconds;
            return new Models.TranscriptionResult(text, Array.Empty<TimeSpan>(), true, duration);
        }
    }

    private static string CollectTranscript(IAsyncEnumerable<SegmentData> segments, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        var enumerator = segments.GetAsyncEnumerator(cancellationToken);
        try
        {
            // The async segment stream is drained synchronously, blocking the calling thread until
            // each segment is produced.
            while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
            {
                var text = enumerator.Current?.Text;
                // Blank segments are dropped, and the rest are trimmed and joined with single
                // spaces.
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(text.Trim());
            }
        }
        finally
        {
            // The enumerator is disposed even when enumeration throws or is cancelled.
            enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        return builder.ToString().Trim();
    }

    public void Dispose()
    {
        // The processor is built from the factory, so it is disposed before the factory.
        _processor.Dispose();
        _factory.Dispose();
    }
}
