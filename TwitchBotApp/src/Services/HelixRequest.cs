using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Services;

/// <summary>
/// One authenticated call to the Twitch Helix API (Client-Id and Bearer headers, JSON body).
/// A non-success answer throws with the status code and Helix's raw error body in the message.
/// </summary>
internal static class HelixRequest
{
    public const string BaseUrl = "https://api.twitch.tv/helix";

    public static async Task<string> SendAsync(
        HttpClient httpClient,
        HttpMethod method,
        string pathAndQuery,
        string accessToken,
        string clientId,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + pathAndQuery);
        request.Headers.TryAddWithoutValidation("Client-Id", clientId);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Twitch request {method} {pathAndQuery.Split('?')[0]} failed ({(int)response.StatusCode}): {json}");
        return json;
    }

    public static string Escape(string value) => Uri.EscapeDataString(value);
}

/// <summary>
/// The "data" array every Helix answer wraps its results in.
/// </summary>
internal sealed class HelixData<T>
{
    [JsonPropertyName("data")]
    public List<T>? Data { get; set; }

    [JsonPropertyName("pagination")]
    public HelixPagination? Pagination { get; set; }
}

internal sealed class HelixPagination
{
    [JsonPropertyName("cursor")]
    public string? Cursor { get; set; }
}
