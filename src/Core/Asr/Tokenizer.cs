/*
 * Maps token ids to vocabulary strings loaded from a JSON array, where a string's position is its
 * id. The strings are joined into text, with the leading '▁' marker treated as a word break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;

namespace IceWhisper.Core.Asr;

public sealed class Tokenizer
{
    private readonly IReadOnlyList<string> _vocabulary;

    public Tokenizer(IReadOnlyList<string> vocabulary)
    {
        _vocabulary = vocabulary ?? throw new ArgumentNullException(nameof(vocabulary));
    }

    public int VocabularySize => _vocabulary.Count;

    public static Tokenizer FromVocabularyPath(string vocabularyPath)
    {
        if (string.IsNullOrWhiteSpace(vocabularyPath))
        {
            throw new ArgumentException("Vocabulary path must not be empty.", nameof(vocabularyPath));
        }

        using FileStream stream = File.OpenRead(vocabularyPath);
        // A file containing JSON null deserializes to null and is rejected here.
        var vocabulary = JsonSerializer.Deserialize<List<string>>(stream)
            ?? throw new InvalidOperationException("Vocabulary file did not deserialize to a token list.");
        return new Tokenizer(vocabulary);
    }

    public string Decode(IEnumerable<int> tokenIds)
    {
        if (tokenIds == null)
        {
            throw new ArgumentNullException(nameof(tokenIds));
        }

        var builder = new StringBuilder();

        foreach (int tokenId in tokenIds)
        {
            // Out-of-range ids are logged at debug level and skipped instead of throwing, so one
            // bad id does not lose the rest of the text.
            if (tokenId < 0 || tokenId >= _vocabulary.Count)
            {
                Log.Debug("Token ID {TokenId} out of range [0, {VocabSize}), skipping",
                    tokenId, _vocabulary.Count);
                continue;
            }

            string token = _vocabulary[tokenId];
            if (token == "<unk>")
            {
                continue;
            }

            // A '▁' prefix starts a new word, so '▁hel', 'lo', '▁world' becomes 'hello world'; no
            // space is added before the first word.
            if (token.StartsWith('▁'))
            {
                string normalized = token.Length > 1 ? token[1..] : string.Empty;
                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(normalized);
                continue;
            }

            builder.Append(token);
        }

        string trimmed = builder.ToString().Trim();
        // Collapses any whitespace runs, such as those from tokens that contain spaces themselves,
        // into single spaces.
        return Regex.Replace(trimmed, @"\s+", " ");
    }
}
