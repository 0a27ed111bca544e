using TwitchBotApp.Models;
using TwitchBotApp.Services;
using TwitchBotApp.Utilities;

namespace TwitchBotApp.Tests;

public class RulesTests
{
    private static CommandTemplateContext Context(
        IReadOnlyDictionary<string, IReadOnlyList<string>>? lists = null,
        IReadOnlyDictionary<string, int>? counters = null,
        IReadOnlyList<string>? participants = null,
        string mentioned = "") =>
        new("Alice", "chan", "bot", "!so @Bob hi", "@Bob hi", mentioned, lists, counters, participants);

    [Fact]
    public void Template_renderer_fills_variables_lists_and_counters()
    {
        var renderer = new CommandTemplateRenderer();
        // A null template renders as an empty string.
        Assert.Equal("", renderer.Render(null, Context()));
        // Variable names match regardless of case and of spaces inside the braces.
        Assert.Equal("Hi Alice on chan from bot: @Bob hi", renderer.Render("Hi { User } on {channel} from {BOT}: {args}", Context()));
        // The mentioned name loses its "@" and is lowercased. Without a mention, the sender's
        // login is used.
        Assert.Equal("https://twitch.tv/bob", renderer.Render("{userlink}", Context(mentioned: "@Bob")));
        Assert.Equal("https://twitch.tv/alice", renderer.Render("{userlink}", Context()));
        // With no participants, the sender is picked.
        Assert.Equal("Alice", renderer.Render("{randomuser}", Context(participants: [])));

        var lists = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase) { ["slap"] = ["trout"], ["wins"] = ["list"] };
        var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["wins"] = 1234, ["deaths"] = 7 };
        // A list beats a counter of the same name; unknown tokens stay as written.
        Assert.Equal("trout list 7 {nope}", renderer.Render("{SLAP} {wins} {deaths} {nope}", Context(lists, counters)));

        // The output is random, so each range is sampled 50 times.
        for (var i = 0; i < 50; i++)
        {
            Assert.InRange(int.Parse(renderer.Render("{random:10-20}", Context())), 10, 20);
            // A single number N means 1 to N.
            Assert.InRange(int.Parse(renderer.Render("{random:3}", Context())), 1, 3);
            // For a reversed range the check only holds the result within 1 to 100.
            Assert.InRange(int.Parse(renderer.Render("{random:20-10}", Context())), 1, 100);
        }

        // Parsed as long, so a value past int.MaxValue fails the range check instead of the parse.
        Assert.InRange(long.Parse(renderer.Render("{random:1-2147483647}", Context())), 1, int.MaxValue);
    }

    [Fact]
    public void Shoutout_queue_is_first_in_first_out_with_one_entry_per_login()
    {
        var queue = new ShoutoutQueueState();
        Assert.True(queue.Enqueue("alice", "Alice", "Mod"));
        Assert.False(queue.Enqueue("ALICE", "Alice", "Mod"));
        Assert.True(queue.Enqueue("bob", "Bob", "Mod"));
        // Remove compares by reference, so a new entry with the same login removes nothing.
        Assert.False(queue.Remove(new ShoutoutQueueEntry { Login = "bob" })); // by reference only
        Assert.Equal("alice", queue.Dequeue()!.Login);
        Assert.Equal("bob", queue.Peek()!.Login);
        Assert.Equal("Now", queue.NextAvailableDisplay);

        // The trigger is trimmed. Null settings reset the queue to disabled with an empty trigger.
        queue.ApplySettings(new ShoutoutQueueSettings { Enabled = true, TriggerCommand = " !so " });
        Assert.Equal("!so", queue.TriggerCommand);
        queue.ApplySettings(null);
        Assert.False(queue.Enabled);
        Assert.Equal("", queue.TriggerCommand);
    }

    [Fact]
    public void Pick_a_card_state_keeps_its_values_in_range()
    {
        // The setters clamp and trim: 10 cards become 9, width 5000 becomes 3840, height 10
        // becomes 200.
        var state = new PickACardGameState { CardCount = 10, Width = 5000, Height = 10, CardColor = " #FF0000 " };
        Assert.Equal(9, state.CardCount);
        Assert.Equal(3840, state.Width);
        Assert.Equal(200, state.Height);
        Assert.Equal("#FF0000", state.CardColor);

        state.SavedPlacement = new ObsSceneItemTransform();
        state.SavedSceneItemIndex = 2;
        // Clearing the placement also clears the saved index, so the two stay paired.
        state.SavedPlacement = null!;
        Assert.Null(state.SavedSceneItemIndex);

        state.StartGame("Alice", "alice", 4);
        Assert.True(state.AwaitingGuess);
        state.RecordSelection(4, isWinner: true);
        Assert.False(state.AwaitingGuess);
        // Reset ends the game but keeps the player's name.
        state.Reset();
        Assert.False(state.GameActive);
        Assert.Equal("Alice", state.PlayerName);
    }

    [Fact]
    public void Plus_program_points_weight_tiers_and_ignore_prime()
    {
        Assert.Equal(0, PlusProgramCalculator.CalculatePoints(null));
        // Weights 1, 2 and 6: 3×1 + 2×2 + 1×6 = 13, and Prime adds nothing.
        Assert.Equal(13, PlusProgramCalculator.CalculatePoints(new PlusProgramTierSnapshot { Tier1 = 3, Tier2 = 2, Tier3 = 1, Prime = 50 }));
        // int.MaxValue × 6 overflows, and the calculation throws instead of wrapping.
        Assert.Throws<OverflowException>(() => PlusProgramCalculator.CalculatePoints(new PlusProgramTierSnapshot { Tier3 = int.MaxValue }));
    }

    [Fact]
    public void Link_whitelist_checks_users_custom_roles_and_twitch_roles()
    {
        var settings = new LinkModerationSettings
        {
            WhitelistedUsers = ["@Alice"],
            WhitelistedRoleIds = ["crew"],
            WhitelistedTwitchRoles = [LinkModerationTwitchRole.Vip, LinkModerationTwitchRole.SubTier2]
        };
        var roles = new Dictionary<string, HashSet<string>> { ["crew"] = new(StringComparer.OrdinalIgnoreCase) { "carol" } };
        static TwitchChatMessage Msg(string login, bool vip = false, bool sub = false, int? tier = null) =>
            new() { DisplayName = login, Message = "x", Login = login, IsVip = vip, IsSubscriber = sub, SubscriberTier = tier };

        // A leading "@" is ignored on both sides, and logins match regardless of case.
        Assert.True(LinkModerationWhitelistEvaluator.IsWhitelisted(settings, roles, Msg("@alice")));
        Assert.True(LinkModerationWhitelistEvaluator.IsWhitelisted(settings, roles, Msg("Carol")));
        Assert.True(LinkModerationWhitelistEvaluator.IsWhitelisted(settings, roles, Msg("dave", vip: true)));
        // A tier 2 subscriber passes the SubTier2 role. A subscriber with no known tier does not.
        Assert.True(LinkModerationWhitelistEvaluator.IsWhitelisted(settings, roles, Msg("erin", sub: true, tier: 2)));
        Assert.False(LinkModerationWhitelistEvaluator.IsWhitelisted(settings, roles, Msg("frank", sub: true)));
        Assert.False(LinkModerationWhitelistEvaluator.IsWhitelisted(settings, roles, Msg(" ")));
        // Null settings give false rather than an exception.
        Assert.False(LinkModerationWhitelistEvaluator.IsWhitelisted(null!, roles, Msg("alice")));
    }

    [Fact]
    public void First_time_chat_user_rule_beats_role_rule_and_blacklist_only_drops_the_role_match()
    {
        var exact = new FirstTimeChatUserRule { UserName = "@Alice" };
        var disabled = new FirstTimeChatUserRule { UserName = "bob", Enabled = false };
        var role = new FirstTimeChatUserRule { MatchRole = true, RoleId = "crew" };
        // The exact-name rule is listed last, yet it wins over the role rule. The disabled rule is
        // skipped.
        var rules = new[] { disabled, role, exact };
        var lookup = new Dictionary<string, HashSet<string>> { ["crew"] = new(StringComparer.OrdinalIgnoreCase) { "alice", "bob" } };

        // A leading "#" is stripped like "@".
        Assert.Same(exact, FirstTimeChatOverrideResolver.FindMatchingRule(rules, lookup, "#alice"));
        Assert.Same(role, FirstTimeChatOverrideResolver.FindMatchingRule(rules, lookup, "bob"));

        // Alice is on the blacklist here. Her role match is dropped, but her exact-name rule still
        // applies.
        var (user, roleRule) = FirstTimeChatOverrideResolver.FindApplicableRules(rules, lookup, ["@ALICE"], "alice");
        Assert.Same(exact, user);
        Assert.Null(roleRule);
    }
}
