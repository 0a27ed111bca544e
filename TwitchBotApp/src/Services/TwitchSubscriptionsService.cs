using System.Text.Json;
using System.Text.Json.Serialization;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Counts the broadcaster's subscribers per tier from Helix GET /subscriptions (all pages).
/// Helix does not mark Prime subscriptions, so Prime stays 0.
/// </summary>
public sealed class TwitchSubscriptionsService(HttpClient httpClient, Action<string> log)
{
    public async Task<PlusProgramTierSnapshot> GetBroadcasterSubscriptionTierCountsAsync(
        string accessToken, string clientId, string broadcasterId, CancellationToken cancellationToken = default)
    {
        var snapshot = new PlusProgramTierSnapshot();
        string? cursor = null;
        do
        {
            // Each page holds up to 100 entries. The cursor from the previous page is escaped the
            // same way as the id.
            var query = $"/subscriptions?broadcaster_id={HelixRequest.Escape(broadcasterId)}&first=100"
                + (cursor is null ? string.Empty : $"&after={HelixRequest.Escape(cursor)}");
            var json = await HelixRequest.SendAsync(httpClient, HttpMethod.Get, query, accessToken, clientId, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var page = JsonSerializer.Deserialize<HelixData<Subscription>>(json);
            foreach (var sub in page?.Data ?? [])
            {
                switch (sub.Tier)
                {
                    case "3000": snapshot.Tier3++; break;
                    case "2000": snapshot.Tier2++; break;
                    // Any other tier value, including null or "1000", counts as Tier 1.
                    default: snapshot.Tier1++; break;
                }
            }

            // An empty page ends the loop even if a cursor is still sent. A cursor that keeps
            // returning nothing therefore cannot loop forever.
            cursor = page?.Data is { Count: > 0 } ? page.Pagination?.Cursor : null;
        }
        while (!string.IsNullOrEmpty(cursor));

        log($"Subscriptions counted: T1={snapshot.Tier1} T2={snapshot.Tier2} T3={snapshot.Tier3}");
        return snapshot;
    }

    private sealed class Subscription
    {
        [JsonPropertyName("tier")]
        public string? Tier { get; set; }
    }
}
