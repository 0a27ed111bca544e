/*
 * Keeps one TLS connection to Twitch chat over IRC. It logs in with a nickname and OAuth token,
 * requests the tags, commands and membership capabilities, and starts a background loop that turns
 * each received line into .NET events. ConnectAsync must run first, and JoinChannelAsync then sets
 * the single channel that SendMessageAsync writes PRIVMSG lines to. Each received line is logged,
 * answered if it is a PING, and otherwise routed by its IRC command to notice, membership, raid
 * and chat parsing, all of which read IRCv3 tags through ExtractTag. DisconnectAsync tears
 * everything down and is reused by ConnectAsync and DisposeAsync.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

public sealed class TwitchIrcClient : IAsyncDisposable
{
    /// <summary>
    /// The port is used with the SslStream below, so the link is TLS from the first byte. The host
    /// name is also the name passed to AuthenticateAsClientAsync for checking the server
    /// certificate.
    /// </summary>
    private const string Hostname = "irc.chat.twitch.tv";
    private const int Port = 6697;

    /// <summary>
    /// Resolved once per instance; LogIrc appends every received line here.
    /// </summary>
    private readonly string _ircLogPath = AppStoragePaths.GetLogFile("irc-debug.log");
    private TcpClient? _tcpClient;
    private SslStream? _sslStream;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Linked to the caller's token in ConnectAsync, so cancelling either one stops the read loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept so DisconnectAsync can wait for the loop to finish before it clears the fields.
    /// </summary>
    private Task? _readLoop;
    /// <summary>
    /// Stays empty until JoinChannelAsync runs; SendMessageAsync refuses to send while it is empty.
    /// </summary>
    private string _channel = string.Empty;
    /// <summary>
    /// Lowercased login, compared against JOIN/PART prefixes so the bot's own membership changes
    /// are not reported.
    /// </summary>
    private string _username = string.Empty;

    /// <summary>
    /// Every event below is raised from the read loop's thread-pool task. Only the read call in
    /// that loop sits inside a try, so an exception thrown by a handler leaves ReadLoopAsync and
    /// ends the loop.
    /// </summary>
    public event EventHandler<TwitchChatMessage>? MessageReceived;
    public event EventHandler<string>? SystemMessage;
    public event EventHandler<TwitchNoticeMessage>? NoticeReceived;
    public event EventHandler<RaidEventArgs>? RaidDetected;
    public event EventHandler<string>? UserJoined;
    public event EventHandler<string>? UserLeft;
    public event EventHandler<IReadOnlyList<string>>? UserListReceived;

    public async Task ConnectAsync(string username, string accessToken, CancellationToken cancellationToken = default)
    {
        // Tears down any earlier connection first, so a repeated call closes the old socket and
        // stops the old read loop before these fields are overwritten.
        await DisconnectAsync().ConfigureAwait(false);

        _username = username.ToLowerInvariant();
        _tcpClient = new TcpClient();
        await _tcpClient.ConnectAsync(Hostname, Port, cancellationToken).ConfigureAwait(false);

        _sslStream = new SslStream(_tcpClient.GetStream());
        await _sslStream.AuthenticateAsClientAsync(Hostname).ConfigureAwait(false);

        _reader = new StreamReader(_sslStream, System.Text.Encoding.UTF8);
        // UTF8Encoding(false) keeps a byte-order mark out of the stream ahead of PASS. The "\r\n"
        // NewLine is the IRC line end, and AutoFlush puts each WriteLineAsync on the wire at once.
        _writer = new StreamWriter(_sslStream, new UTF8Encoding(false))
        {
            NewLine = "\r\n",
            AutoFlush = true
        };

        // The method does not wait for a reply to the login. A refused token only shows up later,
        // when the read loop sees the failure NOTICE and ProcessLineAsync returns false.
        await _writer.WriteLineAsync($"PASS oauth:{accessToken}").ConfigureAwait(false);
        await _writer.WriteLineAsync($"NICK {_username}").ConfigureAwait(false);
        // Request membership capability so the server emits JOIN/PART/NAMES events
        // Include tags, commands, and membership capabilities
        await _writer.WriteLineAsync("CAP REQ :twitch.tv/tags twitch.tv/commands twitch.tv/membership").ConfigureAwait(false);

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Started last, after the reader and writer exist, because ReadLoopAsync quits immediately
        // if _reader is null.
        _readLoop = Task.Run(() => ReadLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Requires ConnectAsync first. A later call only changes the channel that SendMessageAsync
    /// targets and sends no PART for the previous one.
    /// </summary>
    public async Task JoinChannelAsync(string channel)
    {
        if (_writer is null)
        {
            throw new InvalidOperationException("IRC connection not established.");
        }

        _channel = channel.ToLowerInvariant();
        await _writer.WriteLineAsync($"JOIN #{_channel}").ConfigureAwait(false);
    }

    /// <summary>
    /// Runs until the token is cancelled, the reader yields null (end of stream or a swallowed read
    /// error), or ProcessLineAsync reports the login was refused.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        if (_reader is null)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await _reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch
            {
                // Any read error ends the loop; only the disposal done by DisconnectAsync, which
                // cancels first, ends it without a message.
                line = null;
            }

            // Cancellation is checked so that a close started by DisconnectAsync stays silent,
            // while an unexpected end of stream is reported.
            if (line is null && !cancellationToken.IsCancellationRequested)
            {
                SystemMessage?.Invoke(this, "The chat connection was lost. Try reconnecting.");
            }

            if (line is null || !await ProcessLineAsync(line).ConfigureAwait(false))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Handles one received line; false when the connection is over (the login was refused).
    /// Lines are routed by their IRC command, so a chat text that merely mentions a command word
    /// stays chat.
    /// </summary>
    internal async Task<bool> ProcessLineAsync(string line)
    {
        // Logging comes before any routing, so PINGs and refused-login notices appear in the debug
        // log too.
        LogIrc(line);
        var command = GetIrcCommand(line);

        // This tests the raw start of the line, not the parsed command. Replace swaps every "PING"
        // case-insensitively, so "PING :tmi.twitch.tv" is answered with "PONG :tmi.twitch.tv".
        if (line.StartsWith("PING", StringComparison.OrdinalIgnoreCase))
        {
            await SendRawAsync(line.Replace("PING", "PONG", StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false);
        }
        else if (command == "NOTICE" && line.Contains("Login authentication failed", StringComparison.OrdinalIgnoreCase))
        {
            // Tested ahead of the general NOTICE branch. Returning false ends the loop, and
            // because the line is not null the "connection lost" message is not also sent.
            SystemMessage?.Invoke(this, "Twitch rejected the chat login. Try reconnecting.");
            return false;
        }
        else if (command == "NOTICE")
        {
            // A usable notice is raised twice: as NoticeReceived carrying its msg-id tag, and as
            // plain SystemMessage text.
            var noticeText = ExtractNotice(line);
            if (!string.IsNullOrWhiteSpace(noticeText))
            {
                NoticeReceived?.Invoke(this, new TwitchNoticeMessage
                {
                    Text = noticeText!,
                    MessageId = ExtractTag(line, "msg-id")
                });
                SystemMessage?.Invoke(this, noticeText!);
            }
        }
        else
        {
            // 353 is the NAMES reply listing users in the channel. Membership lines still flow on
            // to the raid and chat parsers, which return early unless the line contains USERNOTICE
            // or PRIVMSG.
            if (command is "353" or "JOIN" or "PART")
            {
                HandleMembershipEvents(line);
            }

            HandleRaidNotice(line);
            ParseMessage(line);
        }

        return true;
    }

    /// <summary>
    /// The command word of an IRC line, after the optional "@tags" and ":prefix" parts.
    /// </summary>
    private static string GetIrcCommand(string line)
    {
        // A limit of 4 keeps the trailing text in one part. "@color=#FF0000 :nick!nick@host
        // PRIVMSG #chan :hi there" splits into the tags, the prefix, "PRIVMSG" and "#chan :hi
        // there", so index 2 gives "PRIVMSG". An empty line gives an empty string.
        var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        var index = 0;
        if (index < parts.Length && parts[index].StartsWith('@'))
        {
            index++;
        }

        if (index < parts.Length && parts[index].StartsWith(':'))
        {
            index++;
        }

        return index < parts.Length ? parts[index] : string.Empty;
    }

    /// <summary>
    /// Used only to answer PINGs. It does nothing when no writer exists and swallows write errors,
    /// so a failed PONG never ends the read loop.
    /// </summary>
    private async Task SendRawAsync(string message)
    {
        if (_writer is null)
        {
            return;
        }

        try
        {
            await _writer.WriteLineAsync(message).ConfigureAwait(false);
        }
        catch
        {
            // ignore send failures from PING handling
        }
    }

    // Sends one or more chat lines. Newlines split for Twitch IRC, "/me " uses the standard
    // CTCP ACTION format, and a single leading "/" is swapped for "." so nothing gets swallowed
    // as a Twitch/IRC slash command; a "//" escape sends a literal message that keeps one slash.
    public async Task SendMessageAsync(string message)
    {
        // Both preconditions throw InvalidOperationException: ConnectAsync must have run, and so
        // must JoinChannelAsync.
        if (_writer is null)
        {
            throw new InvalidOperationException("IRC connection not established.");
        }

        if (string.IsNullOrWhiteSpace(_channel))
        {
            throw new InvalidOperationException("Channel has not been joined.");
        }

        // Normalise line endings so Twitch sees separate PRIVMSG lines.
        var segments = (message ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // "a\r\n\r\nb" becomes the segments "a" and "b", written in order as two separate PRIVMSG
        // lines.
        foreach (var line in segments)
        {
            var trimmed = line.Trim();
            // Whitespace-only segments are dropped, so an all-blank message sends nothing and does
            // not throw.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            if (trimmed.StartsWith("/me ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("/me\t", StringComparison.OrdinalIgnoreCase))
            {
                // Standard action format: Twitch turns this into the italic /me render.
                var actionText = trimmed[4..].TrimStart();
                await _writer.WriteLineAsync($"PRIVMSG #{_channel} :\u0001ACTION {actionText}\u0001").ConfigureAwait(false);
                continue;
            }

            // "//" escapes a literal message starting with one slash.
            if (trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                // "//hi" is sent as "/hi".
                trimmed = trimmed[1..];
            }
            // A single leading slash becomes "." so Twitch/IRC never treats it as a command.
            else if (trimmed.StartsWith("/", StringComparison.Ordinal) && trimmed.Length > 1)
            {
                // "/ban x" is sent as ".ban x". A lone "/" fails the length test and is sent
                // unchanged.
                trimmed = "." + trimmed[1..];
            }

            await _writer.WriteLineAsync($"PRIVMSG #{_channel} :{trimmed}").ConfigureAwait(false);
        }
    }

    private void ParseMessage(string line)
    {
        // Finds the first "PRIVMSG" anywhere in the line, then the first " :" after it. In "...
        // PRIVMSG #chan :hello" that gives "hello". A line with nothing after " :" raises no
        // event.
        var privIndex = line.IndexOf("PRIVMSG", StringComparison.Ordinal);
        if (privIndex < 0)
        {
            return;
        }

        var messageIndex = line.IndexOf(" :", privIndex, StringComparison.Ordinal);
        if (messageIndex < 0 || messageIndex + 2 >= line.Length)
        {
            return;
        }

        var message = line[(messageIndex + 2)..];
        if (message.StartsWith("\u0001ACTION ", StringComparison.Ordinal) &&
            message.EndsWith("\u0001", StringComparison.Ordinal) &&
            message.Length > "\u0001ACTION ".Length + 1)
        {
            message = message["\u0001ACTION ".Length..^1];
        }

        var fromPrefix = ExtractUserFromPrefix(line);
        // The display-name tag is preferred, then the login from the prefix, then "Unknown".
        var displayName = ExtractTag(line, "display-name") ?? fromPrefix ?? "Unknown";
        var color = ExtractTag(line, "color");
        if (string.IsNullOrWhiteSpace(color))
        {
            color = "#F2F2F2"; // default bright text color for dark themes
        }

        var (isBroadcaster, isMod, isVip, isSubscriber, tier) = ParseRoleFlags(line);

        var chat = new TwitchChatMessage
        {
            DisplayName = displayName,
            Message = message,
            NameColor = color,
            Login = fromPrefix,
            MessageId = ExtractTag(line, "id"),
            IsModerator = isMod,
            IsVip = isVip,
            IsSubscriber = isSubscriber,
            SubscriberTier = tier,
            IsBroadcaster = isBroadcaster
        };

        MessageReceived?.Invoke(this, chat);
    }

    private void HandleRaidNotice(string line)
    {
        // Matches USERNOTICE anywhere in the line, case-insensitively, and then requires the
        // msg-id tag to equal "raid".
        if (!line.Contains("USERNOTICE", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var msgId = ExtractTag(line, "msg-id");
        if (!string.Equals(msgId, "raid", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var login = ExtractTag(line, "msg-param-login") ??
                    ExtractTag(line, "login") ??
                    ExtractUserFromPrefix(line);

        if (string.IsNullOrWhiteSpace(login))
        {
            return;
        }

        var displayName = ExtractTag(line, "msg-param-displayName") ??
                          ExtractTag(line, "display-name") ??
                          login;

        // Both spellings of the viewer-count tag are tried. A missing or non-numeric value leaves
        // viewerCount at 0, and the raid is still raised.
        _ = int.TryParse(
            ExtractTag(line, "msg-param-viewerCount") ?? ExtractTag(line, "msg-param-viewercount"),
            out var viewerCount);

        RaidDetected?.Invoke(this, new RaidEventArgs
        {
            FromBroadcasterLogin = login,
            FromBroadcasterDisplayName = displayName ?? login,
            ViewerCount = viewerCount
        });
    }

    private static string? ExtractNotice(string line)
    {
        // Takes the trailing text after the NOTICE command and its target ("NOTICE #chan :text").
        var commandIndex = line.IndexOf(" NOTICE ", StringComparison.Ordinal);
        // Without " NOTICE " the index is -1, and Math.Max makes the search start at the beginning
        // of the line. ":tmi.twitch.tv NOTICE * :Login authentication failed" yields "Login
        // authentication failed".
        var noticeIndex = line.IndexOf(" :", Math.Max(0, commandIndex), StringComparison.Ordinal);
        if (noticeIndex < 0 || noticeIndex + 2 >= line.Length)
        {
            return null;
        }

        return line[(noticeIndex + 2)..];
    }

    private static string? ExtractTag(string line, string tagName)
    {
        if (!line.StartsWith("@", StringComparison.Ordinal))
        {
            return null;
        }

        var spaceIndex = line.IndexOf(' ');
        if (spaceIndex < 0)
        {
            return null;
        }

        var tags = line[1..spaceIndex];
        var token = tagName + "=";
        // Whole tag names only, so "id" does not match inside "msg-id" or "user-id".
        var tag = tags.Split(';').FirstOrDefault(t => t.StartsWith(token, StringComparison.Ordinal));
        return tag?[token.Length..];
    }

    private static string? ExtractUserFromPrefix(string line)
    {
        // The prefix either starts the line or follows the first " :", which comes after the tag
        // block. In "@t=1 :nick!nick@host JOIN #c", prefixStart is moved onto the ':', and the
        // slice up to '!' gives "nick". Without a '!' the result is null.
        var prefixStart = line.StartsWith(":", StringComparison.Ordinal)
            ? 0
            : line.IndexOf(" :", StringComparison.Ordinal);

        if (prefixStart < 0)
        {
            return null;
        }

        if (prefixStart > 0)
        {
            prefixStart += 1;
        }

        var exclam = line.IndexOf('!', prefixStart);
        if (exclam < 0)
        {
            return null;
        }

        return line[(prefixStart + 1)..exclam];
    }

    private static (bool isBroadcaster, bool isMod, bool isVip, bool isSubscriber, int? tier) ParseRoleFlags(string line)
    {
        var mod = ExtractTag(line, "mod");
        var badgesRaw = ExtractTag(line, "badges") ?? string.Empty;
        // Badges come as comma-separated "name/version" entries, for example
        // "broadcaster/1,subscriber/3012". Each role is matched by a name prefix.
        var badgesParts = badgesRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        var isBroadcaster = badgesParts.Any(b =>
            b.StartsWith("broadcaster", StringComparison.OrdinalIgnoreCase));

        // A mod tag of "1", a moderator badge, or being the broadcaster all count as moderator.
        var isMod = (mod == "1" ||
                     badgesParts.Any(b => b.StartsWith("moderator", StringComparison.OrdinalIgnoreCase)))
                     || isBroadcaster;

        var isVip = badgesParts.Any(b => b.StartsWith("vip", StringComparison.OrdinalIgnoreCase));
        var isSubscriber = badgesParts.Any(b =>
            b.StartsWith("subscriber", StringComparison.OrdinalIgnoreCase) ||
            b.StartsWith("founder", StringComparison.OrdinalIgnoreCase));

        int? tier = DetermineSubscriberTier(badgesParts);

        return (isBroadcaster, isMod, isVip, isSubscriber, tier);
    }

    /// <summary>
    /// A subscriber badge is preferred over a founder badge. No badge gives null, and a badge with
    /// no version after '/' gives 1.
    /// </summary>
    private static int? DetermineSubscriberTier(IEnumerable<string> badgesParts)
    {
        var badge = badgesParts.FirstOrDefault(b =>
                        b.StartsWith("subscriber", StringComparison.OrdinalIgnoreCase)) ??
                    badgesParts.FirstOrDefault(b =>
                        b.StartsWith("founder", StringComparison.OrdinalIgnoreCase));

        if (badge is null)
        {
            return null;
        }

        var slashIndex = badge.IndexOf('/');
        if (slashIndex < 0 || slashIndex + 1 >= badge.Length)
        {
            return 1;
        }

        var tierValue = badge[(slashIndex + 1)..];
        if (!int.TryParse(tierValue, out var level))
        {
            return tierValue.Equals("prime", StringComparison.OrdinalIgnoreCase) ? 1 : 1;
        }

        // "subscriber/3012" gives 3, "subscriber/2006" gives 2, and "subscriber/12" gives 1.
        if (level >= 3000)
        {
            return 3;
        }

        if (level >= 2000)
        {
            return 2;
        }

        return 1;
    }

    private void HandleMembershipEvents(string line)
    {
        // Names are taken from the text after the first " :", and any '@' before a name is
        // removed. Each 353 line raises its own UserListReceived carrying only the names in that
        // line.
        if (line.Contains(" 353 ", StringComparison.Ordinal))
        {
            var idx = line.IndexOf(" :", StringComparison.Ordinal);
            if (idx >= 0 && idx + 2 < line.Length)
            {
                var tail = line[(idx + 2)..];
                var names = tail.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                var users = new List<string>();
                foreach (var rawName in names)
                {
                    var cleaned = rawName.Trim();
                    if (cleaned.Length == 0)
                    {
                        continue;
                    }

                    // Strip the leading '@' role prefix
                    cleaned = cleaned.TrimStart('@');

                    users.Add(cleaned);
                }

                if (users.Count > 0)
                {
                    UserListReceived?.Invoke(this, users);
                }
            }
            return;
        }

        // JOIN and PART are matched case-insensitively, and only when a channel follows. An entry
        // for the bot's own login is dropped by comparing it with _username.
        if (line.IndexOf(" JOIN #", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var joined = ExtractUserFromPrefix(line);
            if (!string.IsNullOrWhiteSpace(joined) &&
                !joined.Equals(_username, StringComparison.OrdinalIgnoreCase))
            {
                UserJoined?.Invoke(this, joined);
            }

            return;
        }

        if (line.IndexOf(" PART #", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var parted = ExtractUserFromPrefix(line);
            if (!string.IsNullOrWhiteSpace(parted) &&
                !parted.Equals(_username, StringComparison.OrdinalIgnoreCase))
            {
                UserLeft?.Invoke(this, parted);
            }
        }
    }

    /// <summary>
    /// Each entry is stamped with the local time in HH:mm:ss. The directory is ensured on every
    /// call, and any failure is swallowed so logging never interrupts the read loop.
    /// </summary>
    private void LogIrc(string message)
    {
        try
        {
            AppStoragePaths.EnsureParentDirectory(_ircLogPath);
            File.AppendAllText(_ircLogPath, $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
        }
        catch
        {
            // ignore logging failures
        }
    }

    /// <summary>
    /// Works when the client was never connected or is already disconnected, because every step
    /// checks for null. Cancelling comes first, so the read loop treats the closed stream that
    /// follows as a requested close and does not report a lost connection.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_cts is not null && !_cts.IsCancellationRequested)
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
                // ignore cancellation failures
            }
        }

        try
        {
            _writer?.Dispose();
        }
        catch
        {
            // ignore IO errors on shutdown
        }

        try
        {
            _reader?.Dispose();
        }
        catch
        {
            // ignore IO errors on shutdown
        }

        try
        {
            _sslStream?.Close();
        }
        catch
        {
            // ignore IO errors on shutdown
        }

        try
        {
            _sslStream?.Dispose();
        }
        catch
        {
            // ignore IO errors on shutdown
        }

        try
        {
            _tcpClient?.Close();
        }
        catch
        {
            // ignore IO errors on shutdown
        }

        if (_readLoop is not null)
        {
            try
            {
                // Wait briefly for the read loop to finish
                await Task.WhenAny(_readLoop, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
            }
            catch
            {
                // ignore wait errors
            }
        }

        _reader = null;
        _writer = null;
        _sslStream = null;
        _tcpClient = null;
        _readLoop = null;

        // Disposed only after the wait, so the loop can still read its token while shutting down.
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Delegates to DisconnectAsync, so disposing and disconnecting leave the same state.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }
}
