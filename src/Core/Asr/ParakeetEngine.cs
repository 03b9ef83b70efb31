/*
 * Runs speech recognition in three stages: audio becomes features, the ONNX encoder turns the
 * features into encoded frames, and the TDT decoder turns those frames into text through the
 * tokenizer. The one-shot and the chunked entry points both go through the same internal pipeline
 * under one lock, so the shared sessions and feature extractor serve one call at a time. Each
 * stage is timed separately, and the timings are returned with the text.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Models;
using IceWhisper.Core.Onnx;
using IceWhisper.Core.Pipeline;

namespace IceWhisper.Core.Asr;

public sealed class ParakeetEngine : IAsrTranscriber, IStreamingAsrTranscriber, IDisposable
{
    private readonly OnnxEncoderSession _encoderSession;
    private readonly OnnxDecoderSession _decoderSession;
    private readonly TdtDecoder _decoder;
    private readonly AudioFeatureExtractor _featureExtractor;
    /// <summary>
    /// Shared by Transcribe and TranscribeChunk, so calls arriving through either interface never
    /// overlap on the sessions.
    /// </summary>
    private readonly object _inferenceLock = new();

    public ParakeetEngine(
        string encoderPath,
        string decoderPath,
        string vocabularyPath,
        AudioFeatureExtractor? featureExtractor = null)
    {
        _encoderSession = new OnnxEncoderSession(encoderPath);
        // If the decoder session, the vocabulary or the decoder fails, the open encoder session is
        // disposed before the exception is rethrown. The decoder session is also disposed if it
        // was created, so neither session is left open by a failed constructor.
        try
        {
            _decoderSession = new OnnxDecoderSession(decoderPath);
            var tokenizer = Tokenizer.FromVocabularyPath(vocabularyPath);
            _decoder = new TdtDecoder(_decoderSession, tokenizer);
        }
        catch
        {
            _decoderSession?.Dispose();
            _encoderSession.Dispose();
            throw;
        }

        _featureExtractor = featureExtractor ?? new AudioFeatureExtractor(null);
    }

    public TranscriptionResult Transcribe(float[] audio, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(audio);

        lock (_inferenceLock)
        {
            var timings = TranscribeInternal(audio, out var text);
            return new TranscriptionResult(text, Array.Empty<TimeSpan>(), true, timings.TotalMs);
        }
    }

    public StreamingChunkResult TranscribeChunk(float[] audio, StreamingContext context)
    {
        ArgumentNullException.ThrowIfNull(audio);

        lock (_inferenceLock)
        {
            // Each chunk is transcribed on its own, and the context supplies only the final-chunk
            // flag, so no decoder state carries over between chunks.
            var timings = TranscribeInternal(audio, out var text);
            return new StreamingChunkResult(
                text,
                context.IsFinalChunk,
                timings.TotalMs,
                timings.FeatureMs,
                timings.EncoderMs,
                timings.DecoderMs);
        }
    }

    private StageTimings TranscribeInternal(float[] audio, out string text)
    {
        // The total stopwatch starts before the three stage timers and stops after them, so
        // TotalMs also covers the time spent between stages.
        var totalSw = Stopwatch.StartNew();
        var featureSw = Stopwatch.StartNew();
        var features = _featureExtractor.ExtractFeatures(audio);
        featureSw.Stop();

        var encoderSw = Stopwatch.StartNew();
        EncoderOutput encoderOutput = _encoderSession.RunEncoder(features);
        encoderSw.Stop();

        var decoderSw = Stopwatch.StartNew();
        text = _decoder.Decode(encoderOutput);
        decoderSw.Stop();

        totalSw.Stop();
        return new StageTimings(
            featureSw.Elapsed.TotalMilliseconds,
            encoderSw.Elapsed.TotalMilliseconds,
            decoderSw.Elapsed.TotalMilliseconds,
            totalSw.Elapsed.TotalMilliseconds);
    }

    public void Dispose()
    {
        // The decoder session is released first because the TdtDecoder holds a reference to it.
        _decoderSession.Dispose();
        _encoderSession.Dispose();
    }

    private readonly record struct StageTimings(
        double FeatureMs,
        double EncoderMs,
        double DecoderMs,
        double TotalMs);
}
