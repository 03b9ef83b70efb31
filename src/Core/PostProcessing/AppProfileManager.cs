/*
 * Keeps a list of app profiles in memory, loaded from a JSON file when the manager is built, and
 * rewrites the whole file after each change. The list is read and changed only under the cache
 * lock. File writes are serialized under a separate lock and write a snapshot of the list.
 * Profiles are looked up by process name, ignoring case.
 */
using System.IO;
using System.Text.Json;
using IceWhisper.Core.Models;
using IceWhisper.Core.Helpers;

namespace IceWhisper.Core.PostProcessing;

public sealed class AppProfileManager
{
    private readonly string _storagePath;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    private readonly object _cacheLock = new();
    private readonly object _persistLock = new();
    private List<AppProfile>? _profilesCache;

    public AppProfileManager(string storagePath)
    {
        _storagePath = storagePath;
        // If the loader yields null, the manager starts with an empty list.
        _profilesCache = LoadProfiles() ?? new List<AppProfile>();
    }

    public IReadOnlyList<AppProfile> AllProfiles()
    {
        lock (_cacheLock)
        {
            // Returns a copy, so callers can iterate it while other threads change the cache.
            return _profilesCache!.ToArray();
        }
    }

    public void ReplaceProfiles(IEnumerable<AppProfile> profiles)
    {
        lock (_cacheLock)
        {
            // ToList builds a new list, so later changes to the caller's collection do not reach
            // the cache.
            _profilesCache = profiles.ToList();
        }
        Persist();
    }

    public void Upsert(AppProfile profile)
    {
        lock (_cacheLock)
        {
            // Matches on Id or process name. For example, with A(id1, "code") and B(id2,
            // "notepad") in the list, upserting P(id1, "notepad") puts P in A's slot and then
            // removes B.
            bool Matches(AppProfile existing) => existing.Id == profile.Id || string.Equals(existing.AppProcessName, profile.AppProcessName, StringComparison.OrdinalIgnoreCase);
            var existingIndex = _profilesCache!.FindIndex(Matches);
            if (existingIndex >= 0)
            {
                _profilesCache[existingIndex] = profile;
                // A second entry that matched on the other key goes too, so one is left.
                _profilesCache.RemoveAll(existing => !ReferenceEquals(existing, profile) && Matches(existing));
            }
            else
            {
                _profilesCache.Add(profile);
            }
        }
        Persist();
    }

    public void RemoveProfile(Guid id)
    {
        lock (_cacheLock)
        {
            // If no profile has this Id, the list is unchanged but the file is still rewritten.
            _profilesCache!.RemoveAll(profile => profile.Id == id);
        }
        Persist();
    }

    public AppProfile? ProfileForProcessName(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        lock (_cacheLock)
        {
            // Returns the first profile whose name matches, ignoring case.
            return _profilesCache!.FirstOrDefault(profile => string.Equals(profile.AppProcessName, processName, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void Persist()
    {
        // Serializes file writes from concurrent updates. The copy is taken under the cache lock
        // once this lock is held, so the last write has the newest list, and written outside the
        // cache lock, so readers are not blocked by disk I/O.
        lock (_persistLock)
        {
            var json = JsonSerializer.Serialize(AllProfiles(), _jsonOptions);
            AtomicFileWriter.Write(_storagePath, json);
        }
    }

    private List<AppProfile>? LoadProfiles()
    {
        return AtomicFileWriter.Read(_storagePath, LoadProfilesFromPath, null, "app profiles");
    }

    private List<AppProfile>? LoadProfilesFromPath(string path)
    {
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<List<AppProfile>>(json, _jsonOptions);
    }
}
