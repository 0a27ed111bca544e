/*
 * Saves the chat overlay window settings to a JSON file in the data folder through a private
 * persisted shape. ToRuntime and FromRuntime convert between that shape and the runtime settings:
 * an unset window position is null on disk and NaN at runtime. Load returns default settings when
 * the file is missing, null or unreadable, calling KeepUnreadableCopy in the last case.
 */
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services
{
    public sealed class ChatOverlaySettingsStorage
    {
        private readonly string _filePath = AppStoragePaths.GetDataFile("chat-overlay.json");

        private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

        public ChatOverlaySettings Load()
        {
            if (!File.Exists(_filePath))
            {
                return new ChatOverlaySettings();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                var persisted = JsonSerializer.Deserialize<PersistedChatOverlaySettings>(json);
                return persisted?.ToRuntime() ?? new ChatOverlaySettings();
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_filePath);
                return new ChatOverlaySettings();
            }
        }

        public void Save(ChatOverlaySettings settings)
        {
            AppStoragePaths.EnsureParentDirectory(_filePath);

            var json = JsonSerializer.Serialize(PersistedChatOverlaySettings.FromRuntime(settings), _options);
            File.WriteAllText(_filePath, json);
        }

        private sealed class PersistedChatOverlaySettings
        {
            /// <summary>
            /// These initializers act as defaults for properties absent from the JSON, because the
            /// deserializer assigns only the properties it finds.
            /// </summary>
            public double Width { get; set; } = 520;
            public double Height { get; set; } = 720;
            public double? Left { get; set; }
            public double? Top { get; set; }
            public bool IsTopmost { get; set; } = true;
            public bool IsClickThrough { get; set; }
            public double FontSize { get; set; } = 18;
            public double MessageBackdropOpacity { get; set; } = 0.68;

            public ChatOverlaySettings ToRuntime()
            {
                return new ChatOverlaySettings
                {
                    Width = Width,
                    Height = Height,
                    Left = Left ?? double.NaN,
                    Top = Top ?? double.NaN,
                    IsTopmost = IsTopmost,
                    IsClickThrough = IsClickThrough,
                    FontSize = FontSize,
                    MessageBackdropOpacity = MessageBackdropOpacity
                };
            }

            /// <summary>
            /// Turns NaN or infinite coordinates into null before saving, because System.Text.Json
            /// with default options throws on non-finite doubles.
            /// </summary>
            public static PersistedChatOverlaySettings FromRuntime(ChatOverlaySettings settings)
            {
                return new PersistedChatOverlaySettings
                {
                    Width = settings.Width,
                    Height = settings.Height,
                    Left = double.IsNaN(settings.Left) || double.IsInfinity(settings.Left) ? null : settings.Left,
                    Top = double.IsNaN(settings.Top) || double.IsInfinity(settings.Top) ? null : settings.Top,
                    IsTopmost = settings.IsTopmost,
                    IsClickThrough = settings.IsClickThrough,
                    FontSize = settings.FontSize,
                    MessageBackdropOpacity = settings.MessageBackdropOpacity
                };
            }
        }
    }
}
