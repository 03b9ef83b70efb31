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
        // A missing file, two unreadable files, or a JSON "null" all start with an empty list.
        _profilesCache = LoadProfiles() ?? new List<AppProfile>();
    }

    public IReadOnlyList<AppProfile> AllProfiles()
    {
        lock (_cacheLock)
        {
            // Returns a copy so callers cannot change the cache without the lock.
            return _profilesCache!.ToArray();
        }
    }

    public void ReplaceProfiles(IEnumerable<AppProfile> profiles)
    {
        List<AppProfile> cached;
        lock (_cacheLock)
        {
            _profilesCache = profiles.ToList();
            cached = _profilesCache.ToList();
        }
        Persist(cached);
    }

    public void Upsert(AppProfile profile)
    {
        List<AppProfile> cached;
        lock (_cacheLock)
        {
            // Matching on Id or on the process name (ignoring case) means a new profile for an
            // already listed program replaces that entry instead of adding a second one for the
            // same program.
            var existingIndex = _profilesCache!.FindIndex(existing => existing.Id == profile.Id || string.Equals(existing.AppProcessName, profile.AppProcessName, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                _profilesCache[existingIndex] = profile;
            }
            else
            {
                _profilesCache.Add(profile);
            }
            // The copy is taken under the cache lock and written outside it, so readers are not
            // blocked by disk I/O.
            cached = _profilesCache.ToList();
        }
        Persist(cached);
    }

    public void RemoveProfile(Guid id)
    {
        List<AppProfile> cached;
        lock (_cacheLock)
        {
            _profilesCache!.RemoveAll(profile => profile.Id == id);
            cached = _profilesCache.ToList();
        }
        Persist(cached);
    }

    public AppProfile? ProfileForProcessName(string? processName)
    {
        // Blank names never match, even a profile stored with an empty name.
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        lock (_cacheLock)
        {
            return _profilesCache!.FirstOrDefault(profile => string.Equals(profile.AppProcessName, processName, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void Persist(List<AppProfile> profiles)
    {
        // Serializes file writes from concurrent updates.
        lock (_persistLock)
        {
            var json = JsonSerializer.Serialize(profiles, _jsonOptions);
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
