/*
 * Persists the list of browser-source assets as indented JSON in a per-profile file. The
 * constructor either fixes an explicit path or starts on the default profile. UseProfile then
 * points later Load and Save calls at another profile's file with the same name. Load returns an
 * empty list when the file is missing, holds null, or fails to parse, handing the path to
 * KeepUnreadableCopy in the last case.
 */
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services
{
    public sealed class BrowserSourceStorage
    {
        /// <summary>
        /// Not readonly, because UseProfile replaces it. _fileName stays fixed for the life of the
        /// instance.
        /// </summary>
        private string _filePath;
        private readonly string _fileName;
        private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

        public BrowserSourceStorage(string? filePath = null)
        {
            if (filePath is not null)
            {
                _filePath = filePath;
                // With an explicit path, a later UseProfile keeps only this file name and resolves
                // it inside the chosen profile's folder.
                _fileName = Path.GetFileName(filePath);
                return;
            }

            _fileName = "browsersources.json";
            _filePath = AppStoragePaths.GetProfileFile("default", _fileName);
        }

        public void UseProfile(string profileId)
        {
            _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
        }

        public List<BrowserSourceAsset> Load()
        {
            if (!File.Exists(_filePath))
            {
                return new List<BrowserSourceAsset>();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<List<BrowserSourceAsset>>(json) ?? new List<BrowserSourceAsset>();
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_filePath);
                return new List<BrowserSourceAsset>();
            }
        }

        public void Save(IEnumerable<BrowserSourceAsset> assets)
        {
            AppStoragePaths.EnsureParentDirectory(_filePath);

            var json = JsonSerializer.Serialize(assets, _options);
            File.WriteAllText(_filePath, json);
        }
    }
}
