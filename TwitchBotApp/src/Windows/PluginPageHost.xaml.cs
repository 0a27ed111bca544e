/*
 * Wraps a plugin-supplied user control in a page with a title, an optional subtitle and a close
 * button, recording which plugin and page it shows. Closing only raises CloseRequested; Dispose
 * disposes the hosted control if it is disposable and detaches it.
 */
using System;
using System.Windows;

namespace TwitchBotApp.Windows
{
    public partial class PluginPageHost : System.Windows.Controls.UserControl, IDisposable
    {
        public PluginPageHost(
            string title,
            string subtitle,
            string pluginId,
            string pageId,
            System.Windows.Controls.UserControl content)
        {
            PluginId = pluginId;
            PageId = pageId;

            InitializeComponent();

            TitleTextBlock.Text = title;
            SubtitleTextBlock.Text = subtitle ?? string.Empty;
            // A null or blank subtitle collapses its text block, so it takes no space in the
            // layout.
            SubtitleTextBlock.Visibility = string.IsNullOrWhiteSpace(subtitle)
                ? Visibility.Collapsed
                : Visibility.Visible;
            ContentPresenter.Content = content;
        }

        public string PluginId { get; }
        public string PageId { get; }

        public event EventHandler? CloseRequested;

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (ContentPresenter.Content is IDisposable disposable)
            {
                disposable.Dispose();
            }

            // The content is detached after disposal, so the presenter no longer holds the
            // disposed control.
            ContentPresenter.Content = null;
        }
    }
}
