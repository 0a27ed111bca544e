/*
 * Wraps the Twitch Helix predictions endpoint so callers can create a two-outcome prediction,
 * fetch the current prediction as a small JSON string, and lock, cancel or resolve a prediction by
 * id. Every public call reads the access token and broadcaster id through the injected delegates
 * at call time, so these values are never cached between requests. Reads deserialize the Helix
 * reply into the private classes at the bottom, then re-serialize a trimmed shape of id, title,
 * status and outcome ids and titles. A non-success HTTP status throws InvalidOperationException
 * carrying the status code and response body, while a parse failure on a read yields null.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services;

/// <summary>Plugin implementation of ITwitchPredictionsService.</summary>
public sealed class PluginTwitchPredictionsService : ITwitchPredictionsService
{
	private readonly HttpClient _httpClient;
	private readonly string _clientId;
	/// <summary>
	/// Invoked on every request; a null or whitespace result makes the call throw "Twitch is not
	/// connected." before anything is sent.
	/// </summary>
	private readonly Func<string?> _getAccessToken;
	private readonly Func<string?> _getBroadcasterId;

	public PluginTwitchPredictionsService(
		HttpClient httpClient,
		string clientId,
		Func<string?> getAccessToken,
		Func<string?> getBroadcasterId)
	{
		_httpClient = httpClient;
		_clientId = clientId;
		_getAccessToken = getAccessToken;
		_getBroadcasterId = getBroadcasterId;
	}

	public async Task CreatePredictionAsync(string title, string option1, string option2, int predictionWindowSeconds, CancellationToken cancellationToken = default)
	{
		var (accessToken, broadcasterId) = GetAuthOrThrow();
		if (string.IsNullOrWhiteSpace(title))
			throw new InvalidOperationException("Prediction title is required.");
		// Keeps the window in 1..1800 seconds, so 0 becomes 1, 3600 becomes 1800, and 120 stays
		// 120.
		predictionWindowSeconds = Math.Clamp(predictionWindowSeconds, 1, 1800);
		// Anonymous member names are serialized exactly as written, which is why they use
		// snake_case; exactly two outcomes are always sent, and option1 and option2 are not
		// checked for blanks here.
		var body = new
		{
			broadcaster_id = broadcasterId,
			title = title,
			outcomes = new[] { new { title = option1 }, new { title = option2 } },
			prediction_window = predictionWindowSeconds
		};
		using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.twitch.tv/helix/predictions");
		// TryAddWithoutValidation adds the header without the typed-header format checks.
		request.Headers.TryAddWithoutValidation("Client-Id", _clientId);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
		using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			// The body is read only on failure so the exception message can carry Twitch's error
			// text.
			var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			throw new InvalidOperationException($"Twitch predictions failed ({(int)response.StatusCode}): {errorBody}");
		}
	}

	public async Task<string?> TryGetActivePredictionJsonAsync(CancellationToken cancellationToken = default)
	{
		var (accessToken, broadcasterId) = GetAuthOrThrow();
		// Asks for at most one prediction with ACTIVE status; the broadcaster id is escaped so
		// that any special characters cannot break the query string.
		var url = $"https://api.twitch.tv/helix/predictions?broadcaster_id={Uri.EscapeDataString(broadcasterId)}&first=1&status=ACTIVE";
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.TryAddWithoutValidation("Client-Id", _clientId);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
		// The body is read before the status check so the error message can include it.
		var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException($"Twitch predictions failed ({(int)response.StatusCode}): {json}");
		// The HTTP failure above is outside this try and still throws; only deserialization or
		// mapping errors are swallowed into a null result.
		try
		{
			var parsed = JsonSerializer.Deserialize<PredictionsResponse>(json, JsonOptions);
			// A missing or empty data array yields null here, so "no active prediction" and
			// "malformed data" both end as a null return.
			var first = parsed?.Data is { Length: > 0 } ? parsed.Data[0] : null;
			if (first == null || string.IsNullOrWhiteSpace(first.Id)) return null;
			// Status is written as the literal "ACTIVE" rather than copied from the response; a
			// reply with one outcome {id "a", title "Yes"} maps to outcomes
			// [{"id":"a","title":"Yes"}].
			return JsonSerializer.Serialize(new
			{
				id = first.Id ?? string.Empty,
				title = first.Title ?? string.Empty,
				status = "ACTIVE",
				outcomes = (first.Outcomes ?? Array.Empty<Outcome>()).Select(o => new
				{
					id = o.Id ?? string.Empty,
					title = o.Title ?? string.Empty
				})
			});
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Same flow as the active lookup, but it filters on LOCKED and labels the result "LOCKED".
	/// </summary>
	public async Task<string?> TryGetLockedPredictionJsonAsync(CancellationToken cancellationToken = default)
	{
		var (accessToken, broadcasterId) = GetAuthOrThrow();
		var url = $"https://api.twitch.tv/helix/predictions?broadcaster_id={Uri.EscapeDataString(broadcasterId)}&first=1&status=LOCKED";
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.TryAddWithoutValidation("Client-Id", _clientId);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
		var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException($"Twitch predictions failed ({(int)response.StatusCode}): {json}");
		try
		{
			var parsed = JsonSerializer.Deserialize<PredictionsResponse>(json, JsonOptions);
			var first = parsed?.Data is { Length: > 0 } ? parsed.Data[0] : null;
			if (first == null || string.IsNullOrWhiteSpace(first.Id)) return null;
			return JsonSerializer.Serialize(new
			{
				id = first.Id ?? string.Empty,
				title = first.Title ?? string.Empty,
				status = "LOCKED",
				outcomes = (first.Outcomes ?? Array.Empty<Outcome>()).Select(o => new
				{
					id = o.Id ?? string.Empty,
					title = o.Title ?? string.Empty
				})
			});
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Runs up to three sequential requests: active, then locked, then an unfiltered list. Any of
	/// them can throw on missing auth or an HTTP error, which stops the fallback chain.
	/// </summary>
	public async Task<string?> TryGetLatestUnresolvedPredictionJsonAsync(CancellationToken cancellationToken = default)
	{
		// Prefer active/locked, then fall back to the latest unresolved prediction.
		var active = await TryGetActivePredictionJsonAsync(cancellationToken).ConfigureAwait(false);
		if (!string.IsNullOrWhiteSpace(active))
			return active;
		var locked = await TryGetLockedPredictionJsonAsync(cancellationToken).ConfigureAwait(false);
		if (!string.IsNullOrWhiteSpace(locked))
			return locked;

		var (accessToken, broadcasterId) = GetAuthOrThrow();
		// No status filter is used here, and up to five predictions are requested.
		var url = $"https://api.twitch.tv/helix/predictions?broadcaster_id={Uri.EscapeDataString(broadcasterId)}&first=5";
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.TryAddWithoutValidation("Client-Id", _clientId);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
		var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException($"Twitch predictions failed ({(int)response.StatusCode}): {json}");
		try
		{
			var parsed = JsonSerializer.Deserialize<PredictionsResponse>(json, JsonOptions);
			// Picks the first entry in response order that has an id and is neither RESOLVED nor
			// CANCELED, compared case-insensitively; for entries [RESOLVED, CANCELED, LOCKED] it
			// returns the third.
			var first = parsed?.Data?.FirstOrDefault(p =>
				p != null &&
				!string.IsNullOrWhiteSpace(p.Id) &&
				!string.Equals(p.Status, "RESOLVED", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(p.Status, "CANCELED", StringComparison.OrdinalIgnoreCase));
			if (first == null)
				return null;
			// Unlike the two lookups above, status is copied from the response, and it becomes an
			// empty string when it is absent.
			return JsonSerializer.Serialize(new
			{
				id = first.Id ?? string.Empty,
				title = first.Title ?? string.Empty,
				status = first.Status ?? string.Empty,
				outcomes = (first.Outcomes ?? Array.Empty<Outcome>()).Select(o => new
				{
					id = o.Id ?? string.Empty,
					title = o.Title ?? string.Empty
				})
			});
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// The id is checked before auth, so a blank id throws even when Twitch is not connected.
	/// </summary>
	public async Task LockPredictionAsync(string predictionId, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(predictionId))
			throw new InvalidOperationException("Prediction id is required.");
		var (accessToken, broadcasterId) = GetAuthOrThrow();
		var body = new { broadcaster_id = broadcasterId, id = predictionId, status = "LOCKED" };
		await PatchPredictionAsync(accessToken, body, cancellationToken).ConfigureAwait(false);
	}

	public async Task CancelPredictionAsync(string predictionId, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(predictionId))
			throw new InvalidOperationException("Prediction id is required.");
		var (accessToken, broadcasterId) = GetAuthOrThrow();
		var body = new { broadcaster_id = broadcasterId, id = predictionId, status = "CANCELED" };
		await PatchPredictionAsync(accessToken, body, cancellationToken).ConfigureAwait(false);
	}

	public async Task ResolvePredictionAsync(string predictionId, string winningOutcomeId, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(predictionId))
			throw new InvalidOperationException("Prediction id is required.");
		if (string.IsNullOrWhiteSpace(winningOutcomeId))
			throw new InvalidOperationException("Winning outcome id is required.");
		var (accessToken, broadcasterId) = GetAuthOrThrow();
		// Same PATCH as lock and cancel, with the winning outcome id added to the body.
		var body = new { broadcaster_id = broadcasterId, id = predictionId, status = "RESOLVED", winning_outcome_id = winningOutcomeId };
		await PatchPredictionAsync(accessToken, body, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The token is checked before the broadcaster id, so when both are missing the caller sees
	/// "Twitch is not connected."
	/// </summary>
	private (string accessToken, string broadcasterId) GetAuthOrThrow()
	{
		var accessToken = _getAccessToken();
		if (string.IsNullOrWhiteSpace(accessToken))
			throw new InvalidOperationException("Twitch is not connected.");
		var broadcasterId = _getBroadcasterId();
		if (string.IsNullOrWhiteSpace(broadcasterId))
			throw new InvalidOperationException("Broadcaster id is unavailable.");
		return (accessToken, broadcasterId);
	}

	/// <summary>
	/// The payload is typed as object, and System.Text.Json serializes it by its runtime anonymous
	/// type, so every field the caller built is sent.
	/// </summary>
	private async Task PatchPredictionAsync(string accessToken, object payload, CancellationToken cancellationToken)
	{
		using var request = new HttpRequestMessage(HttpMethod.Patch, "https://api.twitch.tv/helix/predictions");
		request.Headers.TryAddWithoutValidation("Client-Id", _clientId);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
		using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			throw new InvalidOperationException($"Twitch predictions failed ({(int)response.StatusCode}): {body}");
		}
	}

	/// <summary>
	/// Case-insensitive matching lets the lowercase Helix keys such as data, id and title bind to
	/// these PascalCase properties.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// These classes hold only the fields that are read; other JSON properties are ignored during
	/// deserialization.
	/// </summary>
	private sealed class PredictionsResponse
	{
		public Prediction[]? Data { get; set; }
	}

	private sealed class Prediction
	{
		public string? Id { get; set; }
		public string? Title { get; set; }
		public string? Status { get; set; }
		public Outcome[]? Outcomes { get; set; }
	}

	private sealed class Outcome
	{
		public string? Id { get; set; }
		public string? Title { get; set; }
	}
}
