using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Persists PlusProgram daily snapshot records to a JSON file.
/// Supports per-profile storage via UseProfile().
/// </summary>
public sealed class PlusProgramSnapshotStorage
{
    private string _filePath;
    private readonly string _fileName;
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented             = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// An explicit path stays in use until UseProfile replaces it with the profile folder, keeping
    /// only the file name.
    /// </summary>
    public PlusProgramSnapshotStorage(string? filePath = null)
    {
        if (filePath is not null)
        {
            _filePath = filePath;
            _fileName = Path.GetFileName(filePath);
            return;
        }

        _fileName = "plusprogram-snapshots.json";
        _filePath = AppStoragePaths.GetProfileFile("default", _fileName);
    }

    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
    }

    public List<PlusProgramDailySnapshot> Load()
    {
        // A corrupt or unreadable file gives an empty list here; Upsert reads the file strictly
        // instead, so it never overwrites that file with only the new record.
        try
        {
            return LoadOrThrow();
        }
        catch
        {
            return new List<PlusProgramDailySnapshot>();
        }
    }

    private List<PlusProgramDailySnapshot> LoadOrThrow()
    {
        if (!File.Exists(_filePath))
            return new List<PlusProgramDailySnapshot>();

        var json = File.ReadAllText(_filePath);
        return JsonSerializer.Deserialize<List<PlusProgramDailySnapshot>>(json, _options) ?? new List<PlusProgramDailySnapshot>();
    }

    public void Save(IEnumerable<PlusProgramDailySnapshot> snapshots)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        var json = JsonSerializer.Serialize(snapshots, _options);
        File.WriteAllText(_filePath, json);
    }

    /// <summary>Replaces an existing record matching BroadcasterId + Date, or adds a new one.</summary>
    public void Upsert(PlusProgramDailySnapshot snapshot)
    {
        if (snapshot is null)
            return;

        // This is read-modify-write of the whole file with no locking, so two writers running at
        // once can lose one another's records.
        var all = LoadOrThrow();
        // A record's key is its broadcaster id, ignoring case, together with its date; there is at
        // most one per pair.
        var idx = all.FindIndex(s =>
            string.Equals(s.BroadcasterId, snapshot.BroadcasterId, StringComparison.OrdinalIgnoreCase) &&
            s.Date == snapshot.Date);

        if (idx >= 0)
            all[idx] = snapshot;
        else
            all.Add(snapshot);

        // The file is kept sorted by broadcaster and then by date, so that diffs and manual edits
        // stay easy to follow.
        Save(all
            .OrderBy(s => s.BroadcasterId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Date)
            .ToList());
    }

    /// <summary>Returns all snapshots for a given broadcaster, ordered by date ascending.</summary>
    public List<PlusProgramDailySnapshot> LoadForBroadcaster(string broadcasterId)
    {
        if (string.IsNullOrWhiteSpace(broadcasterId))
            return new List<PlusProgramDailySnapshot>();

        return Load()
            .Where(s => string.Equals(s.BroadcasterId, broadcasterId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Date)
            .ToList();
    }
}
