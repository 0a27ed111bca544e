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
