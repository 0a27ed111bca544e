/*
 * Bindable row for one chat participant. The name and first-seen time are fixed at construction.
 * Duration text, name color and role label change only through the Update methods. Each private
 * setter raises PropertyChanged only when the value actually differs. A role change also raises it
 * for DisplayText, which is computed from RoleLabel and DisplayName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TwitchBotApp.Models;

public sealed class ChatParticipantEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Values shown before any Update call. UpdateColor falls back to the same #F2F2F2.
    /// </summary>
    private string _duration = "0s";
    private string _nameColor = "#F2F2F2";
    private string _roleLabel = string.Empty;
    public ChatParticipantEntry(string displayName, DateTimeOffset firstSeen)
    {
        DisplayName = displayName;
        FirstSeen = firstSeen;
    }
    public string DisplayName { get; }
    public DateTimeOffset FirstSeen { get; }
    public string Duration
    {
        get => _duration;
        private set
        {
            if (_duration != value)
            {
                _duration = value;
                OnPropertyChanged(nameof(Duration));
            }
        }
    }
    public string NameColor
    {
        get => _nameColor;
        private set
        {
            if (_nameColor != value)
            {
                _nameColor = value;
                OnPropertyChanged(nameof(NameColor));
            }
        }
    }
    public string RoleLabel
    {
        get => _roleLabel;
        private set
        {
            if (_roleLabel != value)
            {
                _roleLabel = value;
                OnPropertyChanged(nameof(RoleLabel));
                // DisplayText has no setter of its own, so its change notice must be raised here
                // or bound views keep the old label.
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }
    public string DisplayText => string.IsNullOrWhiteSpace(RoleLabel)
        ? DisplayName
        : $"{RoleLabel} {DisplayName}";

    /// <summary>
    /// The caller supplies the format, so this class fixes none. The notice fires only when the
    /// formatted text changes: two updates that both format to "5m" raise it once.
    /// </summary>
    public void UpdateDuration(TimeSpan timeInChat, Func<TimeSpan, string> formatter)
    {
        Duration = formatter(timeInChat);
    }
    public void UpdateColor(string? colorHex)
    {
        // A null, empty or whitespace color falls back to the default. Any other string is kept
        // without validation.
        var normalized = string.IsNullOrWhiteSpace(colorHex) ? "#F2F2F2" : colorHex;
        NameColor = normalized;
    }

    /// <summary>
    /// Broadcaster and Mod exclude each other, with broadcaster winning, while Vip and Sub are
    /// added independently. Broadcaster, moderator and subscriber flags give "[Broadcaster] [Sub]".
    /// No flags give an empty label, so DisplayText is just the name.
    /// </summary>
    public void UpdateRoles(bool isBroadcaster, bool isModerator, bool isVip, bool isSubscriber)
    {
        var roles = new List<string>();
        if (isBroadcaster)
        {
            roles.Add("[Broadcaster]");
        }
        else if (isModerator)
        {
            roles.Add("[Mod]");
        }
        if (isVip)
        {
            roles.Add("[Vip]");
        }
        if (isSubscriber)
        {
            roles.Add("[Sub]");
        }
        RoleLabel = string.Join(" ", roles);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
