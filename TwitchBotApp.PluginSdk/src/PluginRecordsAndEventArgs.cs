namespace TwitchBotApp.PluginSdk;

/// <summary>
/// Immutable record; Files is a read-only view keyed by string, and the timestamp is kept as an ISO
/// 8601 text string rather than a parsed date.
/// </summary>
public sealed record ProfileSnapshot(
    string ProfileId,
    string Hash,
    IReadOnlyDictionary<string, string> Files,
    string CreatedAtUtcIso8601);

/// <summary>
/// Ok reports success; Error and Message are nullable, so a consumer must handle either being
/// absent in both outcomes.
/// </summary>
public sealed record ProfileImportResult(
    bool Ok,
    string CurrentHash,
    string? Error,
    string? Message);

/// <summary>
/// Defaults apply when a caller sets nothing: frames up to 1920 wide at JPEG quality 82.
/// </summary>
public sealed class RemoteVisualCaptureOptions
{
    public int MaxWidth { get; set; } = 1920;
    public int JpegQuality { get; set; } = 82;
}

/// <summary>
/// Source and frame sizes are separate because the frame may be scaled down from the source by
/// MaxWidth.
/// </summary>
public sealed class RemoteVisualFrame
{
    /// <summary>
    /// When false, the image fields keep their empty defaults and Message may say why.
    /// </summary>
    public bool IsAvailable { get; set; }
    public string? Message { get; set; }
    public string Format { get; set; } = "jpeg";
    public string ImageBase64 { get; set; } = string.Empty;
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public int FrameWidth { get; set; }
    public int FrameHeight { get; set; }
    public string CapturedAtUtcIso8601 { get; set; } = string.Empty;
    public string? Hash { get; set; }
}

/// <summary>
/// Type is an open string, so a consumer must tolerate values it does not recognise.
/// </summary>
public sealed class RemoteVisualInputEvent
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// X and Y are doubles, so positions need not be whole pixels.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public int Delta { get; set; }
    public int VirtualKey { get; set; }
    public int Buttons { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Enthält alle Daten zu einem eingehenden Twitch-Raid.
/// </summary>
public sealed class PluginRaidEventArgs : EventArgs
{
    /// <summary>Twitch-Login des Raider-Channels.</summary>
    public string RaiderLogin { get; init; } = string.Empty;

    /// <summary>Anzeigename des Raider-Channels.</summary>
    public string RaiderDisplayName { get; init; } = string.Empty;

    /// <summary>Anzahl der Zuschauer, die den Raid mitbrachten.</summary>
    public int ViewerCount { get; init; }
}

/// <summary>
/// Enthält alle Daten zu einem neuen Follow.
/// </summary>
public sealed class PluginFollowEventArgs : EventArgs
{
    /// <summary>Twitch-Login des Followers.</summary>
    public string UserLogin { get; init; } = string.Empty;

    /// <summary>Anzeigename des Followers.</summary>
    public string UserDisplayName { get; init; } = string.Empty;

    /// <summary>Zeitpunkt des Follows, falls vorhanden.</summary>
    public DateTimeOffset? FollowedAt { get; init; }
}

/// <summary>
/// Enthält alle Daten zu einem neuen oder wiederkehrenden Subscribe/Resub.
/// </summary>
public sealed class PluginSubscriptionEventArgs : EventArgs
{
    /// <summary>Twitch-Login des Subscribers.</summary>
    public string UserLogin { get; init; } = string.Empty;

    /// <summary>Anzeigename des Subscribers.</summary>
    public string UserDisplayName { get; init; } = string.Empty;

    /// <summary>Subscription-Stufe.</summary>
    public int Tier { get; init; }

    /// <summary>True bei Subscriber-Verlängerung, false bei erstem Sub.</summary>
    public bool IsResub { get; init; }

    /// <summary>Monate Gesamtsub.</summary>
    public int Months { get; init; } = 1;
}

/// <summary>
/// Enthält alle Daten zu Gift-Subs.
/// </summary>
public sealed class PluginSubscriptionGiftEventArgs : EventArgs
{
    /// <summary>Twitch-Login des beschenkenden Subs.</summary>
    public string UserLogin { get; init; } = string.Empty;

    /// <summary>Anzeigename des beschenkenden Subs.</summary>
    public string UserDisplayName { get; init; } = string.Empty;

    /// <summary>Subscription-Stufe.</summary>
    public int Tier { get; init; }

    /// <summary>Anzahl der verschenkten Subs.</summary>
    public int Total { get; init; }

    /// <summary>
    /// Nullable, so an event without a running total stays distinct from a total of zero.
    /// </summary>
    public int? CumulativeTotal { get; init; }

    /// <summary>Anonyme Gift-Subs haben keinen sendenden Twitch-User.</summary>
    public bool IsAnonymous { get; init; }
}

/// <summary>
/// Enthält alle Daten zu einem Cheer/Bits-Event.
/// </summary>
public sealed class PluginCheerEventArgs : EventArgs
{
    /// <summary>Twitch-Login des sendenden Users.</summary>
    public string UserLogin { get; init; } = string.Empty;

    /// <summary>Anzeigename des sendenden Users.</summary>
    public string UserDisplayName { get; init; } = string.Empty;

    /// <summary>Anzahl der Bits im Cheer.</summary>
    public int Bits { get; init; }

    /// <summary>Optionale Nachricht des Cheers.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// When true, the login and display name fields may stay at their empty defaults.
    /// </summary>
    public bool IsAnonymous { get; init; }
}
