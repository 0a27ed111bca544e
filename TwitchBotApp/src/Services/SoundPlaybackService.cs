/*
 * Plays sound files with WPF MediaPlayer and reports each playback's end through a Task. Playback
 * is always started on the application's dispatcher thread when one exists. Each player stays in a
 * list and a map until it ends, fails or is stopped. It is then closed and its task is completed
 * with true for a natural end and false otherwise. StopAll closes every active player the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace TwitchBotApp.Services;

public sealed class SoundPlaybackService
{
    private readonly List<MediaPlayer> _activePlayers = new();
    /// <summary>
    /// Maps each active player to the task source that PlayAsync returned, so CleanupPlayer can
    /// complete the right one.
    /// </summary>
    private readonly Dictionary<MediaPlayer, TaskCompletionSource<bool>> _playerTasks = new();

    /// <summary>
    /// A blank or missing path completes at once with no sound. Otherwise the task completes when
    /// the media ends, fails or is stopped. RunContinuationsAsynchronously keeps awaiting code from
    /// running inside the player event handlers.
    /// </summary>
    public Task PlayAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Task.CompletedTask;

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = Application.Current?.Dispatcher;
        // MediaPlayer is a dispatcher-bound object, so calls from another thread are sent
        // synchronously to the UI thread; with no application, playback starts on the caller's
        // thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(() => StartPlayback(filePath, tcs));
        else
            StartPlayback(filePath, tcs);

        return tcs.Task;
    }

    public void Play(string filePath)
    {
        // Non-awaited wrapper.
        _ = PlayAsync(filePath);
    }

    public void StopAll()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(CloseAll);
            return;
        }

        CloseAll();
    }

    private void StartPlayback(string filePath, TaskCompletionSource<bool> tcs)
    {
        try
        {
            var player = new MediaPlayer();
            // Playback starts only once the file has opened.
            player.MediaOpened += (_, _) => player.Play();
            player.MediaEnded += (_, _) => CleanupPlayer(player, true);
            player.MediaFailed += (_, _) => CleanupPlayer(player, false);
            player.Open(new Uri(filePath, UriKind.Absolute));
            // Keeping the player in the list holds a reference until it finishes.
            _activePlayers.Add(player);
            _playerTasks[player] = tcs;
        }
        catch
        {
            // Opening can throw, for example on a relative path that cannot form an absolute Uri;
            // the task then completes with false.
            tcs.TrySetResult(false);
        }
    }

    private void CleanupPlayer(MediaPlayer player, bool success)
    {
        player.Stop();
        player.Close();
        _activePlayers.Remove(player);
        if (_playerTasks.Remove(player, out var tcs))
            tcs.TrySetResult(success);
    }

    private void CloseAll()
    {
        // ToArray copies the list first, because CleanupPlayer removes each player from it during
        // the loop.
        foreach (var player in _activePlayers.ToArray())
        {
            CleanupPlayer(player, false);
        }
    }
}
