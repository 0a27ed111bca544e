namespace TwitchBotApp.Models;

/// <summary>
/// The Twitch application the bot signs in with: its client id, the local redirect the sign-in
/// returns to, and the scopes it asks for.
/// </summary>
public sealed class TwitchSettings
{
    public string ClientId { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
    public string[] Scopes { get; set; } = [];

    /// <summary>
    /// Throws when a sign-in could not even be attempted: no client id, a redirect that is not an
    /// absolute http://localhost URI ending in "/" (the local listener needs that), or no scopes.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ClientId))
            throw new InvalidOperationException("A Twitch client id is required.");
        if (!Uri.TryCreate(RedirectUri, UriKind.Absolute, out var redirect)
            || redirect.Scheme != Uri.UriSchemeHttp
            || !redirect.IsLoopback
            || !RedirectUri.EndsWith('/'))
            throw new InvalidOperationException($"The redirect URI '{RedirectUri}' must be an absolute http://localhost address ending in '/'.");
        if (Scopes is not { Length: > 0 })
            throw new InvalidOperationException("At least one Twitch scope is required.");
    }
}
