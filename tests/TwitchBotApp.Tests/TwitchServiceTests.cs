using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Tests;

public class TwitchServiceTests
{
    /// <summary>
    /// Every Helix call must send the client id and the user token as a Bearer header.
    /// </summary>
    private static void AssertHelixHeaders(HttpRequestMessage request)
    {
        Assert.Equal("cid", FakeHttp.Header(request, "Client-Id"));
        Assert.Equal("Bearer tok", request.Headers.Authorization?.ToString());
    }

    [Fact]
    public async Task Rewards_are_listed_and_updated_with_only_the_changed_fields()
    {
        var http = new FakeHttp((req, _) => (HttpStatusCode.OK,
            """{"data":[{"id":"r1","title":"Hydrate","cost":100,"is_enabled":true,"image":{"url_2x":"https://img/2x.png"},"global_cooldown_setting":{"is_enabled":true,"global_cooldown_seconds":30}}]}"""));
        var service = new TwitchRewardService(http.Client());

        var rewards = await service.GetRewardsAsync("tok", "cid", "b1", onlyManageable: true);
        var reward = Assert.Single(rewards);
        Assert.Equal(("r1", "Hydrate", 100, true), (reward.Id, reward.Title, reward.Cost, reward.IsEnabled));
        Assert.Equal("https://img/2x.png", reward.Image!.Url2x);
        Assert.Equal(30, reward.GlobalCooldown!.GlobalCooldownSeconds);
        var get = http.Requests[0].Request;
        Assert.Equal(HttpMethod.Get, get.Method);
        Assert.Equal("https://api.twitch.tv/helix/channel_points/custom_rewards?broadcaster_id=b1&only_manageable_rewards=true", get.RequestUri!.ToString());
        AssertHelixHeaders(get);

        await service.UpdateRewardAsync("r1", new UpdateRewardRequest { IsEnabled = false, Cost = 150 }, "tok", "cid", "b1");
        var (patch, body) = http.Requests[1];
        Assert.Equal(HttpMethod.Patch, patch.Method);
        Assert.Equal("/helix/channel_points/custom_rewards", patch.RequestUri!.AbsolutePath);
        Assert.Equal("?broadcaster_id=b1&id=r1", patch.RequestUri.Query);
        // Only the fields that were set are serialized. Unset properties are left out entirely,
        // not sent as null.
        Assert.Equal("""{"is_enabled":false,"cost":150}""", body);

        await service.UpdateRedemptionStatusAsync("r1", "x9", "CANCELED", "tok", "cid", "b1");
        Assert.Equal("?broadcaster_id=b1&reward_id=r1&id=x9", http.Requests[2].Request.RequestUri!.Query);
        Assert.Equal("""{"status":"CANCELED"}""", http.Requests[2].Body);
    }

    [Fact]
    public async Task Reward_failure_carries_the_helix_status_and_body()
    {
        const string error = """{"error":"Forbidden","status":403,"message":"The client id does not match the client id the reward was created with"}""";
        var service = new TwitchRewardService(new FakeHttp((_, _) => (HttpStatusCode.Forbidden, error)).Client());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.CreateRewardAsync(new CreateRewardRequest { Title = "T", Cost = 5, GlobalCooldownSeconds = 0 }, "tok", "cid", "b1"));
        Assert.Contains("(403)", ex.Message);
        // The error message must carry both the status code and the raw Helix body.
        Assert.Contains("\"status\":403", ex.Message);
    }

    [Fact]
    public async Task Moderation_resolves_the_user_times_out_shouts_out_and_needs_configuring()
    {
        var http = new FakeHttp((req, _) => req.RequestUri!.AbsolutePath switch
        {
            "/helix/users" => (HttpStatusCode.OK, req.RequestUri.Query == "?login=spammer" ? """{"data":[{"id":"u42","login":"spammer"}]}""" : """{"data":[]}"""),
            "/helix/moderation/moderators" => (HttpStatusCode.OK, """{"data":[]}"""),
            "/helix/chat/shoutouts" => (HttpStatusCode.TooManyRequests, "{}"),
            _ => (HttpStatusCode.OK, "{}")
        });
        var service = new TwitchModerationService(http.Client());
        Assert.False(service.IsReady);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.BanAsync("spammer"));
        // A call before Configure must throw without sending any request.
        Assert.Empty(http.Requests);

        service.Configure("cid", "tok", "b1", "b1");
        await service.TimeoutAsync("@Spammer", 600);
        // Requests[0] is the /helix/users lookup, so the ban is the second call. The fake only
        // answers "?login=spammer", so "@Spammer" must lose the @ and be lowercased before the
        // lookup.
        var (post, body) = http.Requests[1];
        Assert.Equal(HttpMethod.Post, post.Method);
        Assert.Equal("https://api.twitch.tv/helix/moderation/bans?broadcaster_id=b1&moderator_id=b1", post.RequestUri!.ToString());
        Assert.Equal("""{"data":{"user_id":"u42","duration":600}}""", body);
        AssertHelixHeaders(post);

        // An empty moderators list means the user is not a moderator.
        Assert.False(await service.IsModeratorAsync("spammer"));
        // An empty users result must throw, and the message must name the login that was not
        // found.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddVipAsync("nobody"));
        Assert.Contains("nobody", missing.Message);

        // Ratelimit-Reset is the general Helix bucket, seconds away; the shoutout waits its own cooldown.
        http.ResponseHeaders["Ratelimit-Reset"] = DateTimeOffset.UtcNow.AddSeconds(5).ToUnixTimeSeconds().ToString();
        var shoutout = await service.SendShoutoutAsync("spammer");
        // The 429 reports a cooldown of two minutes, not the five seconds from Ratelimit-Reset,
        // because that header belongs to the general bucket and not to the shoutout.
        Assert.Equal((false, true, TimeSpan.FromMinutes(2)), (shoutout.Success, shoutout.IsCooldown, shoutout.RetryAfter));
    }

    [Fact]
    public async Task Stream_is_read_or_null_when_offline()
    {
        var live = true;
        var http = new FakeHttp((_, _) => (HttpStatusCode.OK, live
            ? """{"data":[{"id":"s1","title":"Hello","game_name":"Chess","viewer_count":1234,"started_at":"2026-12-01T18:00:00Z","language":"en"}]}"""
            : """{"data":[]}"""));
        var service = new TwitchStreamService(http.Client());
        var info = await service.GetStreamAsync("tok", "cid", "b1");
        Assert.Equal(("s1", "Chess", 1234), (info!.Id, info.GameName, info.ViewerCount));
        // started_at is read as UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 18, 0, 0, TimeSpan.Zero), info.StartedAt);
        Assert.Equal("?user_id=b1", http.Requests[0].Request.RequestUri!.Query);
        // The lambda captures live, so flipping it makes the same fake return an empty data array,
        // which means offline.
        live = false;
        Assert.Null(await service.GetStreamAsync("tok", "cid", "b1"));
    }

    [Fact]
    public async Task Channel_summary_is_read_from_twitchtracker_by_login()
    {
        var http = new FakeHttp((_, _) => (HttpStatusCode.OK, """{"rank":1200,"avg_viewers":35,"followers":12,"followers_total":900}"""));
        // The login is trimmed and lowercased before it goes into the path.
        var summary = await new TwitchTrackerService(http.Client()).GetChannelSummaryAsync(" SomeChannel ");
        Assert.Equal((1200, 35, 12, 900), (summary!.Rank, summary.AverageViewers, summary.FollowersGained, summary.FollowersTotal));
        Assert.Equal("https://twitchtracker.com/api/channels/summary/somechannel", http.Requests[0].Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task Subscriptions_are_counted_per_tier_over_all_pages()
    {
        // The first page returns cursor c2 and the second has no cursor. The two-request count
        // below shows paging stops once the cursor is missing.
        var http = new FakeHttp((req, _) => req.RequestUri!.Query.Contains("after=c2")
            ? (HttpStatusCode.OK, """{"data":[{"tier":"3000"}],"pagination":{}}""")
            : (HttpStatusCode.OK, """{"data":[{"tier":"1000"},{"tier":"2000"},{"tier":"1000"}],"pagination":{"cursor":"c2"}}"""));
        var snapshot = await new TwitchSubscriptionsService(http.Client(), _ => { })
            .GetBroadcasterSubscriptionTierCountsAsync("tok", "cid", "b1");
        // Tiers 1000, 2000, 1000 and 3000 across both pages give counts of 2, 1 and 1.
        Assert.Equal((2, 1, 1), (snapshot.Tier1, snapshot.Tier2, snapshot.Tier3));
        Assert.Equal("?broadcaster_id=b1&first=100", http.Requests[0].Request.RequestUri!.Query);
        Assert.Equal(2, http.Requests.Count);
    }

    [Fact]
    public async Task App_token_is_fetched_once_with_the_secret_and_clips_use_it()
    {
        var http = new FakeHttp((req, _) => req.RequestUri!.AbsolutePath switch
        {
            "/oauth2/token" => (HttpStatusCode.OK, """{"access_token":"app","expires_in":3600}"""),
            "/helix/users" => (HttpStatusCode.OK, """{"data":[{"id":"u7","login":"friend"}]}"""),
            _ => (HttpStatusCode.OK, """{"data":[{"id":"c1","url":"https://clips/c1","embed_url":"https://clips/embed?clip=c1","duration":28.5}]}""")
        });
        var provider = new TwitchAppAccessTokenProvider(http.Client(), "cid", new Secret("s3cret"), _ => { });
        var clips = await new TwitchClipsService(http.Client(), provider, _ => { }).GetClipsAsync("cid", "@Friend", 7, 500);
        Assert.Equal(28.5, Assert.Single(clips).Duration);
        Assert.Equal("app", await provider.GetAccessTokenAsync());

        // Both the clips call and GetAccessTokenAsync use the token, yet only one token request
        // may go out, so it has to be cached.
        var tokenCalls = http.Requests.Where(r => r.Request.RequestUri!.AbsolutePath == "/oauth2/token").ToList();
        Assert.Equal("client_id=cid&client_secret=s3cret&grant_type=client_credentials", Assert.Single(tokenCalls).Body);
        var clipRequest = http.Requests.Last(r => r.Request.RequestUri!.AbsolutePath == "/helix/clips").Request;
        // started_at depends on the current time, so only the prefix is checked. broadcaster_id is
        // u7, which was resolved from "@Friend".
        Assert.StartsWith("?broadcaster_id=u7&first=100&started_at=", clipRequest.RequestUri!.Query);
        Assert.Equal("Bearer app", clipRequest.Headers.Authorization?.ToString());

        // A provider with no secret returns false, which must give a null token rather than a
        // token request with an empty secret.
        var noSecret = new TwitchAppAccessTokenProvider(http.Client(), "cid", new Secret(null), _ => { });
        Assert.Null(await noSecret.GetAccessTokenAsync());
    }

    [Fact]
    public void Twitch_settings_reject_only_what_makes_sign_in_impossible()
    {
        // A placeholder client id still passes. Only the four cases below block sign-in.
        var ok = new TwitchSettings { ClientId = "YOUR_TWITCH_CLIENT_ID", RedirectUri = "http://localhost:5172/", Scopes = ["chat:read"] };
        ok.Validate();
        Assert.Throws<InvalidOperationException>(() => new TwitchSettings { ClientId = " ", RedirectUri = ok.RedirectUri, Scopes = ok.Scopes }.Validate());
        // This differs from the accepted redirect only by the missing trailing slash.
        Assert.Throws<InvalidOperationException>(() => new TwitchSettings { ClientId = "x", RedirectUri = "http://localhost:5172", Scopes = ok.Scopes }.Validate());
        Assert.Throws<InvalidOperationException>(() => new TwitchSettings { ClientId = "x", RedirectUri = "https://example.com/", Scopes = ok.Scopes }.Validate());
        Assert.Throws<InvalidOperationException>(() => new TwitchSettings { ClientId = "x", RedirectUri = ok.RedirectUri, Scopes = [] }.Validate());
    }

    /// <summary>
    /// A null value stands for no configured secret, and TryGetClientSecret then returns false.
    /// </summary>
    private sealed class Secret(string? value) : ITwitchClientSecretProvider
    {
        public bool TryGetClientSecret(out string clientSecret)
        {
            clientSecret = value ?? string.Empty;
            return value is not null;
        }
    }
}

/// <summary>
/// Tests in the same xUnit collection run one after another, so they do not clash over the shared
/// data folder.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class UpdateServiceTests
{
    [Fact]
    public async Task A_newer_manifest_is_detected_and_a_download_with_the_wrong_hash_is_refused()
    {
        using var data = new DataFolder();
        var installer = Encoding.UTF8.GetBytes("installer bytes");
        var http = new FakeHttp((req, _) => req.RequestUri!.AbsolutePath == "/manifest.json"
            ? (HttpStatusCode.OK, JsonSerializer.Serialize(new { version = "99.1.0", url = "files/setup.exe", sha256 = "00" }))
            : (HttpStatusCode.OK, "installer bytes"));
        var settings = new UpdateSettings { ManifestUrl = "http://127.0.0.1:9/manifest.json" };
        var service = new UpdateService(http.Client(), settings);
        Assert.True(service.UpdatesEnabled);

        var manifest = await service.GetLatestManifestAsync(CancellationToken.None);
        Assert.True(service.IsNewerVersion(manifest!.Version, out var latest));
        Assert.Equal(new Version(99, 1, 0), latest);
        Assert.False(service.IsNewerVersion("0.0.1", out _));

        Assert.True(service.TryGetInstallerUri(manifest.Url, out var uri));
        // The relative installer url is resolved against the manifest URL.
        Assert.Equal("http://127.0.0.1:9/files/setup.exe", uri!.ToString());
        // The manifest hash "00" does not match the bytes, so the download is refused and returns
        // null.
        Assert.Null(await service.DownloadInstallerAsync(uri, manifest.Sha256));

        // Convert.ToHexString gives uppercase hex, and it must match the real SHA-256 of the
        // served bytes.
        var path = await service.DownloadInstallerAsync(uri, Convert.ToHexString(SHA256.HashData(installer)));
        Assert.Equal(installer, File.ReadAllBytes(path!));

        // With default settings there is no manifest URL, so updates stay off.
        Assert.False(new UpdateService(http.Client(), new UpdateSettings()).UpdatesEnabled);
    }
}
