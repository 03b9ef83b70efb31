/*
 * Records from a WASAPI input device through NAudio and turns the input into mono 16 kHz float
 * samples. Those samples are kept both as one whole-recording buffer and as fixed-size chunks
 * handed to `OnAudioChunk`. Raw bytes from `HandleDataAvailable` go into a `BufferedWaveProvider`,
 * are read back through the conversion chain, and are passed to `ProcessConvertedSamples`, which
 * feeds both buffers and the level meter. `WarmDevice` can open a device ahead of time,
 * `StartCapture` reuses or opens it, and `StopCapture` waits for `HandleRecordingStopped`,
 * flushes, returns the recording and re-opens the device in the background. `_lifecycleLock`
 * guards device state and `_bufferLock` guards the buffers; where both are held, the lifecycle
 * lock is taken first.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using IceWhisper.Core.Models;
using IceWhisper.Core.Pipeline;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace IceWhisper.Core.Audio;

public sealed class AudioCaptureService : IAudioCaptureSource, IDisposable
{
    private readonly object _bufferLock = new();
    private readonly object _lifecycleLock = new();
    private readonly AudioLevelMeter _levelMeter = new();
    private readonly AudioBuffer _chunkBuffer = new();
    private readonly AudioBuffer _fullCaptureBuffer = new();

    private WasapiCapture? _capture;
    private BufferedWaveProvider? _bufferedProvider;
    private ISampleProvider? _resampledProvider;
    private CaptureSession? _captureSession;
    private string? _activeDeviceId;
    private string? _lastKnownDeviceId;
    /// <summary>
    /// Holds the id as requested (null meaning the default device), not the resolved one in
    /// `_activeDeviceId`; reuse checks compare against this, ignoring case.
    /// </summary>
    private string? _warmedDeviceId;
    /// <summary>
    /// Set when the stop comes from this class, so `HandleRecordingStopped` can tell a requested
    /// stop from one the device made on its own.
    /// </summary>
    private bool _stopRequested;
    private long _rawBytesTotal;
    private long _rawBytesNonZero;
    private int _dataCallbacks;
    /// <summary>
    /// Bumped on each start; a background re-warm queued by an earlier stop runs only if the value
    /// it captured still matches.
    /// </summary>
    private int _warmGeneration;
    /// <summary>
    /// True while `StopCapture` works outside the lock; start and warm requests return early
    /// meanwhile.
    /// </summary>
    private bool _isStopping;
    private bool _disposed;

    public AudioCaptureService(int chunkSize = 512)
    {
        ChunkSize = chunkSize;
    }

    public bool IsCapturing { get; private set; }
    public float AudioLevel { get; private set; }
    public int ChunkSize { get; }
    public int TargetSampleRate => 16_000;
    public int TargetChannels => 1;
    public Action<AudioChunk>? OnAudioChunk { get; set; }
    public Action<float>? OnAudioLevel { get; set; }
    public Action<Exception>? OnError { get; set; }
    public WaveFormat? InputWaveFormat { get; private set; }
    public string? ActiveDeviceId => _activeDeviceId;

    public AudioCaptureDiagnostics GetDiagnostics()
    {
        var totalBytes = Interlocked.Read(ref _rawBytesTotal);
        var nonZeroBytes = Interlocked.Read(ref _rawBytesNonZero);
        var callbacks = Volatile.Read(ref _dataCallbacks);
        // Fraction of raw device bytes that were non-zero since the last start, e.g. 250 of 1000
        // gives 0.25; with no bytes yet it is 0 instead of a division by zero.
        var ratio = totalBytes > 0 ? (double)nonZeroBytes / totalBytes : 0;
        return new AudioCaptureDiagnostics(
            ActiveDeviceId: _activeDeviceId ?? _lastKnownDeviceId,
            InputWaveFormat: InputWaveFormat?.ToString() ?? "unknown",
            DataCallbacks: callbacks,
            RawBytesTotal: totalBytes,
            RawBytesNonZero: nonZeroBytes,
            RawBytesNonZeroRatio: ratio);
    }

    public static IReadOnlyList<AudioInputDevice> ListInputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        // `ToArray` runs before the enumerator is disposed at return, and each device is disposed
        // once its id, name and state are copied out.
        return enumerator
            .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(device =>
            {
                using (device)
                {
                    return new AudioInputDevice(device.ID, device.FriendlyName, device.State.ToString());
                }
            })
            .ToArray();
    }

    public void WarmDevice(string? deviceId = null)
    {
        lock (_lifecycleLock)
        {
            ThrowIfDisposed();
            WarmDeviceCore(deviceId);
        }
    }

    /// <summary>
    /// Caller must hold `_lifecycleLock`. Does nothing while capturing or stopping, and keeps the
    /// open device when the same device was requested; otherwise the old capture is disposed and
    /// its handlers unhooked before the new one is created.
    /// </summary>
    private void WarmDeviceCore(string? deviceId)
    {
        if (IsCapturing || _isStopping)
        {
            return;
        }

        var normalized = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        if (_capture is not null && string.Equals(_warmedDeviceId, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        DisposeCaptureCore();

        var targetDevice = ResolveDevice(deviceId);

        try
        {
            _capture = new WasapiCapture(targetDevice);
            InputWaveFormat = _capture.WaveFormat;
            _activeDeviceId = targetDevice.ID;
            _lastKnownDeviceId = targetDevice.ID;
            _warmedDeviceId = normalized;
        }
        catch (COMException exception)
        {
            throw new AudioCaptureException(
                AudioCaptureError.PermissionDenied,
                "Microphone access denied by the system.",
                exception);
        }
        catch (Exception exception)
        {
            throw new AudioCaptureException(
                AudioCaptureError.DeviceInitializationFailed,
                $"Failed to initialize capture device '{targetDevice.FriendlyName}'.",
                exception);
        }

        // Handlers are attached only after construction succeeds, so a failed open leaves nothing
        // subscribed.
        _capture.DataAvailable += HandleDataAvailable;
        _capture.RecordingStopped += HandleRecordingStopped;
        // Holds up to two seconds of raw input and drops the excess on overflow; with `ReadFully`
        // off, reads return only what is buffered, so the drain loops end on a zero read instead
        // of being padded with silence.
        _bufferedProvider = new BufferedWaveProvider(_capture.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferLength = _capture.WaveFormat.AverageBytesPerSecond * 2,
            ReadFully = false
        };
        _resampledProvider = BuildTargetProvider(_bufferedProvider.ToSampleProvider());
    }

    /// <summary>
    /// Runs on a pool thread after a stop; it quietly skips, instead of throwing, when the service
    /// is disposed, started again since (generation changed), or capturing.
    /// </summary>
    private void TryWarmDeviceForGeneration(string deviceId, int expectedGeneration)
    {
        lock (_lifecycleLock)
        {
            if (_disposed || expectedGeneration != _warmGeneration || IsCapturing || _isStopping)
            {
                return;
            }

            WarmDeviceCore(deviceId);
        }
    }

    public void StartCapture(string? deviceId = null)
    {
        lock (_lifecycleLock)
        {
            ThrowIfDisposed();

            if (IsCapturing || _isStopping)
            {
                return;
            }

            // Invalidates any re-warm still queued from the previous stop, so that re-warm cannot
            // replace the device this start uses.
            _warmGeneration++;

            var normalized = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
            if (_capture is null || !string.Equals(_warmedDeviceId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                WarmDeviceCore(deviceId);
            }
            // Buffers and diagnostic counters are cleared before recording starts, so samples and
            // counts from the previous recording are not carried over.
            lock (_bufferLock)
            {
                _chunkBuffer.Reset();
                _fullCaptureBuffer.Reset();
            }
            Interlocked.Exchange(ref _rawBytesTotal, 0);
            Interlocked.Exchange(ref _rawBytesNonZero, 0);
            Volatile.Write(ref _dataCallbacks, 0);

            try
            {
                // The session is tied to this capture instance before recording starts so its stop
                // event is recognized; on failure the device is closed, so the next start opens it
                // fresh.
                _captureSession = new CaptureSession(_capture!);
                _capture!.StartRecording();
                _stopRequested = false;
                IsCapturing = true;
            }
            catch (Exception exception)
            {
                _captureSession = null;
                DisposeCaptureCore();
                throw new AudioCaptureException(
                    AudioCaptureError.StartFailed,
                    "Failed to start audio capture.",
                    exception);
            }
        }
    }

    /// <summary>
    /// First marks the stop under the lock. Then, outside the lock, it calls StopRecording and
    /// waits up to two seconds for the session to complete, because `HandleRecordingStopped` needs
    /// `_lifecycleLock` to do that. Finally it flushes, drains and closes the device. A timed-out
    /// wait does not stop the method.
    /// </summary>
    public float[] StopCapture()
    {
        string? rewarmId;
        int warmGeneration;
        WasapiCapture? capture;
        Task? completion;

        lock (_lifecycleLock)
        {
            if (!IsCapturing)
            {
                // After the device stopped on its own, what it recorded before is still handed
                // over.
                lock (_bufferLock)
                {
                    return _fullCaptureBuffer.Drain();
                }
            }

            _isStopping = true;
            _stopRequested = true;
            capture = _capture;
            completion = _captureSession?.Completion.Task;
        }

        capture?.StopRecording();
        completion?.Wait(TimeSpan.FromSeconds(2));

        // Samples still held in the buffered provider go through the converters here, so the end
        // of the recording reaches both buffers and may emit final chunks.
        FlushPendingSamples();

        lock (_lifecycleLock)
        {
            IsCapturing = false;
        }

        float[] result;
        lock (_bufferLock)
        {
            result = _fullCaptureBuffer.Drain();
            // Leftover samples too few to fill a chunk are dropped here but are already part of
            // the returned recording.
            _chunkBuffer.Reset();
        }

        AudioLevel = 0f;
        lock (_lifecycleLock)
        {
            // Read before DisposeCaptureCore clears `_warmedDeviceId`; when the default device was
            // used, the resolved id in `_lastKnownDeviceId` is taken instead.
            rewarmId = _warmedDeviceId ?? _lastKnownDeviceId;
            DisposeCaptureCore();
            // Captured under the same lock as the dispose, so the background task can detect any
            // start that happens after this point.
            warmGeneration = _warmGeneration;
            _isStopping = false;
        }

        // Re-warm eagerly in background so the next capture starts without
        // waiting on device initialization.
        if (rewarmId is not null)
        {
            _ = Task.Run(() =>
            {
                try { TryWarmDeviceForGeneration(rewarmId, warmGeneration); } catch { /* best-effort */ }
            });
        }

        return result;
    }

    public void ProcessConvertedSamples(float[] samples)
        => ProcessConvertedSamples(samples.AsSpan());

    /// <summary>
    /// Appends to both buffers, sets the level from this call's samples only, then pops full chunks
    /// one at a time and invokes `OnAudioChunk` outside the buffer lock. Example: with `ChunkSize`
    /// 512, 100 leftover samples and 1000 new ones make 1100, which yields two chunks and leaves
    /// 76.
    /// </summary>
    public void ProcessConvertedSamples(ReadOnlySpan<float> samples)
    {
        if (_disposed || samples.Length == 0)
        {
            return;
        }

        lock (_bufferLock)
        {
            _fullCaptureBuffer.Append(samples);
            _chunkBuffer.Append(samples);
        }

        AudioLevel = _levelMeter.NormalizedLevel(samples);
        OnAudioLevel?.Invoke(AudioLevel);

        while (true)
        {
            float[]? chunk;
            lock (_bufferLock)
            {
                chunk = _chunkBuffer.PopFirst(ChunkSize);
            }

            if (chunk is null)
            {
                break;
            }

            OnAudioChunk?.Invoke(new AudioChunk(chunk, TargetSampleRate, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>
    /// `_disposed` is set first, so repeat calls return early and a background re-warm is skipped.
    /// StopCapture then ends any recording, its samples are discarded, and DisposeCapture releases
    /// the device.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        StopCapture();
        DisposeCapture();
    }

    private void HandleDataAvailable(object? sender, WaveInEventArgs eventArgs)
    {
        // Providers are copied to locals so a concurrent dispose that nulls the fields cannot
        // leave this call with a null reference partway through.
        var provider = _bufferedProvider;
        var resampled = _resampledProvider;
        if (provider is null || resampled is null)
        {
            return;
        }

        if (eventArgs.BytesRecorded <= 0 || eventArgs.Buffer is null)
        {
            return;
        }

        var bytesRecorded = Math.Min(eventArgs.BytesRecorded, eventArgs.Buffer.Length);
        if (bytesRecorded <= 0)
        {
            return;
        }

        try
        {
            // Counts non-zero raw bytes for GetDiagnostics; a device that delivers only zeros
            // shows a ratio of 0.
            var nonZeroCount = 0;
            for (var i = 0; i < bytesRecorded; i++)
            {
                if (eventArgs.Buffer[i] != 0)
                {
                    nonZeroCount++;
                }
            }

            Interlocked.Add(ref _rawBytesTotal, bytesRecorded);
            Interlocked.Add(ref _rawBytesNonZero, nonZeroCount);
            Interlocked.Increment(ref _dataCallbacks);
            provider.AddSamples(eventArgs.Buffer, 0, bytesRecorded);

            // The pooled array may be longer than 4096, so reads use its actual length; the count
            // returned is in samples.
            var scratch = ArrayPool<float>.Shared.Rent(4096);
            try
            {
                while (true)
                {
                    var read = resampled.Read(scratch, 0, scratch.Length);
                    if (read <= 0)
                    {
                        break;
                    }

                    ProcessConvertedSamples(scratch.AsSpan(0, read));
                }
            }
            finally
            {
                ArrayPool<float>.Shared.Return(scratch);
            }
        }
        catch (Exception exception)
        {
            // Marking the stop as requested keeps HandleRecordingStopped from reporting a second
            // error or closing the device, and the recorded audio stays in the full buffer for
            // StopCapture.
            lock (_lifecycleLock)
            {
                _stopRequested = true;
            }
            OnError?.Invoke(new AudioCaptureException(
                AudioCaptureError.CaptureStoppedUnexpectedly,
                $"Audio capture processing failed on device '{_activeDeviceId ?? _lastKnownDeviceId ?? "unknown"}'.",
                exception));
            _capture?.StopRecording();
        }
    }

    /// <summary>
    /// Completes the current session so a waiting StopCapture can continue. A stop counts as
    /// unexpected only when none was requested; only then is an error reported (if the event
    /// carries one) and the device closed, while `IsCapturing` is left false so a later StopCapture
    /// still returns what was recorded.
    /// </summary>
    private void HandleRecordingStopped(object? sender, StoppedEventArgs eventArgs)
    {
        CaptureSession? session;
        bool unexpected;

        lock (_lifecycleLock)
        {
            // Ignore stale events from an older capture instance after re-warm.
            if (_captureSession is null || !ReferenceEquals(sender, _captureSession.Capture))
            {
                return;
            }

            session = _captureSession;
            _captureSession = null;
            IsCapturing = false;
            unexpected = !_stopRequested;
            _stopRequested = false;
        }

        if (eventArgs.Exception is not null && unexpected)
        {
            var message = $"Audio capture stopped unexpectedly on device '{_activeDeviceId ?? _lastKnownDeviceId ?? "unknown"}': {eventArgs.Exception.Message}";
            OnError?.Invoke(new AudioCaptureException(
                AudioCaptureError.CaptureStoppedUnexpectedly,
                message,
                eventArgs.Exception));
        }

        session.Completion.TrySetResult(true);

        if (unexpected)
        {
            DisposeCapture();
        }
    }

    private void DisposeCapture()
    {
        lock (_lifecycleLock)
        {
            DisposeCaptureCore();
        }
    }

    /// <summary>
    /// Caller must hold `_lifecycleLock`. Handlers are unhooked before disposing, and a pending
    /// session is completed with false to release any waiter. The buffers and `_lastKnownDeviceId`
    /// are left untouched, so diagnostics can still name the last device.
    /// </summary>
    private void DisposeCaptureCore()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= HandleDataAvailable;
            _capture.RecordingStopped -= HandleRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }

        _bufferedProvider = null;
        _resampledProvider = null;
        _captureSession?.Completion.TrySetResult(false);
        _captureSession = null;
        InputWaveFormat = null;
        _activeDeviceId = null;
        _warmedDeviceId = null;
        _stopRequested = false;
        _isStopping = false;
    }

    private void FlushPendingSamples()
    {
        var resampled = _resampledProvider;
        if (resampled is null)
        {
            return;
        }

        var scratch = ArrayPool<float>.Shared.Rent(4096);
        try
        {
            while (true)
            {
                var read = resampled.Read(scratch, 0, scratch.Length);
                if (read <= 0)
                {
                    break;
                }

                ProcessConvertedSamples(scratch.AsSpan(0, read));
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(scratch);
        }
    }
    /// <summary>
    /// Multichannel input passes through the downmix stage before any resampling, so the resampler
    /// works on one channel; e.g. 48 kHz stereo becomes one channel at 48 kHz, then 16 kHz. Input
    /// already mono at the target rate is returned unchanged.
    /// </summary>
    private ISampleProvider BuildTargetProvider(ISampleProvider source)
    {
        ISampleProvider output = source;

        if (output.WaveFormat.Channels > 1)
        {
            output = new AveragingDownmixSampleProvider(output);
        }

        if (output.WaveFormat.SampleRate != TargetSampleRate)
        {
            output = new WdlResamplingSampleProvider(output, TargetSampleRate);
        }

        return output;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// An explicit id must match an active capture endpoint, ignoring case, or DeviceNotFound is
    /// thrown. Without one, the default communications endpoint is tried, then the default
    /// multimedia one, and NoInputDeviceAvailable is thrown only if both fail.
    /// </summary>
    private static MMDevice ResolveDevice(string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();

        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var explicitDevice = enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .FirstOrDefault(device => string.Equals(device.ID, deviceId, StringComparison.OrdinalIgnoreCase));

            if (explicitDevice is null)
            {
                throw new AudioCaptureException(
                    AudioCaptureError.DeviceNotFound,
                    $"Input device '{deviceId}' was not found or is not active.");
            }

            return explicitDevice;
        }

        try
        {
            try
            {
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            }
            catch
            {
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            }
        }
        catch (Exception exception)
        {
            throw new AudioCaptureException(
                AudioCaptureError.NoInputDeviceAvailable,
                "No active microphone input device was found.",
                exception);
        }
    }

    /// <summary>
    /// Links the stop signal to one capture instance, so events from a replaced capture can be told
    /// apart by reference. Asynchronous continuations keep code awaiting `Completion` from running
    /// inline on the thread that completes it.
    /// </summary>
    private sealed class CaptureSession
    {
        public CaptureSession(WasapiCapture capture)
        {
            Capture = capture;
        }

        public WasapiCapture Capture { get; }
        public TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

public sealed class AudioCaptureException : Exception
{
    public AudioCaptureException(AudioCaptureError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public AudioCaptureError Error { get; }
}

public sealed record AudioInputDevice(string Id, string FriendlyName, string State);
