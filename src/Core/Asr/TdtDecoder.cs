/*
 * Greedily decodes encoder frames into text for a token-and-duration transducer. Each backend step
 * scores a token and how many frames to skip. Non-blank tokens are collected and fed back with the
 * step's new states, and the tokenizer turns the collected ids into a string. Two kinds of backend
 * output are handled: a directly predicted token and duration, or a logits buffer that is searched
 * here.
 */
using System;
using System.Collections.Generic;

namespace IceWhisper.Core.Asr;

public sealed class TdtDecoder
{
    /// <summary>
    /// These are the frame skips the duration head can choose, and the last Durations.Length logits
    /// of each row score them in this order.
    /// </summary>
    private static readonly int[] Durations = { 0, 1, 2, 3, 4 };

    private readonly ITdtDecoderBackend _backend;
    private readonly Tokenizer _tokenizer;
    /// <summary>
    /// Blank is the id just past the vocabulary, for example 1024 for a 1024-entry vocabulary, so
    /// it never names a real token.
    /// </summary>
    private readonly int _blankIndex;

    public TdtDecoder(ITdtDecoderBackend backend, Tokenizer tokenizer)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _tokenizer = tokenizer ?? throw new ArgumentNullException(nameof(tokenizer));
        _blankIndex = _tokenizer.VocabularySize;
    }

    public string Decode(EncoderOutput encoderOutput)
    {
        if (encoderOutput == null)
        {
            throw new ArgumentNullException(nameof(encoderOutput));
        }

        if (encoderOutput.EncodedFrames <= 0)
        {
            return string.Empty;
        }

        // Decoder states start zeroed and are replaced only when a non-blank token is emitted;
        // blank steps discard the states they return.
        float[] state1 = new float[DecoderConstants.StateSize];
        float[] state2 = new float[DecoderConstants.StateSize];

        int currentToken = _blankIndex;
        int currentTime = 0;
        var emittedTokens = new List<int>(encoderOutput.EncodedFrames);
        // Caps backend calls because zero-duration emissions leave time unchanged. For example,
        // 100 frames allow 800 steps, while 10 frames still allow 256.
        int maxSymbolsPerUtterance = Math.Max(encoderOutput.EncodedFrames * 8, 256);

        for (int safety = 0; safety < maxSymbolsPerUtterance; safety++)
        {
            if (currentTime >= encoderOutput.EncodedFrames)
            {
                break;
            }

            DecoderStepOutput step = _backend.RunDecoderStep(
                encoderOutput,
                currentToken,
                state1,
                state2,
                currentTime);

            if (step.PredictedToken.HasValue)
            {
                int predictedToken = step.PredictedToken.Value;
                // Direct predictions always advance time by at least one frame, even when the
                // duration is missing or zero, so this path cannot stall.
                int predictedDuration = Math.Max(1, step.PredictedDuration ?? 1);
                currentTime += predictedDuration;
                if (predictedToken != _blankIndex)
                {
                    emittedTokens.Add(predictedToken);
                    currentToken = predictedToken;
                    state1 = step.State1;
                    state2 = step.State2;
                }

                continue;
            }

            // Each row must hold at least one text score plus the five duration scores.
            if (step.VocabSize <= Durations.Length)
            {
                throw new InvalidOperationException(
                    $"Unexpected decoder vocab size: {step.VocabSize}");
            }

            if (step.Logits.Length == 0 || step.Logits.Length % step.VocabSize != 0)
            {
                throw new InvalidOperationException("Decoder logits buffer shape is invalid.");
            }

            // For example, with VocabSize 1030 each row has 1025 text scores and 5 duration
            // scores, and a 5150-element buffer gives a stepCount of 5.
            int textVocabSize = step.VocabSize - Durations.Length;
            int stepCount = step.Logits.Length / step.VocabSize;
            // When the buffer holds a row per encoder frame, rows are indexed by the current
            // frame; otherwise they are read in order starting from the first row.
            bool perTimestep = stepCount >= encoderOutput.EncodedFrames;
            bool emittedSymbol = false;
            bool sawStep = false;
            int searchLocalStep = 0;

            while (currentTime < encoderOutput.EncodedFrames)
            {
                int stepIndex = perTimestep ? currentTime : searchLocalStep;
                if (stepIndex < 0 || stepIndex >= stepCount)
                {
                    break;
                }

                sawStep = true;
                int offset = stepIndex * step.VocabSize;
                if (offset + step.VocabSize > step.Logits.Length)
                {
                    throw new InvalidOperationException(
                        "Decoder logits buffer is smaller than expected.");
                }

                ReadOnlySpan<float> stepLogits = step.Logits.AsSpan(offset, step.VocabSize);
                int token = ArgMax(stepLogits.Slice(0, textVocabSize));
                int tokenDurationIndex = ArgMax(stepLogits.Slice(textVocabSize));
                int tokenDuration = Durations[tokenDurationIndex];

                // A blank with zero duration would leave time unchanged and reread the same row
                // forever, so it is forced to advance one frame.
                if (token == _blankIndex && tokenDuration == 0)
                {
                    tokenDuration = 1;
                }

                // A non-blank token with duration 0 leaves time in place, so the next backend call
                // can emit another symbol for the same frame.
                currentTime += tokenDuration;

                if (token == _blankIndex)
                {
                    // In the local-row case, a blank moves the search on to the next row of the
                    // buffer.
                    if (!perTimestep)
                    {
                        searchLocalStep++;
                    }

                    continue;
                }

                emittedTokens.Add(token);
                currentToken = token;
                state1 = step.State1;
                state2 = step.State2;
                emittedSymbol = true;
                // After an emission the backend must run again with the new token and states, so
                // the search through this buffer stops.
                break;
            }

            // Decoding stops when nothing was emitted and either no row was in range or every
            // frame is consumed; otherwise the outer loop calls the backend again.
            if (!emittedSymbol && (!sawStep || currentTime >= encoderOutput.EncodedFrames))
            {
                break;
            }
        }

        return _tokenizer.Decode(emittedTokens);
    }

    /// <summary>
    /// Returns the first index of the largest value, so ties keep the earlier index. NaN entries
    /// are never chosen, and an empty or all-NaN span yields 0.
    /// </summary>
    private static int ArgMax(ReadOnlySpan<float> values)
    {
        int bestIndex = 0;
        float bestValue = float.NegativeInfinity;

        for (int index = 0; index < values.Length; index++)
        {
            if (values[index] > bestValue)
            {
                bestValue = values[index];
                bestIndex = index;
            }
        }

        return bestIndex;
    }
}
