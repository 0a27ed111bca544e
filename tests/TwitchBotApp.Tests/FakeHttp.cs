using System.Net;
using System.Text;

namespace TwitchBotApp.Tests;

/// <summary>
/// Answers each request from a route function and records what was sent (method, URL, headers,
/// body), so a test can check the request as Twitch would receive it.
/// </summary>
public sealed class FakeHttp(Func<HttpRequestMessage, string, (HttpStatusCode Status, string Body)> route) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    /// <summary>Headers added to every answer, as Helix adds its rate-limit headers.</summary>
    public Dictionary<string, string> ResponseHeaders { get; } = [];

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        var (status, answer) = route(request, body);
        var response = new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
        foreach (var (name, value) in ResponseHeaders)
            response.Headers.TryAddWithoutValidation(name, value);
        return response;
    }

    public static string Header(HttpRequestMessage request, string name) =>
        request.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : string.Empty;
}
