/*
 * Shows the analytics display inside another view. It builds an AnalyticsWindowViewModel as its
 * data context, and its close button raises CloseRequested so the host decides how to remove it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    /// <summary>
    /// Embedded version of AnalyticsWindow — a UserControl that raises CloseRequested
    /// instead of closing a standalone Window.
    /// </summary>
    public partial class AnalyticsView : UserControl
    {
        /// <summary>
        /// Raised with EventArgs.Empty; clicking close does nothing if no handler is attached.
        /// </summary>
        public event EventHandler? CloseRequested;

        public AnalyticsView(
            string channelName,
            AnalyticsAggregatorResponse? aggregatorResponse,
            TwitchTrackerChannelSummary? fallbackSummary,
            bool aggregatorRequested,
            string aggregatorErrorMessage)
        {
            InitializeComponent();
            DataContext = new AnalyticsWindowViewModel(channelName, aggregatorResponse, fallbackSummary, aggregatorRequested, aggregatorErrorMessage);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) =>
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
