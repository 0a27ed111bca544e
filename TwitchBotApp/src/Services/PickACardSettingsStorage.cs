/*
 * Reads and writes PickACardSettings as one indented JSON file at a path the caller supplies. The
 * property initializers (9 cards, 1280x720, no saved placement) apply whenever the file is missing
 * or unreadable. Load keeps a copy of an unparsable file via AppStoragePaths.KeepUnreadableCopy,
 * and Save swallows every error.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TwitchBotApp.Services
{
    public sealed class PickACardSettings
    {
        public string CardColor { get; set; } = "";
        public int CardCount { get; set; } = 9;
        public string CustomCardImagePath { get; set; } = "";
        public bool UseSavedPlacement { get; set; } = false;
        public Models.ObsSceneItemTransform? SavedPlacement { get; set; } = null;
        public int? SavedSceneItemIndex { get; set; } = null;
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
    }

    public sealed class PickACardSettingsStorage
    {
        private readonly string _path;
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public PickACardSettingsStorage(string path)
        {
            // A null path fails here at construction, not later on the first Load or Save.
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public PickACardSettings Load()
        {
            try
            {
                if (!File.Exists(_path)) return new PickACardSettings();
                var json = File.ReadAllText(_path);
                // Properties absent from the JSON keep their initializer values, and a literal
                // null document gives full defaults.
                return JsonSerializer.Deserialize<PickACardSettings>(json, JsonOptions) ?? new PickACardSettings();
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_path);
                return new PickACardSettings();
            }
        }

        public void Save(PickACardSettings settings)
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                // A bare file name has an empty directory part, so no folder is created and the
                // relative path is used as given.
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir!);
                // A null argument writes the default settings.
                var json = JsonSerializer.Serialize(settings ?? new PickACardSettings(), JsonOptions);
                File.WriteAllText(_path, json);
            }
            catch
            {
                // ignored
            }
        }
    }
}
