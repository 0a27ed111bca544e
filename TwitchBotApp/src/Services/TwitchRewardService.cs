using System.Text.Json;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Services;

/// <summary>
/// A channel-points reward as Helix returns it.
/// </summary>
public sealed class TwitchCustomReward
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("prompt")]
    public string? Prompt { get; set; }

    [JsonPropertyName("cost")]
    public int Cost { get; set; }

    [JsonPropertyName("is_enabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("is_paused")]
    public bool IsPaused { get; set; }

    [JsonPropertyName("is_in_stock")]
    public bool IsInStock { get; set; }

    [JsonPropertyName("background_color")]
    public string? BackgroundColor { get; set; }

    [JsonPropertyName("image")]
    public TwitchRewardImage? Image { get; set; }

    [JsonPropertyName("default_image")]
    public TwitchRewardImage? DefaultImage { get; set; }

    [JsonPropertyName("global_cooldown_setting")]
    public TwitchRewardGlobalCooldown? GlobalCooldown { get; set; }
}

public sealed class TwitchRewardImage
{
    [JsonPropertyName("url_1x")]
    public string? Url1x { get; set; }

    [JsonPropertyName("url_2x")]
    public string? Url2x { get; set; }

    [JsonPropertyName("url_4x")]
    public string? Url4x { get; set; }
}

public sealed class TwitchRewardGlobalCooldown
{
    [JsonPropertyName("is_enabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("global_cooldown_seconds")]
    public int GlobalCooldownSeconds { get; set; }
}

/// <summary>
/// A new reward; null values are left out of the request.
/// </summary>
public sealed class CreateRewardRequest
{
    public string Title { get; set; } = string.Empty;
    public int Cost { get; set; }
    public string? Prompt { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsPaused { get; set; }
    public bool? IsUserInputRequired { get; set; }
    public bool? ShouldRedemptionsSkipRequestQueue { get; set; }
    public int? GlobalCooldownSeconds { get; set; }
    public string? BackgroundColor { get; set; }
}

/// <summary>
/// A partial update: only the values that are set are sent.
/// </summary>
public sealed class UpdateRewardRequest
{
    public string? Title { get; set; }
    public bool? IsEnabled { get; set; }
    public bool? IsPaused { get; set; }
    public int? GlobalCooldownSeconds { get; set; }
    public bool? IsGlobalCooldownEnabled { get; set; }
    public int? Cost { get; set; }
    public string? BackgroundColor { get; set; }
}

/// <summary>
/// Helix channel-points custom rewards and redemption status. Failures throw with the Helix status
/// and error body in the message.
/// </summary>
public sealed class TwitchRewardService(HttpClient? httpClient = null)
{
    /// <summary>
    /// If no client is passed in, this instance creates its own.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();

    public async Task<IReadOnlyList<TwitchCustomReward>> GetRewardsAsync(string accessToken, string clientId, string broadcasterId, bool onlyManageable = false)
    {
        var json = await HelixRequest.SendAsync(_httpClient, HttpMethod.Get,
            $"/channel_points/custom_rewards?broadcaster_id={HelixRequest.Escape(broadcasterId)}&only_manageable_rewards={(onlyManageable ? "true" : "false")}",
            accessToken, clientId).ConfigureAwait(false);
        return ParseRewards(json);
    }

    public async Task<TwitchCustomReward?> CreateRewardAsync(CreateRewardRequest request, string accessToken, string clientId, string broadcasterId)
    {
        // Title, cost and is_enabled are always sent. IsEnabled is true unless the caller clears
        // it.
        var body = new Dictionary<string, object?>
        {
            ["title"] = request.Title,
            ["cost"] = request.Cost,
            ["is_enabled"] = request.IsEnabled
        };
        AddIfSet(body, "prompt", request.Prompt);
        AddIfSet(body, "is_user_input_required", request.IsUserInputRequired);
        AddIfSet(body, "should_redemptions_skip_request_queue", request.ShouldRedemptionsSkipRequestQueue);
        AddIfSet(body, "background_color", request.BackgroundColor);
        // The enable flag is derived from the seconds. For example, 0 sends enabled false with 0
        // seconds, and 300 sends enabled true with 300 seconds. A null value sends neither field.
        if (request.GlobalCooldownSeconds is { } cooldown)
        {
            body["is_global_cooldown_enabled"] = cooldown > 0;
            body["global_cooldown_seconds"] = cooldown;
        }

        var json = await HelixRequest.SendAsync(_httpClient, HttpMethod.Post,
            $"/channel_points/custom_rewards?broadcaster_id={HelixRequest.Escape(broadcasterId)}",
            accessToken, clientId, body).ConfigureAwait(false);
        // If the response is blank or data is empty, the result is null.
        return ParseRewards(json).FirstOrDefault();
    }

    public async Task<TwitchCustomReward?> UpdateRewardAsync(string rewardId, UpdateRewardRequest request, string accessToken, string clientId, string broadcasterId)
    {
        // Only fields that are set are sent, so an all-null request sends an empty JSON object.
        var body = new Dictionary<string, object?>();
        AddIfSet(body, "title", request.Title);
        AddIfSet(body, "is_enabled", request.IsEnabled);
        AddIfSet(body, "is_paused", request.IsPaused);
        AddIfSet(body, "cost", request.Cost);
        AddIfSet(body, "background_color", request.BackgroundColor);
        // Unlike in create, the enable flag is not derived from the seconds. Callers that turn a
        // cooldown on must set both.
        AddIfSet(body, "is_global_cooldown_enabled", request.IsGlobalCooldownEnabled);
        AddIfSet(body, "global_cooldown_seconds", request.GlobalCooldownSeconds);

        var json = await HelixRequest.SendAsync(_httpClient, HttpMethod.Patch,
            $"/channel_points/custom_rewards?broadcaster_id={HelixRequest.Escape(broadcasterId)}&id={HelixRequest.Escape(rewardId)}",
            accessToken, clientId, body).ConfigureAwait(false);
        return ParseRewards(json).FirstOrDefault();
    }

    /// <summary>
    /// Marks a redemption FULFILLED or CANCELED (the latter refunds the points).
    /// </summary>
    public Task UpdateRedemptionStatusAsync(string rewardId, string redemptionId, string status, string accessToken, string clientId, string broadcasterId) =>
        HelixRequest.SendAsync(_httpClient, HttpMethod.Patch,
            $"/channel_points/custom_rewards/redemptions?broadcaster_id={HelixRequest.Escape(broadcasterId)}&reward_id={HelixRequest.Escape(rewardId)}&id={HelixRequest.Escape(redemptionId)}",
            accessToken, clientId, new { status });

    /// <summary>
    /// Only null is skipped. False and 0 are still sent, which lets an update clear a flag or set a
    /// zero.
    /// </summary>
    private static void AddIfSet(Dictionary<string, object?> body, string name, object? value)
    {
        if (value is not null)
            body[name] = value;
    }

    /// <summary>
    /// A blank response or missing data gives an empty list, never null.
    /// </summary>
    private static IReadOnlyList<TwitchCustomReward> ParseRewards(string json) =>
        string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<HelixData<TwitchCustomReward>>(json)?.Data ?? [];
}

