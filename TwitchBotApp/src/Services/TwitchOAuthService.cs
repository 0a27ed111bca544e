using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Browser sign-in with Twitch (implicit grant: the access token comes back to the local redirect
/// page; there is no client secret and no refresh token). A small page at the redirect address
/// hands the token from the URL fragment back to the local listener.
/// </summary>
public sealed class TwitchOAuthService(TwitchSettings settings)
{
    private const string AuthorizeUrl = "https://id.twitch.tv/oauth2/authorize";
    private const string ValidateUrl = "https://id.twitch.tv/oauth2/validate";
    private static readonly HttpClient ValidateClient = new();

    /// <summary>
    /// Browsers never send the URL fragment to the server, so this page re-sends the fragment, plus
    /// any query string, as the query of a relative "token" request to the same listener.
    /// </summary>
    private const string RedirectPage = """
        <!doctype html><html><body><p id="m">Finishing sign-in…</p><script>
        fetch('token?' + location.hash.substring(1) + (location.search ? '&' + location.search.substring(1) : ''))
          .then(() => document.getElementById('m').textContent = 'You can close this window and return to the app.');
        </script></body></html>
        """;

    /// <summary>
    /// <paramref name="forceVerify"/> makes Twitch show its consent screen even when the app is
    /// already authorised; without it a signed-in user is sent straight back (silent renewal).
    /// </summary>
    public async Task<TwitchAuthResult> ConnectAsync(bool forceVerify, CancellationToken cancellationToken)
    {
        settings.Validate();
        // 16 random bytes give 32 hex characters. The callback is accepted only if it echoes this
        // value back.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var authorize = $"{AuthorizeUrl}?response_type=token&client_id={Uri.EscapeDataString(settings.ClientId)}"
            + $"&redirect_uri={Uri.EscapeDataString(settings.RedirectUri)}"
            + $"&scope={Uri.EscapeDataString(string.Join(' ', settings.Scopes))}"
            + $"&state={state}&force_verify={(forceVerify ? "true" : "false")}";

        using var listener = new HttpListener();
        // HttpListener accepts a prefix only if it ends in '/', so RedirectUri must be in that
        // form.
        listener.Prefixes.Add(settings.RedirectUri);
        listener.Start();
        // Stopping the listener makes GetContextAsync throw. The catch below turns that into an
        // OperationCanceledException.
        using var stop = cancellationToken.Register(listener.Stop);
        // The listener is already started at this point, so the browser's redirect cannot arrive
        // before anything is listening.
        Process.Start(new ProcessStartInfo(authorize) { UseShellExecute = true });

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? string.Empty);
            var isTokenCall = context.Request.Url?.AbsolutePath.EndsWith("/token", StringComparison.Ordinal) == true;
            // Every request gets an answer so the browser never hangs. Any path that does not end
            // in /token, including stray ones, gets the redirect page.
            await RespondAsync(context.Response, isTokenCall ? "ok" : RedirectPage).ConfigureAwait(false);
            if (!isTokenCall)
                continue;

            // A callback with a missing or different state is skipped, and the loop keeps waiting.
            if (query["state"] != state)
                continue; // not the answer to this sign-in
            if (!string.IsNullOrEmpty(query["error"]))
                throw new InvalidOperationException($"Twitch sign-in failed: {query["error_description"] ?? query["error"]}");

            var accessToken = query["access_token"];
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new InvalidOperationException("Twitch sign-in returned no access token.");

            var validated = await ValidateAsync(accessToken, cancellationToken).ConfigureAwait(false);
            // Scopes are taken from the validate response first, then from the scope returned in
            // the callback, then from the configured list.
            var scopes = validated.Scopes is { Length: > 0 } ? validated.Scopes
                : query["scope"]?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } returned ? returned
                : settings.Scopes;
            return new TwitchAuthResult
            {
                AccessToken = accessToken,
                RefreshToken = string.Empty,
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(validated.Expires_In),
                Scopes = scopes
            };
        }
    }

    private static async Task<TokenInfo> ValidateAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ValidateUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", accessToken);
        using var response = await ValidateClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Twitch rejected the new token ({(int)response.StatusCode}).");
        return await response.Content.ReadFromJsonAsync<TokenInfo>(
                   new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken).ConfigureAwait(false)
               ?? new TokenInfo();
    }

    private static async Task RespondAsync(HttpListenerResponse response, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        // Close ends the response and sends it. Without it the browser keeps waiting.
        response.Close();
    }
}
