/*
 * Cuts live audio into fixed-size windows with left and right context, runs speech recognition on
 * each window in a background queue that handles one at a time, and merges the results into a
 * rolling transcript. FeedChunk adds samples to the current utterance under _stateLock while
 * speech is active and builds a chunk request whenever enough audio is buffered. When speech
 * stops, it builds tail requests and resets the cursor. Each request is stamped with the current
 * generation, and results from an older generation are discarded, so StartRun invalidates work
 * still in flight. Merged text goes out through OnPartialResult, and final results move it into
 * the completed transcript. Too many failures in a row suppress the run and raise OnFallback.
 */
using System.Text;
using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

public sealed class StreamingTranscriber : IStreamingProvider
{
    private readonly IAsrTranscriber _asrEngine;
    private readonly StreamingOptions _options;
    private readonly object _stateLock = new();
    /// <summary>
    /// _queueLock guards only the reassignment of _inferenceQueue. Every utterance, cursor and
    /// transcript field below is read and written under _stateLock.
    /// </summary>
    private readonly object _queueLock = new();

    /// <summary>
    /// Tail of a continuation chain. Each enqueued action runs after the previous one, so results
    /// are merged in the order their requests were built.
    /// </summary>
    private Task _inferenceQueue = Task.CompletedTask;
    /// <summary>
    /// Index into _currentUtterance of the first sample not yet sent as chunk core audio.
    /// TrimBuffer shifts it down when it removes leading samples.
    /// </summary>
    private int _nextChunkStart;
    private int _chunkIndex;
    /// <summary>
    /// Incremented only by StartRun. Requests carry the value current when they were built, and any
    /// mismatch marks their result as stale.
    /// </summary>
    private ulong _generation;
    /// <summary>
    /// Increases with every request and is reset only by StartRun, not at speech end, so revisions
    /// keep rising across utterances within a run.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Reset to zero by any successful inference of the current generation, so only failures with
    /// no success between them count toward suppression.
    /// </summary>
    private int _consecutiveFailures;
    private bool _isSuppressed;
    private List<float> _currentUtterance = [];
    private string _lastEmittedText = string.Empty;
    private string _rollingTranscript = string.Empty;
    private string _lastCompletedTranscript = string.Empty;
    /// <summary>
    /// Reusable scratch buffer for assembling model input. BuildChunkAudioInput copies out of it
    /// with ToArray, so queued requests never share it.
    /// </summary>
    private float[] _assemblyBuffer = [];

    public StreamingTranscriber(IAsrTranscriber asrEngine, StreamingOptions? options = null)
    {
        _asrEngine = asrEngine;
        _options = options ?? new StreamingOptions(true, 5120, 2560, 32000, 0, 40000, 3);
    }

    public Action<StreamingUpdate>? OnPartialResult { get; set; }
    public Action<ulong, string>? OnFallback { get; set; }
    public Action<string, double, IReadOnlyDictionary<string, string>?>? OnSpanComplete { get; set; }

    /// <summary>
    /// StartRun does not drain or wait on the queue. Queued and running requests finish later, but
    /// their results are dropped because their generation no longer matches. Clearing _isSuppressed
    /// here means a fallback lasts only until the next run.
    /// </summary>
    public void StartRun()
    {
        lock (_stateLock)
        {
            _generation++;
            _currentUtterance = [];
            _nextChunkStart = 0;
            _chunkIndex = 0;
            _revision = 0;
            _consecutiveFailures = 0;
            _isSuppressed = false;
            _lastEmittedText = string.Empty;
            _rollingTranscript = string.Empty;
            _lastCompletedTranscript = string.Empty;
        }
    }

    public void Reset()
    {
        StartRun();
    }

    /// <summary>
    /// Requests are built while holding _stateLock and enqueued after it is released. The exception
    /// is the promotion job, which is enqueued inside the lock. Nothing happens while streaming is
    /// disabled or the run is suppressed.
    /// </summary>
    public void FeedChunk(AudioChunk chunk, bool isSpeechActive)
    {
        if (!_options.Enabled)
        {
            return;
        }

        List<InferenceRequest>? requestBatch = null;

        lock (_stateLock)
        {
            if (_isSuppressed)
            {
                return;
            }

            // The samples of a chunk that arrives with speech inactive are never appended. Only
            // audio already buffered is flushed as the tail.
            if (!isSpeechActive)
            {
                if (_currentUtterance.Count > 0)
                {
                    requestBatch ??= [];
                    requestBatch.AddRange(BuildFinalRequestsForSpeechEnd());
                }

                // When speech ends with no tail to send, the rolling text is promoted by a job
                // queued behind the chunk results still pending, so their text is merged first;
                // when tail requests are sent, the final result does the promotion in
                // RunInference instead.
                if (requestBatch is { Count: 0 })
                {
                    // The generation is captured so that the queued promotion does nothing if
                    // StartRun runs before the job executes.
                    ulong generation = _generation;
                    EnqueueInference(() =>
                    {
                        lock (_stateLock)
                        {
                            if (_generation == generation && !string.IsNullOrWhiteSpace(_rollingTranscript))
                            {
                                _lastCompletedTranscript = _rollingTranscript;
                                _rollingTranscript = string.Empty;
                                _lastEmittedText = string.Empty;
                            }
                        }
                    });
                }

                // Clearing is safe because each request already holds its own copy of the audio.
                // Resetting the index makes the next utterance start again at chunk 0 with
                // IsFirstChunk true.
                _currentUtterance.Clear();
                _nextChunkStart = 0;
                _chunkIndex = 0;
            }
            else
            {
                // No chunk is cut until the utterance reaches MinSamplesForPartial. After that,
                // the loop emits every chunk that fits.
                _currentUtterance.AddRange(chunk.Samples);
                if (_currentUtterance.Count >= _options.MinSamplesForPartial)
                {
                    // For example, with ChunkSamples 100, RightContextSamples 50 and 260 buffered
                    // samples from cursor 0: 150 are needed, so one chunk is cut. The cursor moves
                    // to 100 and 250 are needed, so a second chunk is cut. The cursor moves to 200
                    // and 350 are needed, so the loop stops.
                    while (CanEmitChunk())
                    {
                        requestBatch ??= [];
                        InferenceRequest? request = BuildChunkRequest();
                        if (request is null)
                        {
                            // BuildChunkRequest returns null only when CanEmitChunk fails, which
                            // the loop condition has just checked.
                            break;
                        }

                        requestBatch.Add(request);
                    }
                }
            }
        }

        // The speech-end path can leave an empty list, either when the tail is too short or when
        // only the promotion job was queued.
        if (requestBatch is null || requestBatch.Count == 0)
        {
            return;
        }

        foreach (InferenceRequest request in requestBatch)
        {
            // Each foreach iteration captures its own request. Enqueueing in list order keeps
            // chunks in audio order.
            EnqueueInference(() => RunInference(request));
        }
    }

    private bool IsCurrentGeneration(ulong generation)
    {
        lock (_stateLock)
        {
            return _generation == generation && !_isSuppressed;
        }
    }

    private void EnqueueInference(Action action)
    {
        lock (_queueLock)
        {
            // TaskContinuationOptions.None runs the next action however the previous one ended, so
            // a faulted link does not stop the chain. TaskScheduler.Default runs the actions on
            // the thread pool.
            _inferenceQueue = _inferenceQueue.ContinueWith(
                _ => action(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Returns the tail as it is at call time, so work enqueued after this call is not covered by
    /// the returned task.
    /// </summary>
    public Task WhenIdle()
    {
        lock (_queueLock)
        {
            return _inferenceQueue;
        }
    }

    /// <summary>
    /// The last completed utterance takes priority over the rolling one. The result is null when
    /// both are blank.
    /// </summary>
    public string? CompletedTranscript()
    {
        lock (_stateLock)
        {
            string text = string.IsNullOrWhiteSpace(_lastCompletedTranscript)
                ? _rollingTranscript
                : _lastCompletedTranscript;

            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }

    /// <summary>
    /// Flags repetitive text. Texts under 12 tokens never qualify. For example, 12 tokens with 7
    /// distinct give 7/12 ≈ 0.58, which is below 0.6, so the text qualifies. Otherwise, any 4-gram
    /// or 3-gram that recurs without overlap decides.
    /// </summary>
    public static bool ShouldPreferBatch(string text)
    {
        string[] tokens = NormalizedTokens(text);
        if (tokens.Length < 12)
        {
            return false;
        }

        double uniqueRatio = (double)new HashSet<string>(tokens, StringComparer.Ordinal).Count / tokens.Length;
        if (uniqueRatio < 0.6)
        {
            return true;
        }

        return HasRepeatedNGram(tokens, 4) || HasRepeatedNGram(tokens, 3);
    }

    /// <summary>
    /// Lowercases the text and turns every character that is not a letter or digit into a space
    /// before splitting on whitespace, so "Don't!" yields "don" and "t".
    /// </summary>
    private static string[] NormalizedTokens(string text)
    {
        string lowered = text.ToLowerInvariant();
        StringBuilder sb = new(lowered.Length);
        foreach (char ch in lowered)
        {
            sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }

        return sb.ToString().Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Only the first index of each n-gram is kept, because TryAdd ignores later ones. A later
    /// occurrence counts only if it starts at least n tokens further on, so occurrences cannot
    /// overlap. For example, "a b c a b c" with n=3 matches at index 3, since 3 - 0 &gt;= 3.
    /// </summary>
    private static bool HasRepeatedNGram(string[] tokens, int n)
    {
        if (n <= 0 || tokens.Length < n * 2)
        {
            return false;
        }

        Dictionary<string, int> lastIndex = new(StringComparer.Ordinal);
        for (int i = 0; i <= tokens.Length - n; i++)
        {
            string key = string.Join(' ', tokens, i, n);
            if (lastIndex.TryGetValue(key, out int previousIndex) && i - previousIndex >= n)
            {
                return true;
            }

            lastIndex.TryAdd(key, i);
        }

        return false;
    }

    private void RunInference(InferenceRequest request)
    {
        try
        {
            // SpeechEndUtc is stamped when the request is built, so this value is the time the
            // request waited in the queue before inference began.
            double speechEndDelayMs = (DateTime.UtcNow - request.SpeechEndUtc).TotalMilliseconds;
            DateTime inferenceStartedAt = DateTime.UtcNow;

            (string text, bool isFinal, (double featureMs, double encoderMs, double decoderMs) profileMs) =
                TranscribeStreaming(request.Audio, request.Context);

            double inferenceMs = (DateTime.UtcNow - inferenceStartedAt).TotalMilliseconds;

            // The span is reported only for the current generation and a run that is not
            // suppressed.
            if (!IsCurrentGeneration(request.Generation))
            {
                return;
            }

            OnSpanComplete?.Invoke(
                "asr.streamingChunk",
                inferenceMs,
                new Dictionary<string, string>
                {
                    ["audioSamples"] = request.Audio.Length.ToString(),
                    ["textLength"] = (text?.Length ?? 0).ToString(),
                    ["isFinalChunk"] = request.Context.IsFinalChunk.ToString()
                });

            // The check is repeated under the lock because StartRun can run between the generation
            // check above and this point.
            lock (_stateLock)
            {
                if (_generation != request.Generation || _isSuppressed)
                {
                    return;
                }

                _consecutiveFailures = 0;
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                string mergedText;
                bool dispatchUpdate = false;

                lock (_stateLock)
                {
                    if (_generation != request.Generation || _isSuppressed)
                    {
                        return;
                    }

                    _rollingTranscript = MergeTranscript(_rollingTranscript, text);
                    mergedText = _rollingTranscript;

                    bool unchanged = string.Equals(mergedText, _lastEmittedText, StringComparison.Ordinal);
                    // A non-final result that does not change the merged text emits nothing. A
                    // final result is always dispatched, even when unchanged.
                    if (unchanged && !isFinal)
                    {
                        return;
                    }

                    if (!unchanged)
                    {
                        _lastEmittedText = mergedText;
                    }

                    dispatchUpdate = !unchanged || isFinal;

                    // A final result moves the merged text into the completed transcript and
                    // clears the rolling state for the next utterance.
                    if (isFinal)
                    {
                        _lastCompletedTranscript = _rollingTranscript;
                        _rollingTranscript = string.Empty;
                        _lastEmittedText = string.Empty;
                    }
                }

                // The callback runs outside _stateLock and is skipped if a new run started after
                // the merge.
                if (dispatchUpdate)
                {
                    if (!IsCurrentGeneration(request.Generation))
                    {
                        return;
                    }

                    OnPartialResult?.Invoke(new StreamingUpdate(
                        mergedText,
                        IsFinal: isFinal,
                        IsStable: true,
                        LatencyMs: speechEndDelayMs,
                        Revision: request.Revision,
                        AudioSamples: request.Audio.Length,
                        FeatureMs: profileMs.featureMs,
                        EncoderMs: profileMs.encoderMs,
                        DecoderMs: profileMs.decoderMs));
                }
            }
            else if (isFinal)
            {
                lock (_stateLock)
                {
                    if (_generation != request.Generation || _isSuppressed)
                    {
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(_rollingTranscript))
                    {
                        _lastCompletedTranscript = _rollingTranscript;
                    }

                    _rollingTranscript = string.Empty;
                    _lastEmittedText = string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            bool notifyFallback = false;
            lock (_stateLock)
            {
                if (_generation != request.Generation || _isSuppressed)
                {
                    return;
                }

                _consecutiveFailures++;
                if (_consecutiveFailures >= _options.MaxConsecutiveFailures)
                {
                    _isSuppressed = true;
                    notifyFallback = true;
                }
            }

            if (notifyFallback)
            {
                OnFallback?.Invoke(request.Generation, ex.Message);
            }
        }
    }

    /// <summary>
    /// A streaming engine receives the chunk context and reports its own finality and timings. Any
    /// other engine transcribes the whole window, context included, takes finality from the
    /// context, and reports zero timings.
    /// </summary>
    private (string Text, bool IsFinal, (double FeatureMs, double EncoderMs, double DecoderMs) ProfileMs) TranscribeStreaming(
        float[] audio,
        StreamingContext context)
    {
        if (_asrEngine is IStreamingAsrTranscriber streamingEngine)
        {
            StreamingChunkResult result = streamingEngine.TranscribeChunk(audio, context);
            return (result.Text, result.IsFinal, (result.FeatureMs, result.EncoderMs, result.DecoderMs));
        }

        string transcriptText = _asrEngine.Transcribe(audio, default(CancellationToken)).Text;
        return (transcriptText, context.IsFinalChunk, (0d, 0d, 0d));
    }

    /// <summary>
    /// A regular chunk is cut only when its full right context is already buffered past the chunk
    /// end.
    /// </summary>
    private bool CanEmitChunk()
    {
        int required = _nextChunkStart + _options.ChunkSamples + _options.RightContextSamples;
        return _currentUtterance.Count >= required;
    }

    /// <summary>
    /// Because CanEmitChunk holds, rightContextLength always comes out as RightContextSamples. Left
    /// context is clipped at the start of the buffer. For example, with Chunk 100, Left 50, Right
    /// 50 and cursor 100, the window covers samples 50 to 250.
    /// </summary>
    private InferenceRequest? BuildChunkRequest()
    {
        if (!CanEmitChunk())
        {
            return null;
        }

        int chunkStart = _nextChunkStart;
        int chunkEnd = chunkStart + _options.ChunkSamples;
        int rightContextLength = Math.Min(_currentUtterance.Count, chunkEnd + _options.RightContextSamples) - chunkEnd;
        int leftStart = Math.Max(0, chunkStart - _options.LeftContextSamples);
        int leftContextLength = chunkStart - leftStart;

        float[] chunkAudio = BuildChunkAudioInput(
            leftStart: leftStart,
            chunkStart: chunkStart,
            chunkLength: _options.ChunkSamples,
            rightContextLength: rightContextLength);

        // _chunkIndex is read before it is incremented, so the first request of an utterance has
        // index 0 and IsFirstChunk true.
        _revision++;
        InferenceRequest request = new(
            Audio: chunkAudio,
            Context: new StreamingContext(
                ChunkIndex: _chunkIndex,
                ChunkSamples: _options.ChunkSamples,
                LeftContextSamples: leftContextLength,
                RightContextSamples: rightContextLength,
                SampleRateHz: 16000,
                IsFirstChunk: _chunkIndex == 0,
                IsFinalChunk: false),
            Generation: _generation,
            Revision: _revision,
            SpeechEndUtc: DateTime.UtcNow);

        _chunkIndex++;
        _nextChunkStart += _options.ChunkSamples;
        // Trimming comes after the cursor advances, so the left context the next chunk needs is
        // kept.
        TrimBuffer();

        return request;
    }

    /// <summary>
    /// Sends everything past the cursor when speech ends. A tail is dropped only when it is both
    /// below MinSamplesForPartial and no longer than one chunk.
    /// </summary>
    private List<InferenceRequest> BuildFinalRequestsForSpeechEnd()
    {
        List<InferenceRequest> requests = [];

        int remaining = _currentUtterance.Count - _nextChunkStart;
        if (remaining <= 0)
        {
            return requests;
        }

        // Keep a minimum sample threshold to avoid noisy tiny tails.
        if (remaining < _options.MinSamplesForPartial && remaining <= _options.ChunkSamples)
        {
            return requests;
        }

        // If the tail is still short, send one final request.
        if (remaining < 2 * _options.ChunkSamples)
        {
            // A tail shorter than two chunks goes out as a single final request, so it can be
            // almost twice ChunkSamples long.
            InferenceRequest? singleTail = BuildSpeechEndRequest(chunkLength: remaining, isFinalChunk: true);
            if (singleTail is not null)
            {
                requests.Add(singleTail);
            }

            return requests;
        }

        // For larger backlog, drain as many speech-end chunks as needed.
        while (true)
        {
            // For example, with Chunk 100 and 250 samples left: a 100-sample non-final chunk is
            // cut with up to 100 samples of right context, then another non-final chunk, then a
            // final 50-sample chunk with no right context.
            int availableSamples = _currentUtterance.Count - _nextChunkStart;
            if (availableSamples <= 0)
            {
                break;
            }

            int chunkLength = Math.Min(_options.ChunkSamples, availableSamples);
            bool isFinalChunk = availableSamples <= _options.ChunkSamples;
            InferenceRequest? finalRequest = BuildSpeechEndRequest(chunkLength, isFinalChunk);

            if (finalRequest is null)
            {
                break;
            }

            requests.Add(finalRequest);
        }

        return requests;
    }

    /// <summary>
    /// chunkLength is clamped to between 1 and the samples still available. A final chunk gets no
    /// right context, and a non-final one gets whatever follows, up to RightContextSamples.
    /// </summary>
    private InferenceRequest? BuildSpeechEndRequest(int chunkLength, bool isFinalChunk)
    {
        int availableSamples = _currentUtterance.Count - _nextChunkStart;
        if (availableSamples <= 0)
        {
            return null;
        }

        chunkLength = Math.Max(1, Math.Min(chunkLength, availableSamples));
        int chunkStart = _nextChunkStart;
        int chunkEnd = chunkStart + chunkLength;
        int leftStart = Math.Max(0, chunkStart - _options.LeftContextSamples);
        int leftContextLength = chunkStart - leftStart;
        int rightContextLength = isFinalChunk
            ? 0
            : Math.Min(_options.RightContextSamples, _currentUtterance.Count - chunkEnd);

        float[] chunkAudio = BuildChunkAudioInput(leftStart, chunkStart, chunkLength, rightContextLength);

        _revision++;
        InferenceRequest request = new(
            Audio: chunkAudio,
            Context: new StreamingContext(
                ChunkIndex: _chunkIndex,
                ChunkSamples: chunkLength,
                LeftContextSamples: leftContextLength,
                RightContextSamples: rightContextLength,
                SampleRateHz: 16000,
                IsFirstChunk: _chunkIndex == 0,
                IsFinalChunk: isFinalChunk),
            Generation: _generation,
            Revision: _revision,
            SpeechEndUtc: DateTime.UtcNow);

        _chunkIndex++;
        _nextChunkStart += chunkLength;
        TrimBuffer();

        return request;
    }

    /// <summary>
    /// The left, core and right ranges are adjacent in the utterance, so the output is one
    /// contiguous run of samples starting at leftStart. The span over the list is valid only as
    /// long as the list is not modified.
    /// </summary>
    private float[] BuildChunkAudioInput(int leftStart, int chunkStart, int chunkLength, int rightContextLength)
    {
        int leftContextLength = chunkStart - leftStart;
        int totalLength = leftContextLength + chunkLength + rightContextLength;
        EnsureAssemblyCapacity(totalLength);

        ReadOnlySpan<float> source = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_currentUtterance);
        Span<float> destination = _assemblyBuffer.AsSpan(0, totalLength);

        source.Slice(leftStart, leftContextLength).CopyTo(destination);
        source.Slice(chunkStart, chunkLength).CopyTo(destination[leftContextLength..]);

        if (rightContextLength > 0)
        {
            source.Slice(chunkStart + chunkLength, rightContextLength)
                  .CopyTo(destination[(leftContextLength + chunkLength)..]);
        }

        return destination.ToArray();
    }

    /// <summary>
    /// Grows by doubling. For example, an empty buffer that needs 7680 becomes 7680, and a later
    /// need of 9000 grows it to 15360.
    /// </summary>
    private void EnsureAssemblyCapacity(int requiredLength)
    {
        if (_assemblyBuffer.Length >= requiredLength)
        {
            return;
        }

        int newLength = _assemblyBuffer.Length == 0 ? requiredLength : _assemblyBuffer.Length;
        while (newLength < requiredLength)
        {
            newLength *= 2;
        }

        _assemblyBuffer = new float[newLength];
    }

    /// <summary>
    /// Runs only once the utterance exceeds MaxContextSamples. It drops samples before the cursor
    /// minus the left context, then shifts the cursor. For example, with cursor 30000 and Left
    /// 1000, 29000 samples are removed and the cursor becomes 1000.
    /// </summary>
    private void TrimBuffer()
    {
        if (_currentUtterance.Count <= _options.MaxContextSamples)
        {
            return;
        }

        int trimStart = Math.Max(0, _nextChunkStart - _options.LeftContextSamples);
        if (trimStart <= 0)
        {
            return;
        }

        _currentUtterance.RemoveRange(0, trimStart);
        _nextChunkStart = Math.Max(0, _nextChunkStart - trimStart);
    }

    /// <summary>
    /// Rules apply in order: blank incoming text keeps existing unchanged, blank existing text
    /// takes incoming, and equal, extending or contained text keeps the longer one. Otherwise, the
    /// longest token overlap, up to 24 tokens, between the end of existing and the start of
    /// incoming is skipped. For example, "the cat sat on" plus "sat on the mat" gives "the cat sat
    /// on the mat".
    /// </summary>
    public static string MergeTranscript(string existing, string incoming)
    {
        string incomingTrimmed = incoming.Trim();
        if (incomingTrimmed.Length == 0)
        {
            return existing;
        }

        string existingTrimmed = existing.Trim();
        if (existingTrimmed.Length == 0)
        {
            return incomingTrimmed;
        }

        if (string.Equals(existingTrimmed, incomingTrimmed, StringComparison.Ordinal))
        {
            return existingTrimmed;
        }

        if (incomingTrimmed.StartsWith(existingTrimmed, StringComparison.Ordinal))
        {
            return incomingTrimmed;
        }

        if (existingTrimmed.Contains(incomingTrimmed, StringComparison.Ordinal))
        {
            return existingTrimmed;
        }

        string[] existingTokens = existingTrimmed.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        string[] incomingTokens = incomingTrimmed.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);

        int maxOverlap = Math.Min(24, Math.Min(existingTokens.Length, incomingTokens.Length));
        int overlap = 0;

        for (int candidate = maxOverlap; candidate >= 1; candidate--)
        {
            bool match = true;
            for (int i = 0; i < candidate; i++)
            {
                if (!string.Equals(
                        existingTokens[existingTokens.Length - candidate + i],
                        incomingTokens[i],
                        StringComparison.Ordinal))
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                overlap = candidate;
                break;
            }
        }

        ReadOnlySpan<string> uniqueIncoming = incomingTokens.AsSpan(overlap);
        if (uniqueIncoming.Length == 0)
        {
            return existingTrimmed;
        }

        // With no overlap, the incoming text is appended in full after a single space.
        return existingTrimmed + " " + string.Join(' ', uniqueIncoming.ToArray());
    }

    private sealed record InferenceRequest(
        float[] Audio,
        StreamingContext Context,
        ulong Generation,
        int Revision,
        DateTime SpeechEndUtc);
}
