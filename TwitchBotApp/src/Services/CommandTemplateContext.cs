using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwitchBotApp.Services;

/// <summary>
/// Values handed to command reply templates. The list, counter and participant collections may be
/// null, so template code has to allow for them being absent.
/// </summary>
public sealed record CommandTemplateContext(
    string UserName,
    string Channel,
    string BotName,
    string FullMessage,
    string Arguments,
    string MentionedUser,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? CustomLists,
    IReadOnlyDictionary<string, int>? CustomCounters,
    IReadOnlyList<string>? ChatParticipants);
