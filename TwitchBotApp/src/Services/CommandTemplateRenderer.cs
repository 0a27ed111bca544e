/*
 * Expands {token} placeholders in command response templates. Render finds each brace pair that
 * contains no inner braces and passes its text to ResolveToken. ResolveToken tries the built-in
 * names case-insensitively, then the context's custom lists, then its counters. A token that
 * matches nothing is put back as it was written. One Random instance serves every random pick.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TwitchBotApp.Services
{
    public sealed class CommandTemplateRenderer
    {
        private readonly Random _random = new();
        /// <summary>
        /// Matches one or more non-brace characters between braces. "Hi {user}!" captures "user",
        /// while "{}" does not match and stays as literal text.
        /// </summary>
        private static readonly Regex TokenRegex = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// A describe-only catalog of tokens with examples. The {slap} and {wins} entries are
        /// placeholders for user-defined list and counter names, not cases in the switch.
        /// </summary>
        public static IReadOnlyList<VariableDefinition> SupportedVariables { get; } = new[]
        {
            new VariableDefinition("{user}", "Display name of the user who ran the command.", "!hello -> Hello {user}!"),
            new VariableDefinition("{channel}", "Channel name the bot is connected to.", "Streaming on {channel}!"),
            new VariableDefinition("{bot}", "Bot's login name.", "I'm {bot}, your friendly bot."),
            new VariableDefinition("{message}", "Full text the chatter sent.", "{message}"),
            new VariableDefinition("{args}", "Everything after the trigger/command name.", "!say hi -> hi"),
            new VariableDefinition("{username}", "First username/mention passed with the command.", "!so @shipwreck -> go follow shipwreck"),
            new VariableDefinition("{userlink}", "Link to the mentioned user's Twitch channel (falls back to caller).", "Hey {user}! Follow {userlink}"),
            new VariableDefinition("{time}", "Current local time.", "Time: {time}"),
            new VariableDefinition("{date}", "Current local date.", "Today is {date}"),
            new VariableDefinition("{random}", "Random number between 1-100.", "Number: {random}"),
            new VariableDefinition("{random:50}", "Random number between 1 and the specified max.", "{random:50}"),
            new VariableDefinition("{random:10-20}", "Random number between the two bounds.", "{random:10-20}"),
            new VariableDefinition("{randomuser}", "Random display name from the current chat participants (falls back to caller).", "Say hi to {randomuser}!"),
            new VariableDefinition("{slap}", "Example custom list token created under Automation -> Lists. Replace 'slap' with your own token name.", "!slap @user -> picks a random entry from the Slap list"),
            new VariableDefinition("{wins}", "Example counter token created under Automation -> Counters. Replace 'wins' with your own token name.", "!wins -> Wins: {wins}")
        };

        public string Render(string? template, CommandTemplateContext context)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            return TokenRegex.Replace(template, match =>
            {
                var token = match.Groups[1].Value;
                return ResolveToken(token, context);
            });
        }

        private string ResolveToken(string token, CommandTemplateContext context)
        {
            // Whitespace inside the braces is ignored, so "{ user }" resolves like "{user}".
            var trimmed = token.Trim();
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            var replacement = trimmed.ToLowerInvariant() switch
            {
                "user" => context.UserName,
                "channel" => context.Channel ?? string.Empty,
                "bot" => context.BotName ?? string.Empty,
                "message" => context.FullMessage,
                "args" => context.Arguments,
                "username" => context.MentionedUser,
                "userlink" => BuildUserLink(context),
                "time" => DateTime.Now.ToShortTimeString(),
                "date" => DateTime.Now.ToShortDateString(),
                "random" => _random.Next(1, 101).ToString(CultureInfo.InvariantCulture),
                "randomuser" => RenderRandomUser(context),
                _ when trimmed.StartsWith("random:", StringComparison.OrdinalIgnoreCase) =>
                    RenderRandom(trimmed[7..]),
                _ => null
            };

            if (replacement is not null)
            {
                return replacement;
            }

            // Custom lists and counters are looked up with the trimmed token as written, not
            // lowercased. Lists take priority when both hold the same name.
            if (TryResolveCustomList(trimmed, context, out var listValue))
            {
                return listValue;
            }

            if (TryResolveCustomCounter(trimmed, context, out var counterValue))
            {
                return counterValue;
            }

            // Rebuilds the original braces around the untrimmed text, so an unknown "{ foo }"
            // stays exactly "{ foo }".
            return $"{{{token}}}";
        }

        /// <summary>
        /// An empty parameter gives 1 to 100. "50" gives 1 to 50 inclusive. "10-20" gives 10 to 20.
        /// Reversed or equal bounds such as "20-10", a single value of 1 or less, or anything
        /// unparsable all fall back to 1 to 100.
        /// </summary>
        private string RenderRandom(string parameter)
        {
            var trimmed = parameter.Trim();
            if (trimmed.Length == 0)
            {
                return _random.Next(1, 101).ToString(CultureInfo.InvariantCulture);
            }

            if (trimmed.Contains('-', StringComparison.Ordinal))
            {
                var split = trimmed.Split(new[] { '-' }, 2, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 2 &&
                    int.TryParse(split[0], out var min) &&
                    int.TryParse(split[1], out var max) &&
                    min < max)
                {
                    // Adding 1 makes max inclusive, e.g. "10-20" can give 20; the 64-bit draw
                    // keeps a max of int.MaxValue from overflowing.
                    return _random.NextInt64(min, (long)max + 1).ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (int.TryParse(trimmed, out var single) && single > 1)
            {
                // Only values above 1 are used here. For "50" the upper bound passed is 51, so 50
                // is included.
                return _random.NextInt64(1, (long)single + 1).ToString(CultureInfo.InvariantCulture);
            }

            return _random.Next(1, 101).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks a uniformly random participant. An empty or null participant list returns the
        /// caller's name instead.
        /// </summary>
        private string RenderRandomUser(CommandTemplateContext context)
        {
            var participants = context.ChatParticipants;
            if (participants is not null && participants.Count > 0)
            {
                return participants[_random.Next(participants.Count)];
            }

            return context.UserName;
        }

        private static string BuildUserLink(CommandTemplateContext context)
        {
            var target = !string.IsNullOrWhiteSpace(context.MentionedUser)
                ? context.MentionedUser!
                : context.UserName;

            if (string.IsNullOrWhiteSpace(target))
            {
                return string.Empty;
            }

            var normalized = target.Trim().TrimStart('@', '#');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            return $"https://twitch.tv/{normalized.ToLowerInvariant()}";
        }

        /// <summary>
        /// Returns false for a missing, null or empty list so ResolveToken can go on to counters.
        /// Otherwise it returns a uniformly random item.
        /// </summary>
        private bool TryResolveCustomList(string token, CommandTemplateContext context, out string value)
        {
            value = string.Empty;
            if (context.CustomLists is not { Count: > 0 })
            {
                return false;
            }

            if (!context.CustomLists.TryGetValue(token, out var items) || items is null || items.Count == 0)
            {
                return false;
            }

            var index = _random.Next(items.Count);
            value = items[index];
            return true;
        }

        /// <summary>
        /// Formats a matching counter with the invariant culture, so numbers render the same
        /// whatever the system locale.
        /// </summary>
        private static bool TryResolveCustomCounter(string token, CommandTemplateContext context, out string value)
        {
            value = string.Empty;
            if (context.CustomCounters is not { Count: > 0 })
            {
                return false;
            }

            if (!context.CustomCounters.TryGetValue(token, out var counterValue))
            {
                return false;
            }

            value = counterValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
}
