using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Services;

/// <summary>
/// An app access token (client-credentials grant) for Helix calls that need no user, such as clip
/// look-ups. The token is cached until shortly before it expires; without a client secret, or when
/// Twitch refuses, the result is null and the reason is logged.
/// </summary>
public sealed class TwitchAppAccessTokenProvider(
    HttpClient httpClient,
    string clientId,
    ITwitchClientSecretProvider secretProvider,
    Action<string> log)
{
    private readonly SemaphoreSlim _sync = new(1, 1);
    private string? _token;
    private DateTimeOffset _expiresAt;

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        await _sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_token is not null && DateTimeOffset.UtcNow < _expiresAt)
                return _token;

            if (!secretProvider.TryGetClientSecret(out var secret))
            {
                log("App access token unavailable: no Twitch client secret is configured.");
                return null;
            }

            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["client_secret"] = secret,
                ["grant_type"] = "client_credentials"
            });
            using var response = await httpClient.PostAsync("https://id.twitch.tv/oauth2/token", content, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                log($"App access token request failed ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)}");
                return null;
            }

            var token = await response.Content.ReadFromJsonAsync<TokenResponse>(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token?.AccessToken))
                return null;

            _token = token.AccessToken;
            // Renew a minute early so a request never goes out with a token about to lapse.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, token.ExpiresIn - 60));
            return _token;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log($"App access token request failed: {ex.Message}");
            return null;
        }
        finally
        {
            _sync.Release();
        }
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
