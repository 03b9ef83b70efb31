/*
 * Keeps the user's correction and capitalization lists in memory. They are loaded once at
 * construction and replaced whole by SetSnapshot, which also writes them to disk. Apply merges the
 * stored lists with a profile's overrides and rewrites the text in three passes, each working on
 * the previous pass's output. Dictionaries are rebuilt with case-insensitive keys on every load
 * and save.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using IceWhisper.Core.Helpers;

namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// The user's vocabulary in one JSON file with a ".bak" read fallback. Apply runs whole-word
/// corrections, then substring corrections, then always-capitalize terms.
/// </summary>
public sealed class CustomVocabularyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _storagePath;
    private readonly object _gate = new();
    /// <summary>
    /// This class replaces it whole under the gate and does not change it in place, so a snapshot
    /// handed out stays consistent.
    /// </summary>
    private CustomVocabularySnapshot _snapshot;

    public CustomVocabularyStore(string storagePath)
    {
        _storagePath = storagePath;
        _snapshot = Load();
    }

    public CustomVocabularySnapshot Snapshot()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    public void SetSnapshot(CustomVocabularySnapshot snapshot)
    {
        lock (_gate)
        {
            // Normalizing before the write stores case-insensitive dictionaries, and empty lists
            // in place of nulls.
            _snapshot = Normalize(snapshot);
            AtomicFileWriter.Write(_storagePath, JsonSerializer.Serialize(_snapshot, JsonOptions));
        }
    }

    /// <summary>
    /// A profile's overrides win over the stored snapshot for the same key; their capitalize terms
    /// are added to the stored ones.
    /// </summary>
    public string Apply(string text, CustomVocabularySnapshot? overrides)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var stored = Snapshot();
        var corrections = Merge(stored.Corrections, overrides?.Corrections);
        var substringCorrections = Merge(stored.SubstringCorrections, overrides?.SubstringCorrections);
        // Distinct keeps the first spelling seen, so a stored term wins over an override that
        // differs only in case.
        var alwaysCapitalize = stored.AlwaysCapitalize
            .Concat(overrides?.AlwaysCapitalize ?? Array.Empty<string>())
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var output = text;
        // Longer phrases go first so "open ai" is replaced before a correction for "ai".
        foreach (var (wrong, right) in corrections.OrderByDescending(entry => entry.Key.Length))
        {
            output = ReplaceWholeWord(output, wrong, right);
        }

        // This pass runs after the whole-word pass and also matches inside words, e.g. a pair
        // "colour"→"color" turns "colours" into "colors".
        foreach (var (wrong, right) in substringCorrections.OrderByDescending(entry => entry.Key.Length))
        {
            output = output.Replace(wrong, right, StringComparison.OrdinalIgnoreCase);
        }

        foreach (var term in alwaysCapitalize)
        {
            // Replacing a term with itself sets its casing, e.g. the term "iPhone" turns "iphone"
            // into "iPhone".
            output = ReplaceWholeWord(output, term, term);
        }

        return output;
    }

    private static Dictionary<string, string> Merge(IReadOnlyDictionary<string, string> stored, IReadOnlyDictionary<string, string>? overrides)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Overrides are added after the stored entries, so with case-insensitive keys an override
        // for "AI" replaces a stored "ai"; blank keys are dropped.
        foreach (var entry in stored.Concat(overrides ?? new Dictionary<string, string>()))
        {
            if (!string.IsNullOrWhiteSpace(entry.Key))
            {
                merged[entry.Key] = entry.Value;
            }
        }

        return merged;
    }

    /// <summary>
    /// The lookarounds only require that no word character sits on either side, unlike \b, so a
    /// term ending in a symbol such as "c++" still matches before a space. The evaluator inserts
    /// right literally, so a "$" in it is not read as a group reference.
    /// </summary>
    private static string ReplaceWholeWord(string text, string wrong, string right) =>
        Regex.Replace(
            text,
            $@"(?<!\w){Regex.Escape(wrong.Trim())}(?!\w)",
            _ => right,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Deserialization builds case-sensitive dictionaries and may leave null members; this rebuilds
    /// the dictionaries case-insensitive and fills nulls with empty collections.
    /// </summary>
    private static CustomVocabularySnapshot Normalize(CustomVocabularySnapshot snapshot) =>
        new(
            new Dictionary<string, string>(snapshot.Corrections ?? new(), StringComparer.OrdinalIgnoreCase),
            snapshot.AlwaysCapitalize ?? Array.Empty<string>(),
            new Dictionary<string, string>(snapshot.SubstringCorrections ?? new(), StringComparer.OrdinalIgnoreCase));

    private CustomVocabularySnapshot Load()
    {
        // An empty snapshot is the fallback when neither the file nor its ".bak" copy can be read.
        return AtomicFileWriter.Read(_storagePath, LoadFromPath, new CustomVocabularySnapshot(), "custom vocabulary");
    }

    private static CustomVocabularySnapshot LoadFromPath(string path)
    {
        var snapshot = JsonSerializer.Deserialize<CustomVocabularySnapshot>(File.ReadAllText(path), JsonOptions);
        // A file holding JSON null gives an empty snapshot.
        return snapshot is null ? new CustomVocabularySnapshot() : Normalize(snapshot);
    }
}
