/*
 * Keeps the last seen stream id and two live-status flags in a shared stream-session.json. Reads
 * never throw: a missing or unreadable file gives a snapshot with an empty id and both flags
 * false. A private type describes the file's shape, and callers get a separate public snapshot
 * type. Every save writes all three values, so saving only the id first reads the current flags
 * and writes them back unchanged.
 */
using System.IO;
using System.Text.Json;

namespace TwitchBotApp.Services;

public sealed class StreamSessionStorage
{
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath = AppStoragePaths.GetDataFile("stream-session.json");

    public string LoadLastStreamId()
    {
        return LoadState().LastStreamId;
    }

    public StreamSessionSnapshot LoadState()
    {
        if (!File.Exists(_filePath))
            return new StreamSessionSnapshot();

        try
        {
            var json = File.ReadAllText(_filePath);
            // A JSON null body yields null here, and the ?? defaults below produce an empty
            // snapshot.
            var state = JsonSerializer.Deserialize<StreamSessionState>(json, _serializerOptions);
            return new StreamSessionSnapshot
            {
                LastStreamId = state?.LastStreamId ?? string.Empty,
                IsLive = state?.IsLive ?? false,
                OfflineConfirmed = state?.OfflineConfirmed ?? false
            };
        }
        catch
        {
            return new StreamSessionSnapshot();
        }
    }

    /// <summary>
    /// Rereads the file so the live and offline flags survive; if the file cannot be read, both
    /// flags are reset to false.
    /// </summary>
    public void SaveLastStreamId(string? streamId)
    {
        var current = LoadState();
        SaveState(streamId, current.IsLive, current.OfflineConfirmed);
    }

    /// <summary>
    /// A null stream id is stored as an empty string.
    /// </summary>
    public void SaveState(string? streamId, bool isLive, bool offlineConfirmed)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        var state = new StreamSessionState
        {
            LastStreamId = streamId ?? string.Empty,
            IsLive = isLive,
            OfflineConfirmed = offlineConfirmed
        };

        var json = JsonSerializer.Serialize(state, _serializerOptions);
        File.WriteAllText(_filePath, json);
    }

    public sealed class StreamSessionSnapshot
    {
        public string LastStreamId { get; set; } = string.Empty;

        public bool IsLive { get; set; }

        public bool OfflineConfirmed { get; set; }
    }

    /// <summary>
    /// The on-disk shape; keeping it private lets the file layout differ from the public snapshot
    /// type.
    /// </summary>
    private sealed class StreamSessionState
    {
        public string LastStreamId { get; set; } = string.Empty;

        public bool IsLive { get; set; }

        public bool OfflineConfirmed { get; set; }
    }
}
