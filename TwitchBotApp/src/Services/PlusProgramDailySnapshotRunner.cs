/*
 * Takes one daily snapshot of subscriber tier counts when the active profile has daily auto-run
 * enabled. RunAsync reads the active profile's settings, checks the token against Twitch's
 * validate endpoint and its subscription-read scope, then fetches tier counts. It upserts the
 * counts into the profile's snapshot file, keyed by broadcaster and UTC date. It then sums points
 * over the last 90 stored days and writes that total and the latest snapshot back into the
 * profile's settings. Any exception ends the run with a diagnostics log entry.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using TwitchBotApp.Models;
using TwitchBotApp.Utilities;

namespace TwitchBotApp.Services;

/// <summary>
/// Runs a PlusProgram Points snapshot when auto-daily Points tracking is enabled.
/// Fetches current subscriber tier counts from Twitch and stores in snapshot storage.
/// Independent of the UI — failures are logged and swallowed so they never block the app.
/// </summary>
public static class PlusProgramDailySnapshotRunner
{
    /// <summary>
    /// Passed as the client id on the subscription tier request; the validate call does not use it.
    /// </summary>
    private const string TwitchAppClientId = "YOUR_TWITCH_CLIENT_ID";

    public static async Task RunAsync()
    {
        try
        {
            // Load active profile
            var profileStorage = new ProfileStorageService();
            var profiles = profileStorage.Load();
            // A blank active id falls back to "default", so the settings and snapshots files of
            // the default profile are used.
            var activeProfileId = string.IsNullOrWhiteSpace(profiles.ActiveProfileId)
                ? "default"
                : profiles.ActiveProfileId;

            // Load features / PlusProgram config
            var featuresStorage = new TwitchFeaturesStorage();
            featuresStorage.UseProfile(activeProfileId);
            var features = featuresStorage.Load();
            // A missing PlusProgram section gives fresh settings, which then fail the enabled
            // checks below unless their defaults say otherwise.
            var plus = features.PlusProgram ?? new PlusProgramSettings();

            // Only run if auto-daily is enabled and program is set to Points
            if (!plus.AutoDailyRunEnabled || !plus.Enabled || plus.TrackingMode != PlusProgramTrackingMode.Daily)
                return;

            // Load auth — need a valid access token + broadcaster id
            var authStorage = new AuthStateStorageService();
            var auth = authStorage.Load();
            if (auth is null)
                return;

            using var httpClient = new HttpClient();
            // A rejected token makes EnsureSuccessStatusCode throw, which ends up in the catch
            // below, so nothing is stored.
            var tokenInfo = await ValidateTokenAsync(httpClient, auth.AccessToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(tokenInfo.User_Id))
                return;

            var broadcasterId = tokenInfo.User_Id;
            // The scope counts as granted if either the live validate response or the stored auth
            // state lists it, compared case-insensitively.
            var hasScope = tokenInfo.Scopes?.Contains("channel:read:subscriptions", StringComparer.OrdinalIgnoreCase) == true
                || auth.Scopes.Contains("channel:read:subscriptions", StringComparer.OrdinalIgnoreCase);

            if (!hasScope)
                return;

            // Fetch tier counts from Twitch
            var subsService = new TwitchSubscriptionsService(httpClient, TwitchDiagnosticsLog.Write);
            var tierSnapshot = await subsService
                .GetBroadcasterSubscriptionTierCountsAsync(auth.AccessToken, TwitchAppClientId, broadcasterId)
                .ConfigureAwait(false);

            // Store in snapshot storage
            var snapshotStorage = new PlusProgramSnapshotStorage();
            snapshotStorage.UseProfile(activeProfileId);
            // The date is taken in UTC, so running again on the same UTC day replaces that day's
            // record instead of adding a second one.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            var record = new PlusProgramDailySnapshot
            {
                BroadcasterId = broadcasterId,
                Date          = today,
                Snapshot      = tierSnapshot
            };
            snapshotStorage.Upsert(record);

            // Update PlusProgram last-run info
            var rolling90 = ComputeRollingPoints90Days(snapshotStorage, broadcasterId, today);
            // The settings are saved only after the snapshot upsert succeeded; if the rolling sum
            // throws, the snapshot is kept but these fields are left unchanged.
            plus.LastSnapshot      = tierSnapshot;
            plus.LastCalculatedAt  = DateTimeOffset.UtcNow;
            plus.Rolling3moPoints  = rolling90;
            features.PlusProgram   = plus;
            featuresStorage.Save(features);
        }
        catch (Exception ex)
        {
            TwitchDiagnosticsLog.Write($"PlusProgramDailySnapshotRunner failed: {ex}");
        }
    }

    /// <summary>
    /// Sums points for the broadcaster's stored days from todayUtc minus 89 through todayUtc
    /// inclusive, a 90-day window; if today is day 100, days 11 to 100 count and day 10 does not.
    /// Records dated after today are skipped too. Days with no record add nothing. A total past
    /// int.MaxValue throws OverflowException through checked, which RunAsync's catch logs.
    /// </summary>
    private static int ComputeRollingPoints90Days(PlusProgramSnapshotStorage storage, string broadcasterId, DateOnly todayUtc)
    {
        var cutoff = todayUtc.AddDays(-89); // inclusive, includes today = 90 days
        var snapshots = storage.LoadForBroadcaster(broadcasterId);
        var total = 0;
        foreach (var entry in snapshots)
        {
            if (entry.Date < cutoff || entry.Date > todayUtc) continue;
            total = checked(total + PlusProgramCalculator.CalculatePoints(entry.Snapshot));
        }
        return total;
    }

    /// <summary>
    /// Sends the token with the "OAuth" scheme to Twitch's validate endpoint and reads the JSON
    /// body. Case-insensitive matching lets lowercase JSON names bind to User_Id and Scopes. A null
    /// result becomes an empty TokenInfo, whose blank User_Id makes RunAsync stop.
    /// </summary>
    private static async Task<TokenInfo> ValidateTokenAsync(HttpClient httpClient, string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://id.twitch.tv/oauth2/validate");
        request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", accessToken);
        using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<TokenInfo>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new TokenInfo();
    }
}
