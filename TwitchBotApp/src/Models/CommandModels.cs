/*
 * Enumerations for command access, step and condition kinds, chatter role bits, pricing and
 * tracking modes.
 */
using System;

namespace TwitchBotApp.Models;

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

public enum CommandConditionType
{
    HasRole,
    NotHasRole
}

/// <summary>
/// Each role occupies its own bit, so several roles combine with bitwise OR; None means zero.
/// </summary>
[Flags]
public enum TmiChatterRoleFlags
{
    None = 0,
    Broadcaster = 1 << 0,
    Moderator = 1 << 1,
    Vip = 1 << 2
}

public enum IncrementalPricingMode
{
    FixedAmount = 0,
    Percentage = 1
}

public enum PlusProgramTrackingMode
{
    Daily,
    Event
}
