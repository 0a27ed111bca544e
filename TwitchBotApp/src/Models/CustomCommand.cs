/*
 * Models a chat command. CustomCommand holds the trigger, response, access level, timing,
 * quick-board and hotkey options, optional conditional responses and an ordered list of
 * CommandStep entries. Each step has a kind plus fields for a response, delay and target ids.
 * Read-only label properties derive display text from these values. Each Clone deep-copies the
 * nested collections, so a copy can be edited without touching the original.
 */
using System.Collections.ObjectModel;

namespace TwitchBotApp.Models;

/// <summary>
/// A response paired with a condition and an optional role. Id defaults to a GUID in "N" form, 32
/// hex digits with no hyphens, and Clone keeps the same Id.
/// </summary>
public sealed class CommandConditionalResponse
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public CommandConditionType Condition { get; set; }

    public string? RoleId { get; set; }

    public string? RoleName { get; set; }

    public string Response { get; set; } = string.Empty;

    public CommandConditionalResponse Clone()
    {
        return new CommandConditionalResponse
        {
            Id = Id,
            Condition = Condition,
            RoleId = RoleId,
            RoleName = RoleName,
            Response = Response
        };
    }
}

/// <summary>
/// Holds fields for every step kind side by side, next to StepType.
/// </summary>
public sealed class CommandStep
{
    public CommandStepType StepType { get; set; }

    public string Response { get; set; } = string.Empty;

    public bool UseConditionalResponses { get; set; }

    public ObservableCollection<CommandConditionalResponse> ConditionalResponses { get; set; } = [];

    public int DelaySeconds { get; set; }

    public int DelayMilliseconds { get; set; }

    public string? SoundId { get; set; }

    public string? ObsActionName { get; set; }

    public string? CommandTrigger { get; set; }

    public string? VideoId { get; set; }

    /// <summary>
    /// ConditionalResponses must be non-null, since Select is called on it directly. Each entry is
    /// cloned into a new collection.
    /// </summary>
    public CommandStep Clone()
    {
        return new CommandStep
        {
            StepType = StepType,
            Response = Response,
            UseConditionalResponses = UseConditionalResponses,
            ConditionalResponses = new ObservableCollection<CommandConditionalResponse>(ConditionalResponses.Select(r => r.Clone())),
            DelaySeconds = DelaySeconds,
            DelayMilliseconds = DelayMilliseconds,
            SoundId = SoundId,
            ObsActionName = ObsActionName,
            CommandTrigger = CommandTrigger,
            VideoId = VideoId
        };
    }
}

public sealed class CustomCommand
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Trigger { get; set; } = string.Empty;

    public string Response { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public bool IsTimed { get; set; }

    public int TimedIntervalMinutes { get; set; } = 30;

    public CommandAccessLevel AccessLevel { get; set; }

    public string? RequiredRoleId { get; set; }

    public string? RequiredRoleName { get; set; }

    public bool UseConditionalResponses { get; set; }

    public ObservableCollection<CommandConditionalResponse> ConditionalResponses { get; set; } = [];

    public bool AddToQuickBoard { get; set; }

    public int? HotkeyNumber { get; set; }

    public string IconColor { get; set; } = "#18C3F8";

    public string? SoundId { get; set; }

    /// <summary>
    /// For CustomRole a RequiredRoleName of "Regulars" gives "Role: Regulars", and a blank name
    /// gives "Role". Enum values not listed fall back to ToString.
    /// </summary>
    public string AccessLevelLabel => AccessLevel switch
    {
        CommandAccessLevel.Everyone => "Everyone",
        CommandAccessLevel.SubTier1 => "Sub tier 1",
        CommandAccessLevel.SubTier2 => "Sub tier 2",
        CommandAccessLevel.SubTier3 => "Sub tier 3",
        CommandAccessLevel.Vip => "VIP",
        CommandAccessLevel.Moderator => "Moderator",
        CommandAccessLevel.Broadcaster => "Broadcaster",
        CommandAccessLevel.CustomRole => string.IsNullOrWhiteSpace(RequiredRoleName) ? "Role" : $"Role: {RequiredRoleName}",
        _ => AccessLevel.ToString()
    };

    /// <summary>
    /// Shows the first Response step's text. Only a missing step or null Steps fall back to
    /// Response, so a step with empty text previews as empty.
    /// </summary>
    public string ResponsePreview =>
        Steps?.FirstOrDefault(s => s.StepType == CommandStepType.Response)?.Response
        ?? Response;

    /// <summary>
    /// Two or more steps give "Multi-step" whatever their kinds. A single Response step gives
    /// "Text". No steps, null Steps, or one non-response step give "None".
    /// </summary>
    public string ResponseTypeLabel => Steps is { Count: > 1 }
        ? "Multi-step"
        : Steps?.FirstOrDefault(s => s.StepType == CommandStepType.Response) is null
            ? "None"
            : "Text";

    /// <summary>
    /// Both labels are fixed at "n/a" and read no state.
    /// </summary>
    public string CooldownLabel => "n/a";

    public string LastEditedLabel => "n/a";

    public ObservableCollection<CommandStep> Steps { get; set; } = [];

    /// <summary>
    /// Id is kept, so the copy has the same identity. Steps and conditional responses are cloned
    /// one by one, and both collections must be non-null.
    /// </summary>
    public CustomCommand Clone()
    {
        return new CustomCommand
        {
            Id = Id,
            Trigger = Trigger,
            Response = Response,
            IsEnabled = IsEnabled,
            IsTimed = IsTimed,
            TimedIntervalMinutes = TimedIntervalMinutes,
            AccessLevel = AccessLevel,
            RequiredRoleId = RequiredRoleId,
            RequiredRoleName = RequiredRoleName,
            UseConditionalResponses = UseConditionalResponses,
            ConditionalResponses = new ObservableCollection<CommandConditionalResponse>(ConditionalResponses.Select(r => r.Clone())),
            AddToQuickBoard = AddToQuickBoard,
            HotkeyNumber = HotkeyNumber,
            SoundId = SoundId,
            IconColor = IconColor,
            Steps = new ObservableCollection<CommandStep>(Steps.Select(s => s.Clone()))
        };
    }
}
