using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Tests;

[Collection(DataFolderCollection.Name)]
public class ChatAndEventTests
{
    [Fact]
    public async Task Chat_lines_become_messages_and_only_the_NOTICE_command_is_a_notice()
    {
        using var data = new DataFolder();
        var irc = new TwitchIrcClient();
        var messages = new List<TwitchChatMessage>();
        var notices = new List<TwitchNoticeMessage>();
        irc.MessageReceived += (_, m) => messages.Add(m);
        irc.NoticeReceived += (_, n) => notices.Add(n);

        // The chat text holds the words "notice" and "Login authentication failed" on purpose. A
        // PRIVMSG carrying them must stay a chat message, and the call still returns true.
        Assert.True(await irc.ProcessLineAsync(
            "@badge-info=subscriber/14;badges=vip/1,subscriber/3012;color=#1E90FF;display-name=Alice;user-id=111;id=msg-1;mod=0 " +
            ":alice!alice@alice.tmi.twitch.tv PRIVMSG #chan :did you get the notice? Login authentication failed lol"));
        await irc.ProcessLineAsync("@badges=broadcaster/1;display-name=Chan;id=msg-2 :chan!chan@chan.tmi.twitch.tv PRIVMSG #chan :\u0001ACTION waves\u0001");
        await irc.ProcessLineAsync(":tmi.twitch.tv 353 bot = #chan :@chan alice bob"); // not chat

        Assert.Equal(2, messages.Count);
        var alice = messages[0];
        Assert.Equal(("alice", "Alice", "#1E90FF", "msg-1"), (alice.Login, alice.DisplayName, alice.NameColor, alice.MessageId));
        Assert.Equal("did you get the notice? Login authentication failed lol", alice.Message);
        Assert.True(alice.IsVip && alice.IsSubscriber && !alice.IsModerator && !alice.IsBroadcaster);
        // The subscriber badge version 3012 gives tier 3.
        Assert.Equal(3, alice.SubscriberTier);
        var chan = messages[1];
        Assert.Equal("waves", chan.Message);
        // A broadcaster badge alone counts as moderator too, and with no subscriber badge the tier
        // is null.
        Assert.True(chan.IsBroadcaster && chan.IsModerator);
        Assert.Null(chan.SubscriberTier);
        Assert.Empty(notices);

        await irc.ProcessLineAsync("@msg-id=slow_on :tmi.twitch.tv NOTICE #chan :This room is now in slow mode.");
        var notice = Assert.Single(notices);
        Assert.Equal(("This room is now in slow mode.", "slow_on"), (notice.Text, notice.MessageId));

        // Only a real NOTICE from the server with these words makes ProcessLineAsync return false.
        // The chat line above with the same text returned true.
        Assert.False(await irc.ProcessLineAsync(":tmi.twitch.tv NOTICE * :Login authentication failed"));
    }

    [Fact]
    public async Task Raids_and_membership_lines_raise_their_events()
    {
        using var data = new DataFolder();
        var irc = new TwitchIrcClient();
        RaidEventArgs? raid = null;
        var joined = new List<string>();
        var left = new List<string>();
        var names = new List<IReadOnlyList<string>>();
        irc.RaidDetected += (_, e) => raid = e;
        irc.UserJoined += (_, u) => joined.Add(u);
        irc.UserLeft += (_, u) => left.Add(u);
        irc.UserListReceived += (_, n) => names.Add(n);

        await irc.ProcessLineAsync(
            "@badges=;display-name=Raider;login=raider;msg-id=raid;msg-param-displayName=Raider;msg-param-login=raider;msg-param-viewerCount=42;user-id=5 " +
            ":tmi.twitch.tv USERNOTICE #chan");
        Assert.Equal(("raider", "Raider", 42), (raid!.FromBroadcasterLogin, raid.FromBroadcasterDisplayName, raid.ViewerCount));

        await irc.ProcessLineAsync(":bob!bob@bob.tmi.twitch.tv JOIN #chan");
        await irc.ProcessLineAsync(":carol!carol@carol.tmi.twitch.tv PART #chan");
        await irc.ProcessLineAsync(":tmi.twitch.tv 353 bot = #chan :@chan alice bob");
        // Numbers and command words inside chat text must not be read as a 353 or JOIN line, so
        // joined and names each keep exactly one entry.
        await irc.ProcessLineAsync("@display-name=Dan;id=x :dan!dan@dan.tmi.twitch.tv PRIVMSG #chan :I have 353 points and JOIN #chan later");
        Assert.Equal(["bob"], joined);
        Assert.Equal(["carol"], left);
        Assert.Equal(["chan", "alice", "bob"], Assert.Single(names));
    }

    private static string Notification(string type, string evt) =>
        "{\"metadata\":{\"message_type\":\"notification\"},\"payload\":{\"subscription\":{\"type\":\"" + type + "\"},\"event\":" + evt + "}}";

    [Fact]
    public async Task EventSub_notifications_raise_their_events_with_the_payload_values()
    {
        await using var client = new TwitchEventSubClient();
        var seen = new List<object>();
        client.RewardRedeemed += (_, e) => seen.Add(e);
        client.StreamOnline += (_, e) => seen.Add(("online", e.StartedAt));
        client.StreamOffline += (_, e) => seen.Add("offline");
        client.ChannelRaided += (_, e) => seen.Add(e);
        client.ChannelFollowed += (_, e) => seen.Add(e);
        client.ChannelSubscribed += (_, e) => seen.Add(e);
        client.ChannelSubscriptionGifted += (_, e) => seen.Add(e);
        client.ChannelCheered += (_, e) => seen.Add(e);
        client.HypeTrainProgress += (_, e) => seen.Add(e);

        await client.HandleMessageAsync(Notification("channel.channel_points_custom_reward_redemption.add",
            """{"id":"red-1","user_login":"alice","user_name":"Alice","user_input":"hi","reward":{"id":"rw-1"}}"""));
        // A null user_name falls back to the login. This second redemption is checked, then
        // removed, at 559–560.
        await client.HandleMessageAsync(Notification("channel.channel_points_custom_reward_redemption.add",
            """{"id":"red-2","user_login":"bob","user_name":null,"reward":{"id":"rw-1"}}"""));
        await client.HandleMessageAsync(Notification("stream.online", """{"started_at":"2026-12-01T18:00:00Z"}"""));
        await client.HandleMessageAsync(Notification("stream.offline", "{}"));
        await client.HandleMessageAsync(Notification("channel.raid", """{"from_broadcaster_user_login":"raider","from_broadcaster_user_name":"Raider","viewers":42}"""));
        await client.HandleMessageAsync(Notification("channel.follow", """{"user_login":"bob","user_name":"Bob","followed_at":"2026-12-01T18:05:00Z"}"""));
        await client.HandleMessageAsync(Notification("channel.subscribe", """{"user_login":"carol","user_name":"Carol","tier":"2000","is_gift":true}"""));
        // The empty user_name with is_anonymous gives "Anonymous". The string "5" is read as the
        // number 5, and tier "3000" as tier 3.
        await client.HandleMessageAsync(Notification("channel.subscription.gift", """{"user_name":"","tier":"3000","total":"5","is_anonymous":true}"""));
        // Negative bits are clamped to 0.
        await client.HandleMessageAsync(Notification("channel.cheer", """{"user_login":"dan","user_name":"Dan","bits":-3,"message":"yay"}"""));
        // Level 0 is reported as level 1.
        await client.HandleMessageAsync(Notification("channel.hype_train.progress", """{"level":0,"total_points":700,"goal_points":1000,"expires_at":"2026-12-01T18:10:00Z"}"""));
        // A keepalive and unparseable text raise no event and must not throw. That is why seen
        // holds exactly the ten notifications.
        await client.HandleMessageAsync("""{"metadata":{"message_type":"session_keepalive"},"payload":{}}""");
        await client.HandleMessageAsync("not json");

        Assert.Equal(10, seen.Count);
        var redeem = (ChannelRewardRedeemedEventArgs)seen[0];
        Assert.Equal(("rw-1", "red-1", "Alice", "alice", "hi"), (redeem.RewardId, redeem.RedemptionId, redeem.UserDisplayName, redeem.UserLogin, redeem.Message));
        Assert.Equal("bob", ((ChannelRewardRedeemedEventArgs)seen[1]).UserDisplayName); // null name: the login
        // After this removal the indexes shift by one: online is at 1, offline at 2, and so on.
        seen.RemoveAt(1);
        Assert.Equal(("online", (DateTimeOffset?)new DateTimeOffset(2026, 12, 1, 18, 0, 0, TimeSpan.Zero)), seen[1]);
        Assert.Equal("offline", seen[2]);
        var raid = (RaidEventArgs)seen[3];
        Assert.Equal(("raider", "Raider", 42), (raid.FromBroadcasterLogin, raid.FromBroadcasterDisplayName, raid.ViewerCount));
        var follow = (FollowEventArgs)seen[4];
        Assert.Equal(("bob", "Bob", (DateTimeOffset?)new DateTimeOffset(2026, 12, 1, 18, 5, 0, TimeSpan.Zero)), (follow.UserLogin, follow.UserDisplayName, follow.FollowedAt));
        var sub = (SubscriptionEventArgs)seen[5];
        Assert.Equal(("carol", 2, true), (sub.UserLogin, sub.Tier, sub.IsGift));
        var gift = (SubscriptionGiftEventArgs)seen[6];
        Assert.Equal(("Anonymous", 3, 5, true), (gift.UserDisplayName, gift.Tier, gift.Total, gift.IsAnonymous));
        var cheer = (CheerEventArgs)seen[7];
        Assert.Equal(("dan", 0, "yay"), (cheer.UserLogin, cheer.Bits, cheer.Message));
        var hype = (HypeTrainEventArgs)seen[8];
        Assert.Equal((1, 700, 1000), (hype.Level, hype.TotalPoints, hype.GoalPoints));
    }
}
