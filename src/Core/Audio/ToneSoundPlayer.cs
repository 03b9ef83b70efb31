using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace IceWhisper.Core.Audio;

/// <summary>
/// Synthesizes and plays short UI feedback tones from in-memory PCM (no asset files required).
/// </summary>
public sealed class ToneSoundPlayer : IDisposable
{
    private const int SampleRate = 44_100;
    private const int BitsPerSample = 16;
    private const int Channels = 1;
    private const int SegmentMs = 90;
    private const int FadeMs = 10;
    private const float Amplitude = 0.35f;
    private const double FreqC5 = 523.25;
    private const double FreqE5 = 659.25;

    // Preallocated once. Both tones share the same wire format.
    private static readonly WaveFormat ToneFormat =
        new(SampleRate, BitsPerSample, Channels);

    /// <summary>
    /// Separate locks so lazy tone generation never waits on playback start or disposal.
    /// </summary>
    private readonly object _initLock = new();
    private readonly object _playbackLock = new();

    private byte[]? _startTone;
    private byte[]? _stopTone;
    private CancellationTokenSource? _playbackCts;
    private Task? _playbackTask;
    private bool _disposed;

    public void PlayStartTone()
    {
        EnsureTonesGenerated();
        PlayBuffer(_startTone!);
    }

    public void PlayStopTone()
    {
        EnsureTonesGenerated();
        PlayBuffer(_stopTone!);
    }

    public void Dispose()
    {
        CancellationTokenSource? cts;
        Task? task;

        lock (_playbackLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            cts = _playbackCts;
            task = _playbackTask;
            _playbackCts = null;
            _playbackTask = null;
        }

        cts?.Cancel();

        try
        {
            // The wait is capped at one second so disposal can't hang on a stuck audio device.
            task?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
            // Cancellation or playback failures are non-fatal during disposal.
        }

        cts?.Dispose();
    }

    private void EnsureTonesGenerated()
    {
        // Fast check without locking; _startTone is set before _stopTone, so a set _stopTone means
        // both are ready.
        if (_stopTone is not null)
        {
            return;
        }

        lock (_initLock)
        {
            if (_stopTone is not null)
            {
                return;
            }

            // Ascending C5 → E5
            _startTone = GenerateTwoNoteTone(FreqC5, FreqE5);

            // Descending E5 → C5
            _stopTone = GenerateTwoNoteTone(FreqE5, FreqC5);
        }
    }

    private static byte[] GenerateTwoNoteTone(double freq1, double freq2)
    {
        // 44100 * 90 / 1000 = 3969 samples per note, and 441 fade samples.
        var segmentSamples = (SampleRate * SegmentMs) / 1000;
        var totalSamples = segmentSamples * 2;
        var fadeSamples = (SampleRate * FadeMs) / 1000;
        var buffer = new byte[totalSamples * 2]; // 16-bit = 2 bytes per sample

        for (var i = 0; i < totalSamples; i++)
        {
            var isSecondSegment = i >= segmentSamples;
            var freq = isSecondSegment ? freq2 : freq1;
            var localIndex = isSecondSegment ? i - segmentSamples : i;
            // Time runs over the whole buffer, so the second note's phase continues from the
            // absolute index rather than restarting.
            var t = i / (double)SampleRate;
            var raw = Math.Sin(2.0 * Math.PI * freq * t);

            // Linear fade in and fade out at the edges of each segment
            double envelope = 1.0;
            if (localIndex < fadeSamples)
            {
                envelope = localIndex / (double)fadeSamples;
            }
            else if (localIndex >= segmentSamples - fadeSamples)
            {
                // Minus one makes the last sample of each note exactly zero, avoiding a click at
                // the note change and at the end.
                envelope = (segmentSamples - 1 - localIndex) / (double)fadeSamples;
            }

            short value = (short)(raw * envelope * Amplitude * short.MaxValue);
            // Little-endian 16-bit PCM, low byte first, matching ToneFormat.
            buffer[i * 2] = (byte)(value & 0xFF);
            buffer[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
        }

        return buffer;
    }

    // Starts playback on a background thread. Any in-flight tone is cancelled
    // the moment this is called — tones always play immediately, never queued.
    private void PlayBuffer(byte[] pcmData)
    {
        // Unlocked early exit; the check is repeated under the lock because Dispose can race with
        // it.
        if (_disposed)
        {
            return;
        }

        CancellationTokenSource? oldCts;
        CancellationTokenSource newCts;

        lock (_playbackLock)
        {
            if (_disposed)
            {
                return;
            }

            oldCts = _playbackCts;
            newCts = new CancellationTokenSource();
            _playbackCts = newCts;

            // The new task is stored before the old token is cancelled, so Dispose always sees the
            // latest task.
            _playbackTask = Task.Run(() =>
            {
                PlayBufferCore(pcmData, newCts.Token);
            }, newCts.Token);
        }

        // Cancelling outside the lock keeps the older task from stalling new playback; that task
        // polls its token within 20 ms.
        oldCts?.Cancel();
        oldCts?.Dispose();
    }

    private static void PlayBufferCore(
        byte[] pcmData,
        CancellationToken cancellationToken)
    {
        try
        {
            using var done = new ManualResetEventSlim(false);
            using var ms = new MemoryStream(pcmData);
            using var rawStream = new RawSourceWaveStream(ms, ToneFormat);
            using var outputDevice = new WaveOutEvent();

            outputDevice.PlaybackStopped += (_, _) => done.Set();
            outputDevice.Init(rawStream);
            outputDevice.Play();

            // The 20 ms poll bounds how long a preempted tone keeps sounding.
            while (!done.Wait(20))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    outputDevice.Stop();
                    // Throwing here ends on the expected cancellation path inside this method.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation path when a newer tone preempts an older one.
        }
        catch
        {
            // Non-critical — do not surface tone playback errors to the user.
        }
    }
}
