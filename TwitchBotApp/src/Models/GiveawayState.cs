/*
 * Holds the state of one chat giveaway for data binding: the keyword, whether entries are open,
 * the entrant list and the wheel overlay settings. StartNew sets the keyword, opens entries and
 * clears earlier entrants and the last winner. TryAddEntry then admits each login once while
 * entries are open. CloseEntries stops new entries but keeps the giveaway active, and StopGiveaway
 * clears the keyword so that IsActive and CanDraw become false. Derived values such as CanDraw and
 * EntryCount store nothing themselves, so each setter that feeds them also raises their change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TwitchBotApp.Models;

public sealed class GiveawayState : INotifyPropertyChanged
{
    /// <summary>
    /// Logins already entered, compared without regard to case, so "Viewer" and "viewer" count as
    /// one entrant; ClearEntries and RemoveEntry keep it in step with Entries.
    /// </summary>
    private readonly HashSet<string> _entrants = new(StringComparer.OrdinalIgnoreCase);
    private bool _acceptingEntries;
    private bool _wheelVisible;
    private string _keyword = string.Empty;
    private string _lastWinner;
    private string _sceneName = "Giveaway";
    private bool _useCurrentScene = true;
    private string _sourceName = "Giveaway Wheel";
    private int _wheelWidth = 1280;
    private int _wheelHeight = 720;
    private string _activeSourceName;
    private string _activeSceneName;

    public ObservableCollection<GiveawayEntry> Entries { get; } = new();

    public GiveawayState()
    {
        // Any add, remove or clear on Entries changes the count-based properties, so bindings are
        // notified here instead of in each method that edits the collection.
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(EntryCount));
            OnPropertyChanged(nameof(HasEntries));
            OnPropertyChanged(nameof(CanDraw));
        };
    }

    public string Keyword
    {
        get => _keyword;
        private set
        {
            if (_keyword != value)
            {
                _keyword = value;
                OnPropertyChanged();
                // IsActive, KeywordDisplay and CanDraw are computed from the keyword, so they are
                // re-announced on every change, together with both entry-status properties.
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(KeywordDisplay));
                OnPropertyChanged(nameof(AcceptingEntries));
                OnPropertyChanged(nameof(AcceptingEntriesDisplay));
                OnPropertyChanged(nameof(CanDraw));
            }
        }
    }

    public string KeywordDisplay => string.IsNullOrWhiteSpace(Keyword) ? "(not set)" : Keyword;

    public string SceneName
    {
        get => _sceneName;
        set
        {
            if (_sceneName != value)
            {
                _sceneName = value;
                OnPropertyChanged();
            }
        }
    }

    public bool UseCurrentScene
    {
        get => _useCurrentScene;
        set
        {
            if (_useCurrentScene != value)
            {
                _useCurrentScene = value;
                OnPropertyChanged();
            }
        }
    }

    public string SourceName
    {
        get => _sourceName;
        set
        {
            if (_sourceName != value)
            {
                _sourceName = value;
                OnPropertyChanged();
            }
        }
    }

    public int WheelWidth
    {
        get => _wheelWidth;
        set
        {
            // The value is clamped before the comparison, so 5000 is stored as 3840 and 100 as
            // 200, and a clamped value equal to the current one raises no event.
            value = Math.Clamp(value, 200, 3840);
            if (_wheelWidth != value)
            {
                _wheelWidth = value;
                OnPropertyChanged();
            }
        }
    }

    public int WheelHeight
    {
        get => _wheelHeight;
        set
        {
            value = Math.Clamp(value, 200, 2160);
            if (_wheelHeight != value)
            {
                _wheelHeight = value;
                OnPropertyChanged();
            }
        }
    }

    public bool WheelVisible
    {
        get => _wheelVisible;
        set
        {
            if (_wheelVisible != value)
            {
                _wheelVisible = value;
                OnPropertyChanged();
                // A visible wheel blocks drawing and allows ending, so CanDraw, CanEndGiveaway and
                // WheelStatus change along with it.
                OnPropertyChanged(nameof(CanDraw));
                OnPropertyChanged(nameof(CanEndGiveaway));
                OnPropertyChanged(nameof(WheelStatus));
            }
        }
    }

    public string WheelStatus => WheelVisible ? "Visible in OBS" : "Hidden";

    public string LastWinner
    {
        get => _lastWinner;
        set
        {
            if (_lastWinner != value)
            {
                _lastWinner = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsActive => !string.IsNullOrWhiteSpace(Keyword);

    public bool AcceptingEntries
    {
        get => _acceptingEntries;
        private set
        {
            if (_acceptingEntries != value)
            {
                _acceptingEntries = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AcceptingEntriesDisplay));
            }
        }
    }

    public int EntryCount => Entries.Count;

    public bool HasEntries => Entries.Count > 0;

    /// <summary>
    /// Drawing needs at least one entry, a non-blank keyword and a wheel that is not already shown.
    /// </summary>
    public bool CanDraw => HasEntries && !WheelVisible && IsActive;

    public bool CanEndGiveaway => WheelVisible;

    public string AcceptingEntriesDisplay => AcceptingEntries ? "Yes" : "No";

    /// <summary>
    /// Unlike most properties here, these two setters raise no change notification; StartNew and
    /// StopGiveaway reset both to null.
    /// </summary>
    public string ActiveSourceName
    {
        get => _activeSourceName;
        set => _activeSourceName = value;
    }

    public string ActiveSceneName
    {
        get => _activeSceneName;
        set => _activeSceneName = value;
    }

    /// <summary>
    /// A blank keyword still opens entries, but it leaves IsActive false, so CanDraw stays false
    /// even once entries arrive.
    /// </summary>
    public void StartNew(string keyword)
    {
        Keyword = keyword;
        AcceptingEntries = true;
        ClearEntries();
        LastWinner = null;
        WheelVisible = false;
        ActiveSceneName = null;
        ActiveSourceName = null;
    }

    public void CloseEntries()
    {
        // When no keyword is set this does nothing; entries already collected are kept either way.
        if (!IsActive)
        {
            return;
        }

        AcceptingEntries = false;
    }

    /// <summary>
    /// Entries and LastWinner are left in place after the giveaway stops; only StartNew or
    /// ClearEntries removes them.
    /// </summary>
    public void StopGiveaway()
    {
        AcceptingEntries = false;
        Keyword = string.Empty;
        WheelVisible = false;
        ActiveSceneName = null;
        ActiveSourceName = null;
    }

    public void ClearEntries()
    {
        _entrants.Clear();
        Entries.Clear();
    }

    /// <summary>
    /// Returns false for a blank login or display name, when entries are closed, or for a login
    /// already entered in any casing; the HashSet Add both checks for and records the login in a
    /// single step.
    /// </summary>
    public bool TryAddEntry(string login, string displayName)
    {
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(displayName) || !AcceptingEntries)
        {
            return false;
        }

        if (!_entrants.Add(login))
        {
            return false;
        }

        Entries.Add(new GiveawayEntry
        {
            Login = login,
            DisplayName = displayName,
            EnteredAt = DateTimeOffset.Now
        });

        return true;
    }

    public bool RemoveEntry(GiveawayEntry entry)
    {
        if (entry is null)
        {
            return false;
        }

        // The login is freed before the entry is removed, so that viewer can enter again while
        // entries are still open.
        _entrants.Remove(entry.Login);
        return Entries.Remove(entry);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
