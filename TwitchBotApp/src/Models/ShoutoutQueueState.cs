/*
 * Holds the shoutout queue as an observable list, together with bindable status fields that raise
 * PropertyChanged only when a value actually changes. Enqueue appends to the end after rejecting
 * blank input and logins already present, and Peek and Dequeue both work at index zero, so entries
 * leave in arrival order. Every change to Entries, whether made here or directly on the
 * collection, re-announces QueueCount and HasEntries through the handler attached in the
 * constructor. The derived NextAvailableDisplay and IsIdle are announced together with the values
 * they depend on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;

namespace TwitchBotApp.Models;

public sealed class ShoutoutQueueState : System.ComponentModel.INotifyPropertyChanged
{
    private bool _enabled;
    /// <summary>
    /// Starts as "!shoutout", but ApplySettings replaces it, with an empty string when no settings
    /// are given.
    /// </summary>
    private string _triggerCommand = "!shoutout";
    private DateTimeOffset? _nextAvailableAtUtc;
    private string _status = "Idle";
    private string? _lastShoutoutLogin;
    private string? _lastShoutoutDisplayName;
    private bool _isProcessing;

    public ObservableCollection<ShoutoutQueueEntry> Entries { get; } = new();

    public ShoutoutQueueState()
    {
        // QueueCount and HasEntries are computed, so without this subscription bound views would
        // never learn that the count changed.
        Entries.CollectionChanged += Entries_CollectionChanged;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled != value)
            {
                _enabled = value;
                OnPropertyChanged();
            }
        }
    }

    public string TriggerCommand
    {
        get => _triggerCommand;
        set
        {
            // A null value becomes an empty string and surrounding spaces are removed, so " !so "
            // is stored as "!so"; assigning the same text again with extra spaces raises no event.
            var normalized = value?.Trim() ?? string.Empty;
            if (_triggerCommand != normalized)
            {
                _triggerCommand = normalized;
                OnPropertyChanged();
            }
        }
    }

    public DateTimeOffset? NextAvailableAtUtc
    {
        get => _nextAvailableAtUtc;
        set
        {
            if (_nextAvailableAtUtc != value)
            {
                _nextAvailableAtUtc = value;
                OnPropertyChanged();
                // NextAvailableDisplay depends on this value, so it is announced here as well.
                OnPropertyChanged(nameof(NextAvailableDisplay));
            }
        }
    }

    /// <summary>
    /// A null time displays as "Now"; otherwise the UTC value is shown in local short time.
    /// </summary>
    public string NextAvailableDisplay => NextAvailableAtUtc?.ToLocalTime().ToString("t") ?? "Now";

    public string? LastShoutoutLogin
    {
        get => _lastShoutoutLogin;
        set
        {
            if (_lastShoutoutLogin != value)
            {
                _lastShoutoutLogin = value;
                OnPropertyChanged();
            }
        }
    }

    public string? LastShoutoutDisplayName
    {
        get => _lastShoutoutDisplayName;
        set
        {
            if (_lastShoutoutDisplayName != value)
            {
                _lastShoutoutDisplayName = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            if (_isProcessing != value)
            {
                _isProcessing = value;
                OnPropertyChanged();
                // IsIdle is derived from this flag, so both names are raised together.
                OnPropertyChanged(nameof(IsIdle));
            }
        }
    }

    public bool IsIdle => !IsProcessing;

    public string Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                _status = value;
                OnPropertyChanged();
            }
        }
    }

    public int QueueCount => Entries.Count;

    public bool HasEntries => Entries.Count > 0;

    /// <summary>
    /// Returns false and changes nothing when the login or display name is blank or the login is
    /// already queued; the requester name is not checked and may be empty.
    /// </summary>
    public bool Enqueue(string login, string displayName, string requestedByDisplayName)
    {
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(displayName))
        {
            return false;
        }

        if (ContainsLogin(login))
        {
            return false;
        }

        Entries.Add(new ShoutoutQueueEntry
        {
            Login = login,
            DisplayName = displayName,
            RequestedByDisplayName = requestedByDisplayName,
            QueuedAt = DateTimeOffset.Now
        });

        return true;
    }

    public bool ContainsLogin(string login)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            return false;
        }

        foreach (var entry in Entries)
        {
            // Comparison ignores case, so "Alice" and "alice" count as the same login.
            if (string.Equals(entry.Login, login, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public ShoutoutQueueEntry? Peek()
    {
        // Leaves the entry in place, unlike Dequeue.
        return Entries.Count > 0 ? Entries[0] : null;
    }

    public ShoutoutQueueEntry? Dequeue()
    {
        if (Entries.Count == 0)
        {
            return null;
        }

        var first = Entries[0];
        // Removing index zero shifts the rest forward and raises CollectionChanged, which
        // refreshes the count properties.
        Entries.RemoveAt(0);
        return first;
    }

    public bool Remove(ShoutoutQueueEntry? entry)
    {
        if (entry is null)
        {
            return false;
        }

        // The entry type does not override equality, so only that exact instance is removed; a
        // different object with the same login is not matched.
        return Entries.Remove(entry);
    }

    public void Clear()
    {
        Entries.Clear();
    }

    /// <summary>
    /// A null settings object disables the queue and empties the trigger; queued entries are left
    /// as they are.
    /// </summary>
    public void ApplySettings(ShoutoutQueueSettings? settings)
    {
        Enabled = settings?.Enabled ?? false;
        TriggerCommand = settings?.TriggerCommand ?? string.Empty;
    }

    private void Entries_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(QueueCount));
        OnPropertyChanged(nameof(HasEntries));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
