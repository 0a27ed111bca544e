/*
 * Shows a read-only snapshot of a stream's details. The constructor turns the given
 * TwitchStreamInfo into display strings once, using placeholders when it is null (offline) or when
 * a field is blank, and binds the window to itself.
 */
using System.Windows;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows
{
    public partial class StreamInfoWindow : Window
    {
        public string StatusText { get; }
        public string StreamTitle { get; }
        public string GameName { get; }
        public string ViewerCount { get; }
        public string StartedAtDisplay { get; }
        public string LanguageDisplay { get; }

        public StreamInfoWindow(TwitchStreamInfo info)
        {
            InitializeComponent();

            if (info == null)
            {
                StatusText = "Stream is offline";
                StreamTitle = "-";
                GameName = "-";
                ViewerCount = "0";
                StartedAtDisplay = "-";
                LanguageDisplay = "-";
            }
            else
            {
                StatusText = "Stream is LIVE";
                StreamTitle = string.IsNullOrWhiteSpace(info.Title) ? "(no title)" : info.Title;
                GameName = string.IsNullOrWhiteSpace(info.GameName) ? "(no game selected)" : info.GameName;
                // "N0" adds group separators and no decimals, so 12345 shows as "12,345" in an
                // en-US culture. StartedAt is converted to local time and shown as a short date
                // and time.
                ViewerCount = info.ViewerCount.ToString("N0");
                StartedAtDisplay = info.StartedAt.ToLocalTime().ToString("g");
                LanguageDisplay = string.IsNullOrWhiteSpace(info.Language) ? "-" : info.Language;
            }

            // The properties have no change notification, so DataContext is set last to let the
            // bindings read the final values.
            DataContext = this;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
