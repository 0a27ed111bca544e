using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services
{
    public sealed class ObsVideoSettings
    {
        public int BaseWidth { get; set; }
        public int BaseHeight { get; set; }
        public int OutputWidth { get; set; }
        public int OutputHeight { get; set; }
    }

    public sealed class ObsSettingsStorage
    {
        private readonly string _filePath;
        private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

        public ObsSettingsStorage(string? filePath = null)
        {
            // With no path given, the file is obssettings.json at the data location that
            // AppStoragePaths.GetDataFile returns.
            _filePath = filePath ?? AppStoragePaths.GetDataFile("obssettings.json");
        }

        public ObsSettings Load()
        {
            if (!File.Exists(_filePath))
            {
                return new ObsSettings();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                // Any parse or decrypt failure falls through to the catch and returns defaults, so
                // a corrupt file resets every field after a copy of it is kept.
                var payload = JsonSerializer.Deserialize<ObsSettingsPayload>(json) ?? new ObsSettingsPayload();
                // A port absent from the JSON deserializes to 0 and so becomes 4455, the same as
                // an explicit 0; a null host becomes 127.0.0.1.
                return new ObsSettings
                {
                    Host = payload.Host ?? "127.0.0.1",
                    Port = payload.Port == 0 ? 4455 : payload.Port,
                    Password = Decrypt(payload.Password)
                };
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_filePath);
                return new ObsSettings();
            }
        }

        public void Save(ObsSettings settings)
        {
            var payload = new ObsSettingsPayload
            {
                Host = settings.Host,
                Port = settings.Port,
                Password = Encrypt(settings.Password)
            };

            // Exceptions from serializing or from File.WriteAllText are not caught here and reach
            // the caller, unlike Load, which swallows them.
            AppStoragePaths.EnsureParentDirectory(_filePath);
            var json = JsonSerializer.Serialize(payload, _options);
            File.WriteAllText(_filePath, json);
        }

        private static string Encrypt(string? plain)
        {
            // Null or empty becomes an empty string, so no password is stored as "" rather than as
            // a blob, and Decrypt maps that back to empty.
            if (string.IsNullOrEmpty(plain))
            {
                return string.Empty;
            }

            var bytes = Encoding.UTF8.GetBytes(plain);
            // There is no extra entropy and the scope is CurrentUser, so only the same Windows
            // user can unprotect the blob; under another account Unprotect throws and Decrypt
            // returns an empty password.
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        private static string Decrypt(string? encrypted)
        {
            if (string.IsNullOrWhiteSpace(encrypted))
            {
                return string.Empty;
            }

            // Bad Base64 or a blob DPAPI cannot unprotect is absorbed here and yields an empty
            // password, so Load still returns the host and port.
            try
            {
                var protectedBytes = Convert.FromBase64String(encrypted);
                var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// On-disk shape of the file. Password holds the Base64 DPAPI output written by Encrypt, or
        /// an empty string.
        /// </summary>
        private sealed class ObsSettingsPayload
        {
            public string? Host { get; set; }
            public int Port { get; set; }
            public string? Password { get; set; }
        }
    }
}
