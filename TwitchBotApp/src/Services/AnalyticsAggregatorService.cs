/*
 * Fetches a channel's recent stream history from the SullyGnome API and turns it into a response
 * with averaged insights. GetAnalyticsAsync normalises the channel name and window, then
 * FetchSullyGnomeAnalyticsAsync resolves the channel's numeric id through a search call before
 * requesting a calendar summary for the date range from GetDateRange. An exception from that fetch
 * is recorded as an AnalyticsError instead of propagating, so the caller still gets a response.
 * ComputeInsights averages stream length and peak viewers over the newest streams, and the
 * TwitchTracker summary passed in is copied into the response as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Pulls channel analytics from SullyGnome and computes summary insights from them.
/// </summary>
public sealed class AnalyticsAggregatorService
{
    private readonly AnalyticsAggregatorSettings _settings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Web defaults match JSON property names case-insensitively, so the API's field names bind to
    /// the PascalCase properties of the private entry classes below.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    public AnalyticsAggregatorService(AnalyticsAggregatorSettings settings, HttpClient? httpClient = null)
    {
        // A null settings object falls back to defaults instead of failing later on property
        // access.
        _settings = settings ?? new AnalyticsAggregatorSettings();
        _httpClient = httpClient ?? new HttpClient();
        // The User-Agent header is added to whichever client ends up in use, including one passed
        // in by the caller.
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("DalbeRio", "1.0"));
    }

    public bool IsEnabled => _settings.IsEnabled;

    public async Task<AnalyticsAggregatorResponse?> GetAnalyticsAsync(
        string channelName,
        TwitchTrackerChannelSummary? twitchTrackerSummary = null,
        CancellationToken cancellationToken = default)
    {
        // A disabled service or blank channel returns null rather than a response object, so
        // callers can tell that no lookup was attempted.
        if (!IsEnabled || string.IsNullOrWhiteSpace(channelName))
        {
            return null;
        }

        var normalized = channelName.Trim();
        // A zero or negative window becomes 30 days; for example WindowDays = -5 gives 30, while 7
        // stays 7.
        var windowDays = _settings.WindowDays <= 0 ? 30 : _settings.WindowDays;

        var response = new AnalyticsAggregatorResponse
        {
            Channel = normalized,
            WindowDays = windowDays,
            TwitchTrackerSummary = twitchTrackerSummary
        };

        var errors = new List<AnalyticsError>();

        try
        {
            // On failure SullyGnome stays null and ComputeInsights still runs, so the response
            // carries the error message next to whatever else is set.
            response.SullyGnome = await FetchSullyGnomeAnalyticsAsync(normalized, windowDays, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(new AnalyticsError
            {
                Source = "SullyGnome",
                Message = ex.Message
            });
        }

        // Computed is null when no average could be derived.
        response.Computed = ComputeInsights(twitchTrackerSummary, response.SullyGnome);
        response.Errors = errors;

        return response;
    }

    private async Task<SullyGnomeAnalytics?> FetchSullyGnomeAnalyticsAsync(
        string channelName,
        int windowDays,
        CancellationToken cancellationToken)
    {
        var channelId = await GetSullyChannelIdAsync(channelName, cancellationToken).ConfigureAwait(false);
        // An unresolved id is turned into an exception so GetAnalyticsAsync reports it through the
        // same error path as HTTP failures.
        if (channelId == null)
        {
            throw new InvalidOperationException("Channel not found on SullyGnome.");
        }

        var (startDate, endDate) = GetDateRange(windowDays);
        var url = $"https://sullygnome.com/api/data/channel/getchannelcalendarsummarydata/{startDate}/{endDate}/{channelId}/0/0";
        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A non-success status throws, and the message ends up in the response's Errors list.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var raw = await JsonSerializer.DeserializeAsync<List<SullyGnomeCalendarEntry>>(stream, _serializerOptions, cancellationToken).ConfigureAwait(false);

        // An empty or null body yields null analytics without an error entry.
        if (raw == null || raw.Count == 0)
        {
            return null;
        }

        // Entries with zero stream minutes are dropped, and the rest are sorted newest first by
        // StartUtc, which holds Unix milliseconds.
        var streams = raw
            .Where(e => e.StreamMinutes > 0)
            .OrderByDescending(e => e.StartUtc)
            .Select(e => new SullyGnomeStream
            {
                StartedAt = DateTimeOffset.FromUnixTimeMilliseconds(e.StartUtc),
                DurationMinutes = e.StreamMinutes,
                AverageViewers = e.AvgViewers,
                PeakViewers = e.MaxViewers,
                Game = string.Empty
            })
            .ToList();

        // StreamsLast30Days counts every stream in the window, while RecentStreams keeps only the
        // 15 newest, so ComputeInsights averages over at most 15 streams.
        return new SullyGnomeAnalytics
        {
            StreamsLast30Days = streams.Count,
            RecentStreams = streams.Take(15).ToList(),
            GamesLast30Days = new List<SullyGnomeGame>(),
            UniqueViewersEstimate = null
        };
    }
    
    /// <summary>
    /// Returns the channel id as a string for the calendar URL, or null when the search returns
    /// nothing or the chosen result has no Value.
    /// </summary>
    private async Task<string?> GetSullyChannelIdAsync(string channelName, CancellationToken cancellationToken)
    {
        var url = $"https://sullygnome.com/api/standardsearch/{Uri.EscapeDataString(channelName)}";
        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var results = await JsonSerializer.DeserializeAsync<List<SullyGnomeSearchResult>>(stream, _serializerOptions, cancellationToken).ConfigureAwait(false);
        
        // Find exact match
        var match = results?.FirstOrDefault(r => string.Equals(r.DisplayText, channelName, StringComparison.OrdinalIgnoreCase))
            ?? results?.FirstOrDefault();
        // An exact case-insensitive DisplayText match is preferred, and the first search result is
        // used otherwise.
        return match?.Value?.ToString(CultureInfo.InvariantCulture);
    }

    private static string ComputeDateString(DateTime date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds an inclusive range of windowDays calendar days ending today in UTC; for windowDays =
    /// 30 the start is today minus 29 days, and for 1 or less the start equals the end.
    /// </summary>
    private static (string Start, string End) GetDateRange(int windowDays)
    {
        var endDate = DateTime.UtcNow.Date;
        var startDate = endDate.AddDays(-Math.Max(1, windowDays) + 1);
        return (ComputeDateString(startDate), ComputeDateString(endDate));
    }

    private static ComputedAnalytics? ComputeInsights(
        TwitchTrackerChannelSummary? twitchTracker,
        SullyGnomeAnalytics? sully)
    {
        var computed = new ComputedAnalytics();
        var hasData = false;

        // Averages are rounded to one decimal; for example durations 120, 90 and 95 minutes
        // average 101.67, stored as 101.7.
        if (sully?.RecentStreams?.Count > 0)
        {
            var durations = sully.RecentStreams
                .Where(s => s.DurationMinutes is > 0)
                .Select(s => (double)s.DurationMinutes!.Value)
                .ToList();

            if (durations.Count > 0)
            {
                computed.AverageStreamLengthMinutes = Math.Round(durations.Average(), 1);
                hasData = true;
            }

            // Peaks of zero still count, unlike durations, which must be positive.
            var peaks = sully.RecentStreams
                .Where(s => s.PeakViewers.HasValue)
                .Select(s => (double)s.PeakViewers!.Value)
                .ToList();

            if (peaks.Count > 0)
            {
                computed.AveragePeakViewersLast30Days = Math.Round(peaks.Average(), 1);
                hasData = true;
            }
        }

        // Returns null when neither average could be computed, rather than an object with empty
        // fields.
        return hasData ? computed : null;
    }

    /// <summary>
    /// Mirrors one calendar summary entry from the API; StartUtc and EndUtc are Unix milliseconds.
    /// </summary>
    private sealed class SullyGnomeCalendarEntry
    {
        public long StartUtc { get; set; }
        public long EndUtc { get; set; }
        public int MaxViewers { get; set; }
        public int AvgViewers { get; set; }
        public int StreamMinutes { get; set; }
        public int FollowersGained { get; set; }
    }

    /// <summary>
    /// Value is the channel's numeric id used in the calendar URL.
    /// </summary>
    private sealed class SullyGnomeSearchResult
    {
        public long? Value { get; set; }
        public string DisplayText { get; set; } = string.Empty;
    }
}
