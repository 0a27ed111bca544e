/*
 * Turns an analytics aggregator response, or a fallback TwitchTracker summary, into display-ready
 * strings and short lists. The window and the embedded view each build one
 * AnalyticsWindowViewModel in their constructors. Every property of that view model is computed
 * there and never changes afterward, and the class implements no change notification. Missing
 * numbers become "-", and every list builder returns an empty array instead of null. The Has*
 * flags report whether each section has any content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using TwitchBotApp.Models;

namespace TwitchBotApp.Windows
{
    /// <summary>
    /// Analytics window: TwitchTracker summary, SullyGnome stream history, top games,
    /// follower history, Twitch metrics, StreamsCharts trends, and computed averages.
    /// </summary>
    public partial class AnalyticsWindow : Window
    {
        public AnalyticsWindow(
            string channelName,
            AnalyticsAggregatorResponse? aggregatorResponse,
            TwitchTrackerChannelSummary? fallbackSummary,
            bool aggregatorRequested,
            string aggregatorErrorMessage)
        {
            InitializeComponent();
            DataContext = new AnalyticsWindowViewModel(channelName, aggregatorResponse, fallbackSummary, aggregatorRequested, aggregatorErrorMessage);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }

    // ── ViewModel ──────────────────────────────────────────────────────────────

    public sealed class AnalyticsWindowViewModel
    {
        /// <summary>
        /// Each part of the response may be null on its own, and every builder below accepts null.
        /// A null response therefore yields only the fallback summary, the status text and any
        /// error text.
        /// </summary>
        public AnalyticsWindowViewModel(
            string channelName,
            AnalyticsAggregatorResponse? aggregatorResponse,
            TwitchTrackerChannelSummary? fallbackSummary,
            bool aggregatorRequested,
            string aggregatorErrorMessage)
        {
            // WindowDays is used only when positive: 7 gives "7-day analytics for name". A null
            // response, a null WindowDays or 0 falls back to the fixed 30-day wording.
            HeaderText = aggregatorResponse?.WindowDays is > 0
                ? $"{aggregatorResponse.WindowDays}-day analytics for {channelName}"
                : $"30-day summary for {channelName}";

            // Core TwitchTracker metrics
            var summary = aggregatorResponse?.TwitchTrackerSummary ?? fallbackSummary;
            // The response's own summary wins, and fallbackSummary is used only when the response
            // or its summary is null. If both are null, every metric here shows "-".
            Rank = FormatNumber(summary?.Rank);
            MinutesStreamed = FormatNumber(summary?.MinutesStreamed);
            AverageViewers = FormatNumber(summary?.AverageViewers);
            MaxViewers = FormatNumber(summary?.MaxViewers);
            HoursWatched = FormatNumber(summary?.HoursWatched);
            FollowersGained = FormatNumber(summary?.FollowersGained);
            FollowersTotal = FormatNumber(summary?.FollowersTotal);

            // Aggregator status
            AggregatorStatusMessage = BuildAggregatorStatus(aggregatorResponse, aggregatorRequested, aggregatorErrorMessage);

            // Computed rates
            ComputedMetrics = BuildComputedMetrics(aggregatorResponse?.Computed);

            // SullyGnome
            var sg = aggregatorResponse?.SullyGnome;
            StreamsLast30Days = FormatNumber(sg?.StreamsLast30Days);
            UniqueViewersEstimate = FormatNumber(sg?.UniqueViewersEstimate);
            // This value comes from the TwitchMetrics part, but it is grouped with the SullyGnome
            // values and counts toward HasSullyGnomeSummary.
            TwitchMetricsRank = FormatNumber(aggregatorResponse?.TwitchMetrics?.Rank);

            // Visibility is found by comparing with the "-" that FormatNumber returns for null.
            // Changing that placeholder means changing these three comparisons too.
            HasSullyGnomeSummary = StreamsLast30Days != "-"
                || UniqueViewersEstimate != "-"
                || TwitchMetricsRank != "-";

            RecentStreams = BuildRecentStreams(sg?.RecentStreams);
            GameBreakdown = BuildGameBreakdown(sg?.GamesLast30Days);

            // TwitchMetrics follower history
            FollowerHistory = BuildFollowerHistory(aggregatorResponse?.TwitchMetrics?.FollowerHistory);

            // StreamsCharts
            StreamsChartsHistoryGroups = BuildStreamsChartsHistory(aggregatorResponse?.StreamsCharts);

            // Errors
            ErrorMessages = BuildErrorsList(aggregatorResponse?.Errors, aggregatorErrorMessage);
        }

        public string HeaderText { get; }

        // TwitchTracker core
        public string Rank { get; }
        public string MinutesStreamed { get; }
        public string AverageViewers { get; }
        public string MaxViewers { get; }
        public string HoursWatched { get; }
        public string FollowersGained { get; }
        public string FollowersTotal { get; }

        // Aggregator status
        public string AggregatorStatusMessage { get; }
        public bool HasAggregatorStatusMessage => !string.IsNullOrWhiteSpace(AggregatorStatusMessage);

        // Computed rates
        public IReadOnlyList<AnalyticsMetric> ComputedMetrics { get; }
        /// <summary>
        /// The builders always return a list, never null, so these Count checks need no null guard.
        /// </summary>
        public bool HasComputedMetrics => ComputedMetrics.Count > 0;

        // SullyGnome
        public string StreamsLast30Days { get; }
        public string UniqueViewersEstimate { get; }
        public string TwitchMetricsRank { get; }
        public bool HasSullyGnomeSummary { get; }

        public IReadOnlyList<RecentStreamItem> RecentStreams { get; }
        public bool HasRecentStreams => RecentStreams.Count > 0;

        public IReadOnlyList<GameBreakdownItem> GameBreakdown { get; }
        public bool HasGameBreakdown => GameBreakdown.Count > 0;

        // TwitchMetrics follower history
        public IReadOnlyList<HistoryPointItem> FollowerHistory { get; }
        public bool HasFollowerHistory => FollowerHistory.Count > 0;

        // StreamsCharts trend histories
        public IReadOnlyList<StreamsChartsHistoryGroup> StreamsChartsHistoryGroups { get; }
        public bool HasStreamsChartsHistory => StreamsChartsHistoryGroups.Count > 0;

        // Errors
        public IReadOnlyList<string> ErrorMessages { get; }
        public bool HasErrors => ErrorMessages.Count > 0;

        // ── Helpers ────────────────────────────────────────────────────────────

        private static string BuildAggregatorStatus(AnalyticsAggregatorResponse? response, bool requested, string error)
        {
            // A non-null response names each part that came back. For example, SullyGnome plus
            // StreamsCharts gives "SullyGnome insights, StreamsCharts trends loaded …". With all
            // three parts null, it falls back to "Expanded analytics".
            if (response is not null)
            {
                var sources = new List<string>();
                if (response.SullyGnome is not null) sources.Add("SullyGnome insights");
                if (response.TwitchMetrics is not null) sources.Add("TwitchMetrics data");
                if (response.StreamsCharts is not null) sources.Add("StreamsCharts trends");
                return (sources.Count > 0 ? string.Join(", ", sources) : "Expanded analytics") + " loaded directly inside DalbeRio.";
            }

            // With no response and no request, the empty string makes HasAggregatorStatusMessage
            // false.
            if (!requested)
                return string.Empty;

            // A failed request shows its error text here as well as in ErrorMessages, where
            // BuildErrorsList adds it with an "Aggregator: " prefix.
            return string.IsNullOrWhiteSpace(error)
                ? "Expanded analytics are temporarily unavailable. Showing TwitchTracker summary only."
                : "Expanded analytics are unavailable: " + error;
        }

        /// <summary>
        /// Each rate is added only when its source value exists, in the fixed order length, peak
        /// viewers, top game. A computed object with nothing set yields an empty list, so
        /// HasComputedMetrics is false.
        /// </summary>
        private static IReadOnlyList<AnalyticsMetric> BuildComputedMetrics(ComputedAnalytics? computed)
        {
            if (computed is null)
                return Array.Empty<AnalyticsMetric>();

            var metrics = new List<AnalyticsMetric>();

            if (computed.AverageStreamLengthMinutes.HasValue)
                metrics.Add(new AnalyticsMetric("Avg stream length", FormatDuration(computed.AverageStreamLengthMinutes)));

            if (computed.AveragePeakViewersLast30Days.HasValue)
                metrics.Add(new AnalyticsMetric("Avg peak viewers", FormatNumber(computed.AveragePeakViewersLast30Days)));

            if (!string.IsNullOrWhiteSpace(computed.MostStreamedGameLast30Days))
                metrics.Add(new AnalyticsMetric("Top game", computed.MostStreamedGameLast30Days!));

            return metrics;
        }

        private static IReadOnlyList<RecentStreamItem> BuildRecentStreams(IEnumerable<SullyGnomeStream>? streams)
        {
            if (streams is null)
                return Array.Empty<RecentStreamItem>();

            // Newest streams come first, capped at 10 rows, and a blank game name shows "Unknown".
            return streams
                .OrderByDescending(s => s.StartedAt)
                .Take(10)
                .Select(s => new RecentStreamItem(
                    StartedAt: FormatDateTime(s.StartedAt),
                    Duration: FormatDuration(s.DurationMinutes),
                    AverageViewers: FormatNumber(s.AverageViewers),
                    PeakViewers: FormatNumber(s.PeakViewers),
                    Game: string.IsNullOrWhiteSpace(s.Game) ? "Unknown" : s.Game!))
                .ToList();
        }

        private static IReadOnlyList<GameBreakdownItem> BuildGameBreakdown(IEnumerable<SullyGnomeGame>? games)
        {
            if (games is null)
                return Array.Empty<GameBreakdownItem>();

            // A game with no HoursStreamed sorts as 0, so it falls below every game with positive
            // hours. Such games are the first ones cut by the 10-row cap.
            return games
                .OrderByDescending(g => g.HoursStreamed ?? 0)
                .Take(10)
                .Select(g => new GameBreakdownItem(
                    Game: string.IsNullOrWhiteSpace(g.Game) ? "Unknown" : g.Game!,
                    HoursStreamed: FormatDecimal(g.HoursStreamed, "h"),
                    AverageViewers: FormatNumber(g.AverageViewers)))
                .ToList();
        }

        private static IReadOnlyList<HistoryPointItem> BuildFollowerHistory(IEnumerable<FollowerHistoryPoint>? points)
        {
            if (points is null)
                return Array.Empty<HistoryPointItem>();

            // Keeps the 15 most recent points, newest first. Formatting with "MMM d" drops the
            // year and the time of day.
            return points
                .OrderByDescending(p => p.Date)
                .Take(15)
                .Select(p => new HistoryPointItem(
                    FormatDate(p.Date),
                    FormatNumber(p.FollowersTotal)))
                .ToList();
        }

        private static IReadOnlyList<StreamsChartsHistoryGroup> BuildStreamsChartsHistory(StreamsChartsAnalytics? analytics)
        {
            if (analytics is null)
                return Array.Empty<StreamsChartsHistoryGroup>();

            // Groups are added only when non-empty, in the fixed order hours watched, average
            // viewers, peak viewers. If all three are empty, HasStreamsChartsHistory is false even
            // though the StreamsCharts part was present.
            var groups = new List<StreamsChartsHistoryGroup>();

            var hoursWatched = BuildNumericHistory(analytics.HoursWatchedHistory, "hours");
            if (hoursWatched.Count > 0)
                groups.Add(new StreamsChartsHistoryGroup("Hours watched", hoursWatched));

            var avgViewers = BuildNumericHistory(analytics.AverageViewersHistory, "viewers");
            if (avgViewers.Count > 0)
                groups.Add(new StreamsChartsHistoryGroup("Avg viewers", avgViewers));

            var peakViewers = BuildNumericHistory(analytics.PeakViewersHistory, "viewers");
            if (peakViewers.Count > 0)
                groups.Add(new StreamsChartsHistoryGroup("Peak viewers", peakViewers));

            return groups;
        }

        private static IReadOnlyList<HistoryPointItem> BuildNumericHistory(
            IEnumerable<NumericHistoryPoint>? points,
            string suffix)
        {
            if (points is null)
                return Array.Empty<HistoryPointItem>();

            // Uses the same latest-15 rule as the follower history, with values passed through
            // FormatDecimal. Under en-US, 1234.6 with "hours" shows "1,235 hours" and 7.24 with
            // "viewers" shows "7.2 viewers".
            return points
                .OrderByDescending(p => p.Date)
                .Take(15)
                .Select(p => new HistoryPointItem(
                    FormatDate(p.Date),
                    FormatDecimal(p.Value, suffix)))
                .ToList();
        }

        private static IReadOnlyList<string> BuildErrorsList(
            IEnumerable<AnalyticsError>? errors,
            string aggregatorError)
        {
            // The aggregator-level failure is added first, so it leads the list.
            var messages = new List<string>();

            if (!string.IsNullOrWhiteSpace(aggregatorError))
                messages.Add("Aggregator: " + aggregatorError);

            if (errors is not null)
            {
                foreach (var error in errors)
                {
                    // Null entries and entries with a blank message are dropped. A non-blank
                    // source prefixes its message as "Source: Message", and entries without a
                    // source show the bare message.
                    if (error is null || string.IsNullOrWhiteSpace(error.Message)) continue;
                    var prefix = string.IsNullOrWhiteSpace(error.Source) ? error.Message : error.Source + ": " + error.Message;
                    messages.Add(prefix);
                }
            }

            return messages;
        }

        // ── Formatters ─────────────────────────────────────────────────────────

        private static string FormatNumber(int? value) =>
            value?.ToString("N0", CultureInfo.CurrentCulture) ?? "-";

        /// <summary>
        /// Rounds to a whole number with the current culture's group separators, e.g. 1234.6 gives
        /// "1,235" under en-US. Null gives the "-" placeholder that HasSullyGnomeSummary checks
        /// for.
        /// </summary>
        private static string FormatNumber(double? value) =>
            value?.ToString("N0", CultureInfo.CurrentCulture) ?? "-";

        private static string FormatDecimal(double? value, string suffix = "")
        {
            if (value is null)
                return "-";

            // Values of 10 and above drop the decimal, so 12.34 gives "12" while 3.46 gives "3.5".
            // A non-blank suffix is appended after a space, as in "3.5 h".
            var format = value.Value >= 10 ? "N0" : "N1";
            var text = value.Value.ToString(format, CultureInfo.CurrentCulture);
            return string.IsNullOrWhiteSpace(suffix) ? text : text + " " + suffix;
        }

        private static string FormatDuration(double? minutes)
        {
            // Zero and negative durations are treated like a missing value and show "-".
            if (minutes is null or <= 0)
                return "-";

            var ts = TimeSpan.FromMinutes(minutes.Value);
            // Hours are truncated from TotalHours and leftover seconds are dropped: 135 minutes
            // gives "2h 15m", 45 gives "45m", and 59.9 gives "59m". TotalHours is not wrapped into
            // days, so 1500 minutes shows "25h 0m".
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes}m" : $"{ts.Minutes}m";
        }

        /// <summary>
        /// Integer minutes reuse the double overload, so the null and non-positive rules are
        /// identical for both types.
        /// </summary>
        private static string FormatDuration(int? minutes) =>
            FormatDuration(minutes.HasValue ? (double?)minutes.Value : null);

        /// <summary>
        /// The value is converted to local time before formatting, so the clock time shown depends
        /// on the machine's time zone.
        /// </summary>
        private static string FormatDateTime(DateTimeOffset? value) =>
            value?.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture) ?? "-";

        private static string FormatDate(DateTime? value) =>
            value?.ToString("MMM d", CultureInfo.CurrentCulture) ?? "-";
    }

    public sealed record AnalyticsMetric(string Label, string Value);
    /// <summary>
    /// These row types hold only pre-formatted strings, so no number or date formatting is left for
    /// the view.
    /// </summary>
    public sealed record RecentStreamItem(string StartedAt, string Duration, string AverageViewers, string PeakViewers, string Game);
    public sealed record GameBreakdownItem(string Game, string HoursStreamed, string AverageViewers);
}
