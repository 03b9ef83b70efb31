/*
 * Collects speech audio into a rolling buffer and decodes it through Whisper one request at a
 * time, reporting interim and final transcripts. FeedChunk updates state under _stateLock, decides
 * whether an interim or final decode is due, and snapshots the buffer into an InferenceRequest.
 * EnqueueInference chains RunInference onto _inferenceQueue, so decodes run in sequence and never
 * overlap. Results are checked against the current generation, so decodes started before StartRun
 * or Reset are discarded. A speech end that arrives during a decode is remembered and decoded as a
 * final afterwards, and repeated failures turn streaming off and raise OnFallback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.Models;
using Serilog;

namespace IceWhisper.Core.Pipeline;

/// <summary>
/// Whisper.net runs one native Whisper state, while IceWhisper can ask for multiple decodes
/// from different revisions/hypotheses. This provider serializes those decodes through one
/// active task and lets result revalidation discard stale output.
/// </summary>
public sealed class WhisperNetStreamingProvider : IStreamingProvider
{
    /// <summary>
    /// Equals 480,000 samples. TrimBuffer drops the oldest samples beyond this.
    /// </summary>
    private const int MaxBufferSamples = 16000 * 30; // 30 seconds max

    private readonly IAsrTranscriber _engine;
    private readonly int _updateIntervalMs;
    private readonly int _maxConsecutiveFailures;

    /// <summary>
    /// _stateLock guards every field below it, while _queueLock guards only _inferenceQueue. No
    /// shown code holds both locks at once.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly object _queueLock = new();
    /// <summary>
    /// This is the tail of the decode chain, and each new decode is appended after it.
    /// </summary>
    private Task _inferenceQueue = Task.CompletedTask;

    private List<float> _audioBuffer = [];
    /// <summary>
    /// StartRun increments this value and each request carries it. A result whose generation no
    /// longer matches is dropped.
    /// </summary>
    private ulong _generation;
    private int _revision;
    private DateTime _lastTranscribeAtUtc = DateTime.MinValue;
    private bool _isSpeechActive;
    /// <summary>
    /// Set when a request is built and cleared when its decode returns in the same generation.
    /// While it is set, FeedChunk builds no new request.
    /// </summary>
    private bool _pendingTranscription;
    private int _consecutiveFailures;
    private bool _streamingDisabled;
    /// <summary>
    /// Marks a speech end that arrived while a decode was in flight, so a final is still owed.
    /// </summary>
    private bool _pendingFinal;
    private DateTime _pendingFinalSpeechEndUtc = DateTime.MinValue;
    private string _lastTranscript = string.Empty;

    public WhisperNetStreamingProvider(IAsrTranscriber engine, int updateIntervalMs = 800, int maxConsecutiveFailures = 3)
    {
        _engine = engine;
        _updateIntervalMs = WhisperTuning.ClampUpdateIntervalMs(updateIntervalMs);
        // A value of 0 or below becomes 1, which disables streaming after the first failure.
        _maxConsecutiveFailures = Math.Max(1, maxConsecutiveFailures);
    }

    public Action<StreamingUpdate>? OnPartialResult { get; set; }
    public Action<ulong, string>? OnFallback { get; set; }
    public Action<string, double, IReadOnlyDictionary<string, string>>? OnSpanComplete { get; set; }

    public void StartRun()
    {
        lock (_stateLock)
        {
            // Decodes already queued still call the engine, but their results fail the generation
            // check and are dropped.
            _generation++;
            _audioBuffer = [];
            _revision = 0;
            _isSpeechActive = false;
            _lastTranscribeAtUtc = DateTime.MinValue;
            _pendingTranscription = false;
            _pendingFinal = false;
            _consecutiveFailures = 0;
            _streamingDisabled = false;
            _lastTranscript = string.Empty;
        }
    }

    public void Reset() => StartRun();

    public string? CompletedTranscript()
    {
        lock (_stateLock)
        {
            return string.IsNullOrWhiteSpace(_lastTranscript) ? null : _lastTranscript;
        }
    }

    public void FeedChunk(AudioChunk chunk, bool isSpeechActive)
    {
        InferenceRequest? request = null;

        lock (_stateLock)
        {
            // Once disabled, chunks are ignored until StartRun clears the flag.
            if (_streamingDisabled)
            {
                return;
            }

            // The previous state is needed to detect the falling edge that triggers a final
            // decode.
            var wasSpeechActive = _isSpeechActive;
            _isSpeechActive = isSpeechActive;

            // Build cumulative buffer
            if (isSpeechActive && chunk.Samples.Length > 0)
            {
                _audioBuffer.AddRange(chunk.Samples);
                TrimBuffer();
            }

            // Nothing to decode yet, for example when silence arrives before any speech.
            if (_audioBuffer.Count == 0)
            {
                return;
            }

            var shouldTranscribe = false;

            // Final transcription at speech end
            if (wasSpeechActive && !isSpeechActive)
            {
                shouldTranscribe = true;
            }
            // Interim updates during speech
            else if (isSpeechActive)
            {
                // Because MinValue is the start value, the first interim decode fires at once.
                // With 800 ms and a last completion 500 ms ago, no decode runs.
                shouldTranscribe = (DateTime.UtcNow - _lastTranscribeAtUtc).TotalMilliseconds >= _updateIntervalMs;
            }

            // Interim requests that arrive during a decode are skipped rather than queued. Only a
            // speech end is carried over.
            if (!shouldTranscribe || _pendingTranscription)
            {
                // If speech ended while transcription is queued, ensure we produce a final too.
                if (wasSpeechActive && !isSpeechActive && _pendingTranscription)
                {
                    _pendingFinal = true;
                    // The time is stored so the deferred final measures its latency from the real
                    // speech end.
                    _pendingFinalSpeechEndUtc = DateTime.UtcNow;
                }
                return;
            }

            _pendingTranscription = true;
            _revision++;

            var isFinal = wasSpeechActive && !isSpeechActive;
            // The copy lets the decode run outside the lock while FeedChunk keeps appending.
            var audioSnapshot = _audioBuffer.ToArray();

            request = new InferenceRequest(
                Audio: audioSnapshot,
                Generation: _generation,
                Revision: _revision,
                IsFinal: isFinal,
                SpeechEndUtc: DateTime.UtcNow);
        }

        if (request is not null)
        {
            // The request is enqueued after _stateLock is released.
            EnqueueInference(() => RunInference(request));
        }
    }

    public Task WhenIdle()
    {
        lock (_queueLock)
        {
            // The returned task completes when the current tail finishes. A pending final that the
            // running decode enqueues runs after it and is not covered.
            return _inferenceQueue;
        }
    }

    private void EnqueueInference(Action action)
    {
        lock (_queueLock)
        {
            // Continuations run whether or not the previous task faulted. The action is passed as
            // state so the lambda can be static.
            _inferenceQueue = _inferenceQueue.ContinueWith(
                static (_, state) => ((Action)state!).Invoke(),
                action,
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    private void RunInference(InferenceRequest request)
    {
        try
        {
            InferenceRequest? pendingFinalRequest = null;
            var decodeStartedUtc = DateTime.UtcNow;
            // The engine runs without _stateLock held, so audio keeps buffering during the decode.
            var result = _engine.Transcribe(request.Audio, default);
            var decodeDurationMs = (DateTime.UtcNow - decodeStartedUtc).TotalMilliseconds;

            // This span is reported even when the result is later dropped as stale.
            OnSpanComplete?.Invoke(
                "asr.streamingWhisperDecode",
                decodeDurationMs,
                new Dictionary<string, string>
                {
                    ["audioSamples"] = request.Audio.Length.ToString(),
                    ["textLength"] = (result.Text?.Length ?? 0).ToString(),
                    ["isFinal"] = request.IsFinal.ToString()
                });

            lock (_stateLock)
            {
                if (request.Generation != _generation || _streamingDisabled)
                {
                    return;
                }

                _pendingTranscription = false;
                // The interim interval is measured from when a decode finishes, not from when it
                // starts.
                _lastTranscribeAtUtc = DateTime.UtcNow;
                _consecutiveFailures = 0;

                // Drop the decoded audio after a final to start fresh
                if (request.IsFinal)
                {
                    // Dropping only after a final means the next utterance starts from the speech
                    // that arrived during this decode, while interim decodes keep the whole
                    // utterance and re-decode it from the start.
                    _audioBuffer.RemoveRange(0, Math.Min(request.Audio.Length, _audioBuffer.Count));
                }

                // This is built here because _pendingTranscription has just been cleared. After a
                // non-final interim, the whole utterance is still buffered and is decoded as the
                // final.
                pendingFinalRequest = TryBuildPendingFinalRequestUnsafe();
            }

            if (pendingFinalRequest is not null)
            {
                // The pending final is queued behind the current decode.
                EnqueueInference(() => RunInference(pendingFinalRequest));
            }

            if (!string.IsNullOrWhiteSpace(result.Text))
            {
                string transcript;
                // The generation is checked again because StartRun may have run since the first
                // check. Blank text leaves the previous transcript in place and emits nothing.
                lock (_stateLock)
                {
                    if (request.Generation != _generation || _streamingDisabled)
                    {
                        return;
                    }

                    _lastTranscript = result.Text.Trim();
                    transcript = _lastTranscript;
                }

                // For an interim, SpeechEndUtc is when the request was built, so this covers
                // queueing plus decoding.
                var latencyMs = (DateTime.UtcNow - request.SpeechEndUtc).TotalMilliseconds;
                OnPartialResult?.Invoke(new StreamingUpdate(
                    transcript,
                    request.IsFinal,
                    true,
                    latencyMs,
                    request.Revision,
                    request.Audio.Length,
                    0,
                    0,
                    0));
            }
        }
        catch (Exception ex)
        {
            InferenceRequest? pendingFinalRequest = null;
            var shouldFallback = false;

            lock (_stateLock)
            {
                if (request.Generation != _generation || _streamingDisabled)
                {
                    return;
                }

                _pendingTranscription = false;
                // Any successful decode resets this counter to zero.
                _consecutiveFailures++;

                // With a limit of 3, three failures in a row disable streaming, while a success in
                // between starts the count over.
                if (_consecutiveFailures >= _maxConsecutiveFailures)
                {
                    _streamingDisabled = true;
                    // The owed final is discarded because no further decodes will run.
                    _pendingFinal = false;
                    shouldFallback = true;
                }
                else
                {
                    // Below the limit, a pending final is still attempted on the next decode.
                    pendingFinalRequest = TryBuildPendingFinalRequestUnsafe();
                }
            }

            Log.Warning(ex,
                "Whisper streaming decode failed. Generation={Generation} Revision={Revision}",
                request.Generation,
                request.Revision);

            if (pendingFinalRequest is not null)
            {
                EnqueueInference(() => RunInference(pendingFinalRequest));
            }

            if (shouldFallback)
            {
                string? fallbackTranscript = null;
                lock (_stateLock)
                {
                    if (!string.IsNullOrWhiteSpace(_lastTranscript))
                    {
                        fallbackTranscript = _lastTranscript;
                    }
                }

                if (!string.IsNullOrWhiteSpace(fallbackTranscript))
                {
                    // The last good transcript is reported as final before the fallback is
                    // signalled.
                    OnPartialResult?.Invoke(new StreamingUpdate(
                        fallbackTranscript,
                        true,
                        true,
                        0,
                        request.Revision,
                        request.Audio.Length,
                        0,
                        0,
                        0));
                }

                OnFallback?.Invoke(request.Generation, ex.Message);
            }
        }
    }

    /// <summary>
    /// Called under _stateLock from FeedChunk. With 480,500 samples it removes the 500 oldest.
    /// </summary>
    private void TrimBuffer()
    {
        if (_audioBuffer.Count <= MaxBufferSamples)
        {
            return;
        }

        var removeCount = _audioBuffer.Count - MaxBufferSamples;
        _audioBuffer.RemoveRange(0, removeCount);
    }

    /// <summary>
    /// The caller must hold _stateLock. Returns null unless a final is owed, no decode is in flight
    /// and audio remains; otherwise it claims the in-flight slot itself.
    /// </summary>
    private InferenceRequest? TryBuildPendingFinalRequestUnsafe()
    {
        if (!_pendingFinal || _pendingTranscription || _audioBuffer.Count == 0)
        {
            return null;
        }

        _pendingFinal = false;
        _pendingTranscription = true;
        _revision++;

        return new InferenceRequest(
            Audio: _audioBuffer.ToArray(),
            Generation: _generation,
            Revision: _revision,
            IsFinal: true,
            SpeechEndUtc: _pendingFinalSpeechEndUtc);
    }

    private sealed record InferenceRequest(
        float[] Audio,
        ulong Generation,
        int Revision,
        bool IsFinal,
        DateTime SpeechEndUtc);
}
