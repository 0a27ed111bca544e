namespace TwitchBotApp.PluginSdk;

/// <summary>
/// Levels up to Broadcaster are ordered by enum value; CustomRole sits after them.
/// </summary>
public enum CommandAccessLevel
{
    Everyone,
    SubTier1,
    SubTier2,
    SubTier3,
    Vip,
    Moderator,
    Broadcaster,
    CustomRole
}

public enum CommandStepType
{
    Response,
    Delay,
    Sound,
    ObsAction,
    RunCommand,
    Video
}

/// <summary>
/// HasRole and NotHasRole are opposite tests on the same role check.
/// </summary>
public enum CommandConditionType
{
    HasRole,
    NotHasRole
}

/// <summary>
/// Handle for anything a plugin registers with the host; disposing it removes the registration.
/// </summary>
public interface IPluginRegistration : IDisposable
{
}

/// <summary>
/// One chat line as a plugin sees it.
/// </summary>
public sealed class ChatMessage
{
    public string Login { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public bool IsBroadcaster { get; init; }
    public bool IsModerator { get; init; }
    public bool IsVip { get; init; }
    public bool IsSubscriber { get; init; }
}

/// <summary>
/// What a command handler receives: the command key without "!", the text after the first space
/// (or ""), and the chat line itself.
/// </summary>
public sealed class ChatCommandContext
{
    public string Command { get; init; } = string.Empty;
    public string Arguments { get; init; } = string.Empty;
    public ChatMessage Message { get; init; } = new();
}

public sealed record CommandConditionalResponseDefinition(
    string Id,
    CommandConditionType Condition,
    string? RoleId,
    string? RoleName,
    string Response);

public sealed record CommandStepDefinition(
    CommandStepType StepType,
    string Response,
    bool UseConditionalResponses,
    IReadOnlyList<CommandConditionalResponseDefinition> ConditionalResponses,
    int DelaySeconds,
    int DelayMilliseconds,
    string? SoundId,
    string? ObsActionName,
    string? CommandTrigger,
    string? VideoId);

public sealed record CustomCommandDefinition(
    string Id,
    string Trigger,
    string Response,
    bool IsEnabled,
    bool IsTimed,
    int TimedIntervalMinutes,
    CommandAccessLevel AccessLevel,
    string? RequiredRoleId,
    string? RequiredRoleName,
    bool UseConditionalResponses,
    IReadOnlyList<CommandConditionalResponseDefinition> ConditionalResponses,
    bool AddToQuickBoard,
    int? HotkeyNumber,
    string? SoundId,
    IReadOnlyList<CommandStepDefinition> Steps);
