/*
 * Loads and saves the banned-words settings as one indented JSON file in the app data folder. Load
 * returns fresh default settings when the file is missing, deserializes to null, or fails to read
 * or parse. A failed read or parse first passes the path to KeepUnreadableCopy. Save ensures the
 * parent folder exists and overwrites the file.
 */
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services
{
    public sealed class BannedWordsStorage
    {
        private readonly string _filePath = AppStoragePaths.GetDataFile("bannedwords.json");

        /// <summary>
        /// These options apply only to writing. Load deserializes with the default options.
        /// </summary>
        private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

        public BannedWordsSettings Load()
        {
            if (!File.Exists(_filePath))
            {
                return new BannedWordsSettings();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<BannedWordsSettings>(json) ?? new BannedWordsSettings();
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_filePath);
                return new BannedWordsSettings();
            }
        }

        public void Save(BannedWordsSettings settings)
        {
            AppStoragePaths.EnsureParentDirectory(_filePath);

            var json = JsonSerializer.Serialize(settings, _options);
            File.WriteAllText(_filePath, json);
        }
    }
}
