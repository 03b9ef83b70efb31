/*
 * Runs one dictation run at a time: audio chunks from the capture source go through the
 * voice-activity processor, the streaming provider and the speech segmenter, and each finished
 * segment is transcribed on a single serial task chain. One lock guards the generation counter,
 * the running and stopping flags, the final-emitted flag and the state. Each deferred callback
 * checks the generation it captured, so work left from an abandoned run cannot emit results or
 * change state. Start must come before chunks are handled. Stop ends capture, chooses how to
 * produce the last final (flushed segment, whole recording or streaming transcript) and returns to
 * Idle once the queued work finishes.
 */
using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

public sealed class DictationPipeline
{
    private const int FallbackMinSamples = 1024;
    private readonly IAudioCaptureSource _captureService;
    private readonly IVadProcessor _vadProcessor;
    private readonly ISpeechSegmenter _segmenter;
    private readonly IAsrTranscriber _asrEngine;
    private readonly StreamingOptions _streamingOptions;
    private readonly IStreamingProvider _streamingProvider;
    /// <summary>
    /// Bumped on each start and when a run is abandoned, so callbacks can tell whether they still
    /// belong to the current run.
    /// </summary>
    private ulong _runGeneration;
    /// <summary>
    /// True from Start, or from the first fixture chunk, until the run reaches Idle; while it is
    /// false, Handle drops chunks and every generation check fails.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Set by Stop so that chunks arriving while capture shuts down are ignored; it is cleared when
    /// the run goes Idle.
    /// </summary>
    private bool _isStopping;
    /// <summary>
    /// Set once a final result has been emitted in the current run, so Stop does not emit a second
    /// final for the same speech.
    /// </summary>
    private bool _hasFinalInRun;
    private PipelineState _state = PipelineState.Idle;
    private readonly object _stateLock = new();
    private readonly object _inferenceQueueLock = new();
    /// <summary>
    /// Tail of a task chain that EnqueueInference extends under _inferenceQueueLock, so
    /// transcriptions and idle transitions run one after another in the order they were queued.
    /// </summary>
    private Task _inferenceQueue = Task.CompletedTask;

    /// <summary>
    /// When false, Handle does not feed the segmenter and Stop does not flush it, so the only
    /// finals come from Stop's whole-recording or streaming paths.
    /// </summary>
    public bool AllowSegmentFinals { get; set; } = true;

    public DictationPipeline(
        IAudioCaptureSource captureService,
        IVadProcessor vadProcessor,
        ISpeechSegmenter segmenter,
        IAsrTranscriber asrEngine,
        StreamingOptions? streamingOptions = null,
        IStreamingProvider? streamingProvider = null)
    {
        _captureService = captureService;
        _vadProcessor = vadProcessor;
        _segmenter = segmenter;
        _asrEngine = asrEngine;
        _streamingOptions = streamingOptions ?? new StreamingOptions();
        _streamingProvider = streamingProvider ?? new StreamingTranscriber(_asrEngine, _streamingOptions);
        // Assigns the pipeline's handlers to the provider and the capture source. The span
        // callback is wrapped in a lambda so that OnSpanComplete is read at each call and can be
        // set after construction.
        _streamingProvider.OnPartialResult = HandleStreamingPartialResult;
        _streamingProvider.OnFallback = HandleStreamingFallback;
        _streamingProvider.OnSpanComplete = (name, ms, tags) => OnSpanComplete?.Invoke(name, ms, tags);
        _captureService.OnAudioChunk = Handle;
    }

    public PipelineState State
    {
        get
        {
            lock (_stateLock)
            {
                return _state;
            }
        }
    }

    public Action<TranscriptionResult>? OnFinalResult { get; set; }
    public Action<StreamingUpdate>? OnPartialResult { get; set; }
    public Action<string>? OnStreamingFallback { get; set; }
    public Action<Exception>? OnError { get; set; }
    public Action<PipelineState>? OnStateChange { get; set; }
    public Action<string, double, IReadOnlyDictionary<string, string>>? OnSpanComplete { get; set; }

    public void Start(string? deviceId = null)
    {
        ulong generation;
        lock (_stateLock)
        {
            // A second Start while a run is active or still finishing is ignored.
            if (_state != PipelineState.Idle)
            {
                return;
            }

            // Incrementing the generation makes any callback still queued from a previous run
            // stale.
            _runGeneration++;
            generation = _runGeneration;
            _isRunning = true;
            _isStopping = false;
            _hasFinalInRun = false;
            _state = PipelineState.Capturing;
        }

        OnStateChange?.Invoke(PipelineState.Capturing);
        // The components are reset outside the lock, after Capturing is announced and before
        // capture starts, so the first chunk meets fresh VAD, segmenter and streaming state.
        _vadProcessor.Reset();
        _segmenter.Reset();
        _streamingProvider.StartRun();

        try
        {
            _captureService.StartCapture(deviceId);
        }
        catch (Exception ex)
        {
            bool shouldNotifyIdle;
            lock (_stateLock)
            {
                // If the generation changed while capture was starting, this run's state is left
                // alone; the error is still reported and rethrown to the caller.
                shouldNotifyIdle = _runGeneration == generation;
                if (shouldNotifyIdle)
                {
                    _isRunning = false;
                    _state = PipelineState.Idle;
                }
            }

            if (shouldNotifyIdle)
            {
                OnStateChange?.Invoke(PipelineState.Idle);
            }

            OnError?.Invoke(ex);
            throw;
        }
    }

    public float[] Stop()
    {
        ulong generation;
        PipelineState stateBeforeStop;

        lock (_stateLock)
        {
            if (!_isRunning)
            {
                // With no run active, Stop returns an empty array without touching the capture
                // source.
                return Array.Empty<float>();
            }

            // Setting this before StopCapture makes Handle ignore any chunk delivered while
            // capture shuts down.
            _isStopping = true;
        }

        var fullAudio = _captureService.StopCapture();
        // Flush returns the segment still in progress, if there is one; with AllowSegmentFinals
        // off nothing is flushed, and the whole-recording fallback decides instead.
        var maybeSegment = AllowSegmentFinals ? _segmenter.Flush(16000) : null;
        lock (_stateLock)
        {
            // Read after capture stops. A Transcribing state here means a segment inference queued
            // by Handle has not yet set the state back.
            generation = _runGeneration;
            stateBeforeStop = _state;
        }
        // Clips shorter than FallbackMinSamples (1024 samples) are not transcribed as whole audio, nor
        // is a run whose segment final already came (it would type the text twice).
        var shouldFallbackToFullAudio = maybeSegment is null && fullAudio.Length >= FallbackMinSamples && !HasFinalInRun(generation);
        var streamingCompletedTranscript = TryGetStreamingCompletedTranscript();
        // Streaming text with no final yet is enough on its own to enter the streaming branch,
        // even when there is no audio to transcribe.
        var hasStreamingFallbackText = !HasFinalInRun(generation) && !string.IsNullOrWhiteSpace(streamingCompletedTranscript);

        // The branches are tried in this order: streaming enabled with something to finalize, then
        // a flushed segment, then a pending segment inference, then the whole-recording fallback,
        // and otherwise an immediate Idle. Example: streaming disabled, no flushed segment, state
        // Capturing and 48000 samples with no final takes the fallback branch.
        if (_streamingOptions.Enabled && (maybeSegment is not null || shouldFallbackToFullAudio || hasStreamingFallbackText))
        {
            lock (_stateLock)
            {
                _state = PipelineState.Transcribing;
            }
            OnStateChange?.Invoke(PipelineState.Transcribing);

            // This waits for the streaming provider to drain before its completed transcript is
            // read and reset, and then queues behind any segment inference still pending from
            // Handle, whose final is kept.
            _ = _streamingProvider.WhenIdle().ContinueWith(_ => EnqueueInference(() =>
            {
                try
                {
                    var finalizedStreamingTranscript = TryGetStreamingCompletedTranscript();
                    _streamingProvider.Reset();
                    // Flushed segment audio comes first, then the full recording, and only then
                    // the streaming transcript; the last two only if no segment final came.
                    var fallbackAudio = maybeSegment?.Samples ?? (shouldFallbackToFullAudio && !HasFinalInRun(generation) ? fullAudio : null);
                    if (fallbackAudio is not null)
                    {
                        try
                        {
                            // Latency here covers only the transcription call, while the other
                            // branches measure from before the work was queued.
                            var t0 = DateTime.UtcNow;
                            var result = TranscribeWithSpan(fallbackAudio);
                            var latencyMs = (DateTime.UtcNow - t0).TotalMilliseconds;
                            var finalResult = result with { IsFinal = true, LatencyMs = latencyMs };
                            // The final is marked before the callback runs, so HasFinalInRun is
                            // already true for anything OnFinalResult triggers.
                            MarkFinalEmitted(generation);
                            OnFinalResult?.Invoke(finalResult);
                        }
                        catch (Exception ex)
                        {
                            OnError?.Invoke(ex);
                        }
                    }
                    else if (!HasFinalInRun(generation) && !string.IsNullOrWhiteSpace(finalizedStreamingTranscript))
                    {
                        MarkFinalEmitted(generation);
                        // The streaming transcript becomes the final with no timestamps and zero
                        // latency.
                        OnFinalResult?.Invoke(new TranscriptionResult(
                            finalizedStreamingTranscript,
                            Array.Empty<TimeSpan>(),
                            IsFinal: true,
                            LatencyMs: 0));
                    }
                }
                finally
                {
                    // finally returns the run to Idle even if OnFinalResult throws;
                    // TransitionToIdle does nothing if a newer run has started.
                    TransitionToIdle(generation);
                }
            }), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
        else if (maybeSegment is not null)
        {
            // Reset at once because this branch does not use the streaming transcript.
            _streamingProvider.Reset();
            // If the run was abandoned after capture stopped, nothing is queued and the state
            // stays as it is.
            if (SetStateIfCurrent(PipelineState.Transcribing, generation))
            {
                // Taken before queuing, so LatencyMs includes the time spent waiting behind
                // earlier inference.
                var speechEndUtc = DateTime.UtcNow;
                EnqueueInference(() =>
                {
                    try
                    {
                        var result = TranscribeWithSpan(maybeSegment.Samples);
                        var latencyMs = (DateTime.UtcNow - speechEndUtc).TotalMilliseconds;
                        var finalResult = result with { IsFinal = true, LatencyMs = latencyMs };
                        if (IsCurrentGeneration(generation))
                        {
                            MarkFinalEmitted(generation);
                            OnFinalResult?.Invoke(finalResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsCurrentGeneration(generation))
                        {
                            OnError?.Invoke(ex);
                        }
                    }

                    // Unlike Handle's segment work, which returns to Capturing, this queued work
                    // ends the run.
                    TransitionToIdle(generation);
                });
            }
        }
        else if (stateBeforeStop == PipelineState.Transcribing)
        {
            _streamingProvider.Reset();
            // Only the idle transition is queued, behind the pending segment inference, so that
            // inference can still emit its final while the run is current before the run ends.
            EnqueueInference(() =>
            {
                TransitionToIdle(generation);
            });
        }
        else if (shouldFallbackToFullAudio)
        {
            _streamingProvider.Reset();
            // Checked again because a queued segment inference may have emitted a final since
            // shouldFallbackToFullAudio was computed.
            if (HasFinalInRun(generation))
            {
                TransitionToIdle(generation);
                _vadProcessor.Reset();
                return fullAudio;
            }

            if (SetStateIfCurrent(PipelineState.Transcribing, generation))
            {
                var speechEndUtc = DateTime.UtcNow;
                EnqueueInference(() =>
                {
                    // A segment inference queued before Stop may have emitted the final meanwhile.
                    if (HasFinalInRun(generation))
                    {
                        TransitionToIdle(generation);
                        return;
                    }

                    try
                    {
                        var result = TranscribeWithSpan(fullAudio);
                        var latencyMs = (DateTime.UtcNow - speechEndUtc).TotalMilliseconds;
                        var finalResult = result with { IsFinal = true, LatencyMs = latencyMs };
                        if (IsCurrentGeneration(generation))
                        {
                            MarkFinalEmitted(generation);
                            OnFinalResult?.Invoke(finalResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsCurrentGeneration(generation))
                        {
                            OnError?.Invoke(ex);
                        }
                    }

                    TransitionToIdle(generation);
                });
            }
        }
        else
        {
            _streamingProvider.Reset();
            // Nothing to transcribe: the run ends at once, and the generation is bumped so that
            // any callback still queued for this run finds itself stale.
            ulong generationAtNotify;
            lock (_stateLock)
            {
                _isRunning = false;
                _state = PipelineState.Idle;
                _isStopping = false;
                _runGeneration++;
                generationAtNotify = _runGeneration;
            }

            // Checked under the lock again, so Idle is not announced if another Start has already
            // begun.
            if (ShouldNotifyIdle(generationAtNotify))
            {
                OnStateChange?.Invoke(PipelineState.Idle);
            }
        }

        // Both paths that return audio reset the VAD; the array returned is the full recording
        // from StopCapture.
        _vadProcessor.Reset();
        return fullAudio;
    }

    /// <summary>
    /// Feeds a chunk directly, starting a run first if none is active, so the pipeline can be
    /// driven without a capture device.
    /// </summary>
    public void ProcessFixtureChunk(AudioChunk chunk)
    {
        EnsureFixtureRun();
        Handle(chunk);
    }

    private void Handle(AudioChunk chunk)
    {
        // Chunks that arrive outside a run, or while Stop is in progress, are dropped before they
        // reach the VAD.
        var generation = CurrentGenerationIfRunning();
        if (generation is null)
        {
            return;
        }

        if (IsStopping(generation.Value))
        {
            return;
        }

        var hasSpeech = _vadProcessor.Process(chunk.Samples);
        // The state follows the VAD verdict: Streaming for speech with streaming enabled,
        // SpeechDetected for speech without streaming, and Capturing for silence.
        if (hasSpeech && _streamingOptions.Enabled)
        {
            SetStateIfCurrent(PipelineState.Streaming, generation.Value);
        }
        else
        {
            SetStateIfCurrent(hasSpeech ? PipelineState.SpeechDetected : PipelineState.Capturing, generation.Value);
        }

        // Every chunk, speech or not, goes to the streaming provider before the segmenter sees it.
        _streamingProvider.FeedChunk(chunk, hasSpeech);
        SpeechSegment? segment = null;
        if (AllowSegmentFinals)
        {
            segment = _segmenter.Process(chunk, hasSpeech);
        }
        if (segment is null)
        {
            return;
        }

        // The state moves to Transcribing before the inference is queued; if the run has ended in
        // the meantime, the segment is dropped.
        if (!SetStateIfCurrent(PipelineState.Transcribing, generation.Value))
        {
            return;
        }

        var speechEndUtc = DateTime.UtcNow;
        EnqueueInference(() =>
        {
            // Checked again inside the task, because a Stop or a new Start may have happened while
            // the work waited in the queue.
            if (!IsCurrentGeneration(generation.Value))
            {
                return;
            }

            try
            {
                var result = TranscribeWithSpan(segment.Samples);
                var latencyMs = (DateTime.UtcNow - speechEndUtc).TotalMilliseconds;
                var finalResult = result with { IsFinal = true, LatencyMs = latencyMs };
                if (IsCurrentGeneration(generation.Value))
                {
                    MarkFinalEmitted(generation.Value);
                    OnFinalResult?.Invoke(finalResult);
                }
            }
            catch (Exception ex)
            {
                if (IsCurrentGeneration(generation.Value))
                {
                    OnError?.Invoke(ex);
                }
            }

            // After a segment the run stays open in Capturing, until the next chunk sets a new
            // state.
            SetStateIfCurrent(PipelineState.Capturing, generation.Value);
        });
    }

    /// <summary>
    /// Lets fixture chunks start a run without opening the capture device. Unlike Start, it does
    /// not clear the stopping flag.
    /// </summary>
    private void EnsureFixtureRun()
    {
        lock (_stateLock)
        {
            if (_isRunning)
            {
                return;
            }

            _runGeneration++;
            _isRunning = true;
            _hasFinalInRun = false;
            _state = PipelineState.Capturing;
        }

        _vadProcessor.Reset();
        _segmenter.Reset();
        _streamingProvider.StartRun();
        OnStateChange?.Invoke(PipelineState.Capturing);
    }

    /// <summary>
    /// Returns null when no run is active; otherwise it returns the generation that a new chunk
    /// belongs to.
    /// </summary>
    private ulong? CurrentGenerationIfRunning()
    {
        lock (_stateLock)
        {
            if (!_isRunning)
            {
                return null;
            }

            return _runGeneration;
        }
    }

    /// <summary>
    /// Queued callbacks use this to decide whether their results still count for the run that is
    /// running now.
    /// </summary>
    private bool IsCurrentGeneration(ulong generation)
    {
        lock (_stateLock)
        {
            return _isRunning && _runGeneration == generation;
        }
    }

    private bool IsStopping(ulong generation)
    {
        lock (_stateLock)
        {
            return _isRunning && _runGeneration == generation && _isStopping;
        }
    }

    /// <summary>
    /// Returns false once the run has ended or been replaced, even if a final was emitted in it.
    /// </summary>
    private bool HasFinalInRun(ulong generation)
    {
        lock (_stateLock)
        {
            return _isRunning && _runGeneration == generation && _hasFinalInRun;
        }
    }

    private void MarkFinalEmitted(ulong generation)
    {
        lock (_stateLock)
        {
            // Marks are ignored for an older generation; _isRunning is not checked.
            if (_runGeneration == generation)
            {
                _hasFinalInRun = true;
            }
        }
    }

    /// <summary>
    /// Changes the state only for the current running generation and announces it after the lock is
    /// released. It returns false when the caller's run is gone, and callers use that to skip
    /// queuing work.
    /// </summary>
    private bool SetStateIfCurrent(PipelineState newState, ulong generation)
    {
        var shouldNotify = false;
        lock (_stateLock)
        {
            if (!_isRunning || _runGeneration != generation)
            {
                return false;
            }

            _state = newState;
            shouldNotify = _runGeneration == generation;
        }

        if (shouldNotify)
        {
            OnStateChange?.Invoke(newState);
        }

        return true;
    }

    /// <summary>
    /// Ends the run only if its generation is still current. Unlike SetStateIfCurrent, it does not
    /// require _isRunning.
    /// </summary>
    private void TransitionToIdle(ulong generation)
    {
        ulong generationAtNotify = 0;
        var shouldNotify = false;
        lock (_stateLock)
        {
            if (_runGeneration == generation)
            {
                _isRunning = false;
                _isStopping = false;
                _state = PipelineState.Idle;
                shouldNotify = true;
                generationAtNotify = _runGeneration;
            }
        }

        if (shouldNotify && ShouldNotifyIdle(generationAtNotify))
        {
            OnStateChange?.Invoke(PipelineState.Idle);
        }
    }

    /// <summary>
    /// Checked again after the caller released its lock, so a Start between the two locks
    /// suppresses the stale Idle notification.
    /// </summary>
    private bool ShouldNotifyIdle(ulong generationAtNotify)
    {
        lock (_stateLock)
        {
            return _runGeneration == generationAtNotify && _state == PipelineState.Idle;
        }
    }

    /// <summary>
    /// Each action runs after the previous task whatever its outcome, so an action that throws does
    /// not block later ones; the actions run on the thread-pool scheduler.
    /// </summary>
    private void EnqueueInference(Action action)
    {
        lock (_inferenceQueueLock)
        {
            _inferenceQueue = _inferenceQueue.ContinueWith(_ => action(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private string? TryGetStreamingCompletedTranscript() => _streamingProvider.CompletedTranscript();

    private void HandleStreamingPartialResult(StreamingUpdate update)
    {
        OnPartialResult?.Invoke(update);
    }

    /// <summary>
    /// Fallback notices are dropped unless the generation passed in is the pipeline's current
    /// running generation.
    /// </summary>
    private void HandleStreamingFallback(ulong generation, string reason)
    {
        if (!IsCurrentGeneration(generation))
        {
            return;
        }

        OnStreamingFallback?.Invoke(reason);
    }

    /// <summary>
    /// Times the synchronous Transcribe call and reports it as an asr.batchTranscribe span tagged
    /// with the sample count and the text length, which is 0 when Text is null; if Transcribe
    /// throws, no span is reported.
    /// </summary>
    private TranscriptionResult TranscribeWithSpan(float[] audio)
    {
        var t0 = DateTime.UtcNow;
        var result = _asrEngine.Transcribe(audio, CancellationToken.None);
        var ms = (DateTime.UtcNow - t0).TotalMilliseconds;
        OnSpanComplete?.Invoke("asr.batchTranscribe", ms, new Dictionary<string, string>
        {
            ["audioSamples"] = audio.Length.ToString(),
            ["textLength"] = (result.Text?.Length ?? 0).ToString(),
        });
        return result;
    }
}
