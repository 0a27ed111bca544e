/*
 * Holds the settings and live state of a pick-a-card overlay game for data binding. Overlay
 * settings such as the scene, source, size, card count, colour, image and saved placement can be
 * set freely, while the round's progress changes only through StartGame, RecordSelection and
 * Reset. StartGame stores the player and the winning card and begins waiting for a guess.
 * RecordSelection stores the pick and builds the result text, and Reset ends the round and clears
 * its data. AwaitingGuess is computed from GameActive and SelectedCard, so both of those setters
 * raise its notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TwitchBotApp.Models;

public sealed class PickACardGameState : INotifyPropertyChanged
{
    private string _playerName = string.Empty;
    private string _sceneName = "Games";
    private bool _useCurrentScene = true;
    private string _sourceName = "Pick A Card";
    private int _width = 1280;
    private int _height = 720;
    private int _cardCount = 9;
    private string _cardColor = "#1E40AF";
    private string _customCardImagePath = string.Empty;
    private bool _useSavedPlacement;
    private ObsSceneItemTransform _savedPlacement;
    private int? _savedSceneItemIndex;
    private string _broadcasterProfileImageUrl;
    private bool _gameActive;
    private int? _winningCard;
    private int? _selectedCard;
    private string _statusMessage = "Game not started.";
    private string _playerLoginNormalized;
    private string _activeSceneName;
    private string _activeSourceName;

    public string PlayerName
    {
        get => _playerName;
        set
        {
            if (_playerName != value)
            {
                _playerName = value;
                OnPropertyChanged();
            }
        }
    }

    public string PlayerDisplay => string.IsNullOrWhiteSpace(PlayerName) ? "(not set)" : PlayerName;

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

    public int Width
    {
        get => _width;
        set
        {
            // The width is kept within 200 to 3840 before the comparison, so 4000 is stored as
            // 3840 and an out-of-range value that clamps to the current width raises no event.
            var clamped = Math.Clamp(value, 200, 3840);
            if (_width != clamped)
            {
                _width = clamped;
                OnPropertyChanged();
            }
        }
    }

    public int Height
    {
        get => _height;
        set
        {
            var clamped = Math.Clamp(value, 200, 2160);
            if (_height != clamped)
            {
                _height = clamped;
                OnPropertyChanged();
            }
        }
    }

    public bool UseSavedPlacement
    {
        get => _useSavedPlacement;
        set
        {
            if (_useSavedPlacement != value)
            {
                _useSavedPlacement = value;
                OnPropertyChanged();
            }
        }
    }

    public ObsSceneItemTransform SavedPlacement
    {
        get => _savedPlacement;
        set
        {
            // The comparison is by reference, so assigning a different object with equal values
            // still raises a change; setting null also clears SavedSceneItemIndex so that the
            // index is never kept without its placement.
            if (!ReferenceEquals(_savedPlacement, value))
            {
                _savedPlacement = value;
                if (_savedPlacement is null)
                {
                    SavedSceneItemIndex = null;
                }

                OnPropertyChanged();
            }
        }
    }

    public int? SavedSceneItemIndex
    {
        get => _savedSceneItemIndex;
        set
        {
            if (_savedSceneItemIndex != value)
            {
                _savedSceneItemIndex = value;
                OnPropertyChanged();
            }
        }
    }

    public int CardCount
    {
        get => _cardCount;
        set
        {
            // Only 12 and 15 are kept as given; any other value, such as 10 or 0, becomes 9.
            var clamped = value switch
            {
                12 => 12,
                15 => 15,
                _ => 9
            };

            if (_cardCount != clamped)
            {
                _cardCount = clamped;
                OnPropertyChanged();
            }
        }
    }

    public string CardColor
    {
        get => _cardColor;
        set
        {
            // Null or whitespace becomes empty and any other value is trimmed, so " #FF0000 " is
            // stored as "#FF0000"; the text is not checked as a colour.
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (_cardColor != normalized)
            {
                _cardColor = normalized;
                OnPropertyChanged();
            }
        }
    }

    public string CustomCardImagePath
    {
        get => _customCardImagePath;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (_customCardImagePath != normalized)
            {
                _customCardImagePath = normalized;
                OnPropertyChanged();
            }
        }
    }

    public string BroadcasterProfileImageUrl
    {
        get => _broadcasterProfileImageUrl;
        set
        {
            if (_broadcasterProfileImageUrl != value)
            {
                _broadcasterProfileImageUrl = value;
                OnPropertyChanged();
            }
        }
    }

    public bool GameActive
    {
        get => _gameActive;
        private set
        {
            if (_gameActive != value)
            {
                _gameActive = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AwaitingGuess));
            }
        }
    }

    /// <summary>
    /// True from StartGame until RecordSelection sets a card, and false again once Reset clears
    /// GameActive.
    /// </summary>
    public bool AwaitingGuess => GameActive && !_selectedCard.HasValue;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_statusMessage != value)
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }
    }

    public int? WinningCard
    {
        get => _winningCard;
        private set
        {
            if (_winningCard != value)
            {
                _winningCard = value;
                OnPropertyChanged();
            }
        }
    }

    public int? SelectedCard
    {
        get => _selectedCard;
        private set
        {
            if (_selectedCard != value)
            {
                _selectedCard = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AwaitingGuess));
            }
        }
    }

    public string PlayerLoginNormalized
    {
        get => _playerLoginNormalized;
        private set
        {
            if (_playerLoginNormalized != value)
            {
                _playerLoginNormalized = value;
                OnPropertyChanged();
            }
        }
    }

    public string ActiveSceneName
    {
        get => _activeSceneName;
        set
        {
            if (_activeSceneName != value)
            {
                _activeSceneName = value;
                OnPropertyChanged();
            }
        }
    }

    public string ActiveSourceName
    {
        get => _activeSourceName;
        set
        {
            if (_activeSourceName != value)
            {
                _activeSourceName = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// SelectedCard is cleared before GameActive is set, so AwaitingGuess turns true; with the
    /// default count of 9 the status reads "... to pick a card (1-9)...".
    /// </summary>
    public void StartGame(string playerName, string normalizedPlayer, int winningCard)
    {
        PlayerName = playerName;
        PlayerLoginNormalized = normalizedPlayer;
        WinningCard = winningCard;
        SelectedCard = null;
        GameActive = true;
        StatusMessage = $"Waiting for {PlayerDisplay} to pick a card (1-{CardCount})...";
    }

    public void RecordSelection(int cardNumber, bool isWinner)
    {
        // The caller decides whether the pick wins through isWinner. With card 3 chosen and
        // winning card 7, the text ends "chose card #3. Winning card was #7. Overlay will hide in
        // 30 seconds."
        SelectedCard = cardNumber;
        var suffix = isWinner
            ? $"{PlayerDisplay} found the winning card #{cardNumber}!"
            : $"{PlayerDisplay} chose card #{cardNumber}. Winning card was #{WinningCard}.";

        StatusMessage = suffix + " Overlay will hide in 30 seconds.";
    }

    /// <summary>
    /// PlayerName and the overlay settings are kept, and only the round's data is cleared; a null
    /// finalStatus brings back "Game not started.".
    /// </summary>
    public void Reset(string finalStatus = null)
    {
        GameActive = false;
        WinningCard = null;
        SelectedCard = null;
        PlayerLoginNormalized = null;
        ActiveSceneName = null;
        ActiveSourceName = null;
        StatusMessage = finalStatus ?? "Game not started.";
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
