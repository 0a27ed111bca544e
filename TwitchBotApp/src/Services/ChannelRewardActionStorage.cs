/*
 * Stores the channel reward actions as an indented JSON list, one file per profile. The path
 * begins at the default profile or at a caller-given file, and UseProfile switches it to the same
 * file name under another profile. Load returns an empty list for a missing file, a null document
 * or any read or parse error; an error also passes the path to KeepUnreadableCopy first. Save
 * creates the parent folder if needed and overwrites the file.
 */
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services
{
    public sealed class ChannelRewardActionStorage
    {
        private string _filePath;
        private readonly string _fileName;
        private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

        public ChannelRewardActionStorage(string? filePath = null)
        {
            if (filePath is not null)
            {
                _filePath = filePath;
                // Only the file name carries over when UseProfile is called later, so any
                // directory passed here is dropped at that point.
                _fileName = Path.GetFileName(filePath);
                return;
            }

            _fileName = "redeemactions.json";
            _filePath = AppStoragePaths.GetProfileFile("default", _fileName);
        }

        public void UseProfile(string profileId)
        {
            _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
        }

        public List<ChannelRewardAction> Load()
        {
            if (!File.Exists(_filePath))
            {
                return new List<ChannelRewardAction>();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                var loaded = JsonSerializer.Deserialize<List<ChannelRewardAction>>(json);
                return loaded ?? new List<ChannelRewardAction>();
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_filePath);
                return new List<ChannelRewardAction>();
            }
        }

        public void Save(IEnumerable<ChannelRewardAction> actions)
        {
            AppStoragePaths.EnsureParentDirectory(_filePath);

            var json = JsonSerializer.Serialize(actions, _options);
            File.WriteAllText(_filePath, json);
        }
    }
}
