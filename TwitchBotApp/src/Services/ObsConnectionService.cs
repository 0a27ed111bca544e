/*
 * Drives OBS over the obs-websocket v5 JSON protocol. Each public method opens its own socket,
 * completes the Hello/Identify handshake, sends one or more requests and then closes, so no
 * connection outlives a call. Every request carries a fresh GUID id, and SendRequestAsync waits
 * for the response that echoes that id. Most request failures come back as false, null, zero or an
 * empty list, though a few methods rethrow OBS's rejection comment as InvalidOperationException.
 * The only shared state is two per-input maps used by sound playback: a generation counter bumped
 * on each play, and the cancellation source of the background task that later stops and empties
 * the input.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// No socket is kept between calls, so concurrent callers each get their own connection. The only
/// state that calls share is the two concurrent dictionaries below.
/// </summary>
public sealed class ObsConnectionService
{
    /// <summary>
    /// Scene that sound playback creates on demand and then nests as a source into every other
    /// scene, so a sound is heard in whichever scene is live.
    /// </summary>
    private const string SoundboardSceneName = "DalbeRio Soundboard";
    /// <summary>
    /// One media input is reused for every sound, so starting a new sound replaces the file of the
    /// previous one. The generation counter is what lets an older unload task recognise that its
    /// clip has been replaced.
    /// </summary>
    private const string SoundInputName = "DalbeRio_Sound";
    /// <summary>
    /// Maps an input name to the cancellation source of its pending unload task. Keys compare
    /// case-insensitively, matching how the rest of the class compares OBS names. Because each
    /// schedule first cancels and removes the previous entry, there is at most one entry per input.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _mediaUnloadTokensByInput =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Play counter per input. IncrementMediaGeneration raises it just before each restart, and a
    /// waiting unload task that reads a value different from the one it captured gives up. Example:
    /// play A captures 1 and play B captures 2; A's task then reads 2 and returns without stopping
    /// or emptying the input.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _mediaGenerationByInput =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fire-and-forget form. It returns as soon as playback is triggered and leaves stopping and
    /// unloading the input to a background task.
    /// </summary>
    public Task<bool> PlaySoundAsync(
        string soundId,
        string soundName,
        string filePath,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        return PlaySoundAsync(soundId, soundName, filePath, settings, waitForCompletion: false, cancellationToken);
    }

    /// <summary>
    /// Plays a file in a scene and input chosen by the caller, over one connection. It ensures the
    /// scene exists, creates or reuses an ffmpeg media input and its scene item, overwrites the
    /// file and looping settings, then sends a restart action. Unlike sound playback it records no
    /// generation and schedules no unload, so the input keeps the file until the caller changes it.
    /// Blank arguments, a failed connection or any failed setup step give false; otherwise the
    /// result is the success of the restart request.
    /// </summary>
    public async Task<bool> PlayMediaSourceAsync(
        string sceneName,
        string inputName,
        string filePath,
        ObsSettings settings,
        bool looping = false,
        bool sceneItemEnabled = true,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) ||
            string.IsNullOrWhiteSpace(inputName) ||
            string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // A null client means the connection, the handshake or the authentication failed. `using`
        // disposes the socket on every return path, including the early returns below that skip
        // CloseAsync.
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        if (!await EnsureSceneExistsAsync(client, sceneName, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        if (!await EnsureMediaInputAsync(
                client,
                sceneName,
                inputName,
                filePath,
                looping,
                sceneItemEnabled,
                cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // Merges the same settings again with overlay set, so the input holds this file and
        // looping flag whether it was just created or was reused.
        if (!await UpdateMediaInputSettingsAsync(client, inputName, filePath, looping, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // Short pause between the settings write and the restart; the play request is sent only
        // after it. A cancellation during the pause throws TaskCanceledException to the caller.
        await Task.Delay(TimeSpan.FromMilliseconds(75), cancellationToken).ConfigureAwait(false);

        // RESTART plays the file from its beginning, even if the input was already playing.
        var playResponse = await SendRequestAsync(
            client,
            "TriggerMediaInputAction",
            new
            {
                inputName,
                mediaAction = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_RESTART"
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Play media source", cancellationToken).ConfigureAwait(false);
        return playResponse?.Success ?? false;
    }

    /// <summary>
    /// Polls the input's media state until it reports playing or paused, opening a new connection
    /// for every poll through GetMediaStateAsync. The default timeout is 5 seconds; with 200 ms
    /// between polls that allows at most about 25 checks, and fewer when connections are slow. A
    /// blank name, a timeout or a cancellation gives false.
    /// </summary>
    public async Task<bool> WaitForMediaToStartAsync(
        string inputName,
        ObsSettings settings,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        // The deadline is fixed once from UTC wall-clock time. The `<=` comparison still allows a
        // poll at the exact deadline.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(5));
        while (DateTime.UtcNow <= deadline && !cancellationToken.IsCancellationRequested)
        {
            var state = await GetMediaStateAsync(inputName, settings, cancellationToken).ConfigureAwait(false);
            // Paused counts as started, so a clip that was paused right after it began still ends
            // the wait with true.
            if (string.Equals(state, "OBS_MEDIA_STATE_PLAYING", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "OBS_MEDIA_STATE_PAUSED", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A cancellation during the delay becomes false instead of an exception. A
            // cancellation raised inside GetMediaStateAsync's request is not caught here and
            // propagates to the caller.
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Succeeds only when the connection and the Identify step both complete, which includes
    /// password authentication when the server asks for it. No request is sent.
    /// </summary>
    public async Task<bool> TestConnectionAsync(ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Test complete", cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Plays a file through the shared sound input of the soundboard scene. In order it ensures the
    /// scene exists, nests it into every other scene, cancels any pending unload, creates or
    /// refreshes the input with the new file, sets monitoring to monitor-and-output, bumps the
    /// generation, restarts playback and closes the socket. It then either schedules a background
    /// unload or, with waitForCompletion, waits for the clip to end and unloads before returning.
    /// </summary>
    public async Task<bool> PlaySoundAsync(
        string soundId,
        string soundName,
        string filePath,
        ObsSettings settings,
        bool waitForCompletion,
        CancellationToken cancellationToken = default)
    {
        // The id and name take no part in playback; these discards only mark the parameters as
        // read.
        _ = soundId;
        _ = soundName;

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        if (!await EnsureSceneExistsAsync(client, SoundboardSceneName, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // Nests the soundboard scene into every other scene as a source, so the sound is audible
        // on whichever scene is on program.
        if (!await EnsureSceneLinkedAsync(client, SoundboardSceneName, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        var inputName = SoundInputName;
        // Cancelled before the input is rewritten, so an unload task from the previous sound
        // cannot stop the input or clear its file partway through this setup.
        CancelMediaUnload(inputName);
        if (!await EnsureSoundInputAsync(client, SoundboardSceneName, inputName, filePath, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        if (!await UpdateSoundInputSettingsAsync(client, inputName, filePath, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        await Task.Delay(TimeSpan.FromMilliseconds(75), cancellationToken).ConfigureAwait(false);
        // Monitor-and-output makes the clip audible both locally and in the output. A failure here
        // aborts playback before any restart is sent.
        var monitorResponse = await SendRequestAsync(
            client,
            "SetInputAudioMonitorType",
            new
            {
                inputName,
                monitorType = "OBS_MONITORING_TYPE_MONITOR_AND_OUTPUT"
            },
            cancellationToken).ConfigureAwait(false);
        if (monitorResponse?.Success != true)
        {
            return false;
        }

        // Raised after setup but before the restart and captured here, so the unload work started
        // below belongs to exactly this play and no earlier one.
        var generation = IncrementMediaGeneration(inputName);

        var playResponse = await SendRequestAsync(
            client,
            "TriggerMediaInputAction",
            new
            {
                inputName,
                mediaAction = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_RESTART"
            },
            cancellationToken).ConfigureAwait(false);

        // The control socket is closed before any waiting starts; the unload path opens its own
        // connections.
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Play sound", cancellationToken).ConfigureAwait(false);

        // Only a successful restart leads to unload work. When the restart fails, the input keeps
        // the new file and no unload is scheduled.
        if (playResponse?.Success ?? false)
        {
            // The background unload is linked to the caller's token, so cancelling that token
            // later also cancels the pending unload.
            if (!waitForCompletion)
            {
                ScheduleMediaUnload(inputName, settings, generation, cancellationToken);
            }
            if (waitForCompletion)
            {
                // Waiting form: it returns only after the clip has ended, the 90 second fallback
                // for an unreadable state has passed, or the 5 minute cap was reached, and the
                // input has then been stopped and emptied. Unload errors are swallowed inside, so
                // this path still returns true.
                await WaitForMediaToEndThenUnloadAsync(inputName, settings, generation, cancellationToken).ConfigureAwait(false);
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Polls every 250 ms, one connection per poll, until the input reports stopped, ended or none,
    /// and then returns true. It returns false when maxWait (5 minutes by default) runs out, when
    /// cancelled, or when the state is still unreadable after 90 seconds. Unlike
    /// WaitForMediaToEndThenUnloadAsync it checks no generation and never unloads anything.
    /// </summary>
    public async Task<bool> WaitForMediaToEndAsync(
        string inputName,
        ObsSettings settings,
        TimeSpan? maxWait = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        // Elapsed time is measured from entry, so the connection time of every poll counts against
        // both limits.
        var startedUtc = DateTimeOffset.UtcNow;
        var fallbackUnloadAfter = TimeSpan.FromSeconds(90);
        var waitLimit = maxWait ?? TimeSpan.FromMinutes(5);
        while (!cancellationToken.IsCancellationRequested)
        {
            var elapsed = DateTimeOffset.UtcNow - startedUtc;
            if (elapsed > waitLimit)
            {
                return false;
            }

            string? state = null;
            try
            {
                state = await GetMediaStateAsync(inputName, settings, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Ignore transient status errors and use fallback unload below.
            }

            // NONE counts as finished, which also covers an input whose file has already been
            // cleared.
            if (string.Equals(state, "OBS_MEDIA_STATE_STOPPED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "OBS_MEDIA_STATE_ENDED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "OBS_MEDIA_STATE_NONE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A null state after 90 seconds ends the wait with false, while a null state before
            // that just keeps polling. Example: with OBS unreachable, the first poll past 90 s
            // returns false; a clip that keeps reporting PLAYING keeps the loop going up to the 5
            // minute limit.
            if (state == null && elapsed > fallbackUnloadAfter)
            {
                return false;
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs one configured action over a fresh connection. An unhandled action type or any failed
    /// request gives false.
    /// </summary>
    public async Task<bool> ExecuteActionAsync(ObsAction action, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var success = await ExecuteActionInternalAsync(client, action, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Action complete", cancellationToken).ConfigureAwait(false);
        return success;
    }

    /// <summary>
    /// Creates or updates the asset's browser source and sets the visibility of its scene item, all
    /// on one connection. ShowBrowserSourceInternalAsync holds the chain of fallbacks.
    /// </summary>
    public async Task<bool> ShowBrowserSourceAsync(BrowserSourceAsset asset, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var success = await ShowBrowserSourceInternalAsync(client, asset, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Browser source complete", cancellationToken).ConfigureAwait(false);
        return success;
    }

    /// <summary>
    /// Writes the asset's URL, size, local-file and audio-routing settings with overlay, so other
    /// settings the source already has are kept. local_file is sent as null when the asset does not
    /// use a local file. A rejection carrying a comment throws from MergeInputSettingsAsync.
    /// </summary>
    public async Task<bool> UpdateBrowserSourceSettingsAsync(BrowserSourceAsset asset, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        if (asset == null || string.IsNullOrWhiteSpace(asset.SourceName))
        {
            return false;
        }

        return await MergeInputSettingsAsync(
            asset.SourceName,
            new
            {
                url = asset.GetResolvedUrl(),
                width = asset.Width,
                height = asset.Height,
                is_local_file = asset.UseLocalFile,
                local_file = asset.UseLocalFile ? asset.PathOrUrl : null,
                reroute_audio = asset.EnableAudio
            },
            "Update browser source settings",
            settings,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merges only the text into a text input (GDI+/FreeType "text" setting).
    /// </summary>
    public async Task<bool> SetTextInputTextAsync(
        string inputName,
        string text,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        // A null text is sent as an empty string, so the call clears the text rather than skipping
        // it.
        return await MergeInputSettingsAsync(inputName, new { text = text ?? string.Empty }, "Set text input", settings, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> UpdateBrowserSourceDimensionsAsync(
        string inputName,
        int width,
        int height,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative sizes are rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(inputName) || width <= 0 || height <= 0)
        {
            return false;
        }

        return await MergeInputSettingsAsync(inputName, new { width, height }, "Update browser source dimensions", settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merges the given settings into the input (overlay = true) on its own connection. A
    /// rejection with a comment throws InvalidOperationException; otherwise a failure returns false.
    /// </summary>
    private async Task<bool> MergeInputSettingsAsync(
        string inputName,
        object inputSettings,
        string closeReason,
        ObsSettings settings,
        CancellationToken cancellationToken)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        // overlay true merges these keys into the input's current settings instead of replacing
        // the whole settings object.
        var requestData = new
        {
            inputName,
            inputSettings,
            overlay = true
        };

        var response = await SendRequestAsync(client, "SetInputSettings", requestData, cancellationToken).ConfigureAwait(false);

        // The socket is closed before the response is examined, so the throw below happens after
        // the close.
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, closeReason, cancellationToken).ConfigureAwait(false);
        if (response?.Success ?? false)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(response?.Error))
        {
            throw new InvalidOperationException(response.Error);
        }

        return false;
    }

    /// <summary>
    /// OBS addresses scene items by numeric id, so the source name is first resolved with
    /// GetSceneItemId. If that lookup fails, the socket is closed and false returned.
    /// </summary>
    public async Task<bool> SetSceneItemEnabledAsync(
        string sceneName,
        string sourceName,
        bool enabled,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item enabled", cancellationToken).ConfigureAwait(false);
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "SetSceneItemEnabled",
            new
            {
                sceneName,
                sceneItemId = sceneItemId.Value,
                sceneItemEnabled = enabled
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item enabled", cancellationToken).ConfigureAwait(false);
        return response?.Success ?? false;
    }

    /// <summary>
    /// A blank name, a failed connection or a rejected request all give false; OBS's rejection
    /// comment is not reported.
    /// </summary>
    public async Task<bool> SetInputMutedAsync(
        string inputName,
        bool muted,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "SetInputMute",
            new
            {
                inputName,
                inputMuted = muted
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set input mute", cancellationToken).ConfigureAwait(false);
        return response?.Success ?? false;
    }

    /// <summary>
    /// Removes the input, then polls GetInputList on the same socket up to 10 times, 100 ms apart,
    /// until the name is gone, so true means the removal was observed and not only accepted.
    /// Example: a name still listed on all 10 checks gives false after roughly one second plus
    /// request time, and writes a log entry.
    /// </summary>
    public async Task<bool> RemoveInputWithRetriesAsync(
        string inputName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "RemoveInput",
            new
            {
                inputName
            },
            cancellationToken).ConfigureAwait(false);
        // A rejected remove is logged when OBS supplies a comment, and the method ends without
        // polling.
        if (response?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(response?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput failed for '{inputName}': {response.Error}");
            }

            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Remove input retry", cancellationToken).ConfigureAwait(false);
            return false;
        }

        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (!await InputExistsAsync(client, inputName, cancellationToken).ConfigureAwait(false))
            {
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Remove input retry", cancellationToken).ConfigureAwait(false);
                return true;
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        TwitchDiagnosticsLog.Write($"OBS RemoveInput confirmed but '{inputName}' still exists after retries.");
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Remove input retry", cancellationToken).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Reads width and height from the input's own settings. A missing key reads as 0, and any
    /// non-positive value makes the whole result null. Example: settings with width 1280 and no
    /// height key give null.
    /// </summary>
    public async Task<(int Width, int Height)?> GetBrowserSourceDimensionsAsync(
        string inputName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var response = await SendRequestAsync(
            client,
            "GetInputSettings",
            new { inputName },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input settings", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return null;
        }

        if (!response.ResponseData.TryGetProperty("inputSettings", out var settingsElement) ||
            settingsElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var width = settingsElement.TryGetProperty("width", out var widthElement) ? widthElement.GetInt32() : 0;
        var height = settingsElement.TryGetProperty("height", out var heightElement) ? heightElement.GetInt32() : 0;
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        return (width, height);
    }

    /// <summary>
    /// Case-insensitive search of the full input list on a dedicated connection; a failed or
    /// malformed list reads as not existing.
    /// </summary>
    public async Task<bool> InputExistsAsync(string inputName, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(client, "GetInputList", null, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input list", cancellationToken).ConfigureAwait(false);

        if (response?.Success != true || !response.ResponseData.TryGetProperty("inputs", out var inputsElement) ||
            inputsElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var input in inputsElement.EnumerateArray())
        {
            if (input.TryGetProperty("inputName", out var inputNameElement) &&
                string.Equals(inputNameElement.GetString(), inputName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same check on the caller's socket, used by the removal retry loops. Any failed or malformed
    /// list response counts as absent.
    /// </summary>
    private async Task<bool> InputExistsAsync(ClientWebSocket client, string inputName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        var response = await SendRequestAsync(client, "GetInputList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true || !response.ResponseData.TryGetProperty("inputs", out var inputsElement) ||
            inputsElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var input in inputsElement.EnumerateArray())
        {
            if (input.TryGetProperty("inputName", out var inputNameElement) &&
                string.Equals(inputNameElement.GetString(), inputName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lists all inputs, collects the names that start with the prefix, ignoring case, then sends
    /// one RemoveInput per name on the same socket and returns how many OBS accepted. Example:
    /// prefix "tmp_" with inputs tmp_a, TMP_b and other removes the first two and returns 2 when
    /// both succeed. A blank or whitespace prefix returns 0 without connecting, and rejected
    /// removals are logged but not counted.
    /// </summary>
    public async Task<int> RemoveInputsByPrefixAsync(string prefix, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return 0;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return 0;
        }

        var response = await SendRequestAsync(client, "GetInputList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true || !response.ResponseData.TryGetProperty("inputs", out var inputsElement) ||
            inputsElement.ValueKind != JsonValueKind.Array)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input list for cleanup", cancellationToken).ConfigureAwait(false);
            return 0;
        }

        var inputsToRemove = new List<string>();
        foreach (var input in inputsElement.EnumerateArray())
        {
            if (!input.TryGetProperty("inputName", out var inputNameElement))
            {
                continue;
            }

            var inputName = inputNameElement.GetString();
            if (string.IsNullOrWhiteSpace(inputName))
            {
                continue;
            }

            if (!inputName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            inputsToRemove.Add(inputName);
        }

        var removedCount = 0;
        foreach (var name in inputsToRemove)
        {
            var removeResponse = await SendRequestAsync(client, "RemoveInput", new { inputName = name }, cancellationToken).ConfigureAwait(false);
            if (removeResponse?.Success == true)
            {
                removedCount++;
            }
            else if (!string.IsNullOrWhiteSpace(removeResponse?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput failed for '{name}': {removeResponse.Error}");
            }
        }

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Cleanup inputs by prefix", cancellationToken).ConfigureAwait(false);
        return removedCount;
    }

    /// <summary>
    /// Returns names in OBS's list order and skips entries with no usable name. The empty list also
    /// stands for any connection or request failure.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetInputNamesAsync(ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return Array.Empty<string>();
        }

        var response = await SendRequestAsync(client, "GetInputList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true || !response.ResponseData.TryGetProperty("inputs", out var inputsElement) ||
            inputsElement.ValueKind != JsonValueKind.Array)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input list", cancellationToken).ConfigureAwait(false);
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (var input in inputsElement.EnumerateArray())
        {
            if (!input.TryGetProperty("inputName", out var inputNameElement))
            {
                continue;
            }

            var name = inputNameElement.GetString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input list", cancellationToken).ConfigureAwait(false);
        return names;
    }

    /// <summary>
    /// Pairs each named input with its kind. A missing kind becomes an empty string, while a
    /// missing name drops the entry.
    /// </summary>
    public async Task<IReadOnlyList<(string InputName, string InputKind)>> GetInputsAsync(
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return Array.Empty<(string InputName, string InputKind)>();
        }

        var response = await SendRequestAsync(client, "GetInputList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("inputs", out var inputsElement) ||
            inputsElement.ValueKind != JsonValueKind.Array)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input list", cancellationToken).ConfigureAwait(false);
            return Array.Empty<(string InputName, string InputKind)>();
        }

        var inputs = new List<(string InputName, string InputKind)>();
        foreach (var input in inputsElement.EnumerateArray())
        {
            var inputName = input.TryGetProperty("inputName", out var inputNameElement) ? inputNameElement.GetString() : null;
            var inputKind = input.TryGetProperty("inputKind", out var inputKindElement) ? inputKindElement.GetString() : null;
            if (!string.IsNullOrWhiteSpace(inputName))
            {
                inputs.Add((inputName, string.IsNullOrWhiteSpace(inputKind) ? string.Empty : inputKind));
            }
        }

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get input list", cancellationToken).ConfigureAwait(false);
        return inputs;
    }

    /// <summary>
    /// Renames through SetInputName. Both names must be non-blank, and a rejection is logged with
    /// OBS's comment and returned as false.
    /// </summary>
    public async Task<bool> RenameInputAsync(
        string inputName,
        string newInputName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName) || string.IsNullOrWhiteSpace(newInputName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "SetInputName",
            new
            {
                inputName,
                newInputName
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Rename input", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(response?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS SetInputName failed for '{inputName}' -> '{newInputName}': {response.Error}");
            }
        }

        return response?.Success ?? false;
    }

    /// <summary>
    /// Strips every scene item that references the input from all scenes and their nested groups,
    /// in up to 5 passes 150 ms apart, stopping after the first pass that removes nothing. It then
    /// removes the input and checks that it is gone. The scene list is read once, before the
    /// passes. Exceptions are logged and returned as false, and the result is true only when the
    /// final existence check no longer finds the input.
    /// </summary>
    public async Task<bool> RemoveInputEverywhereThenRemoveAsync(
        string inputName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        try
        {
            var sceneNames = await GetSceneNamesAsync(client, cancellationToken).ConfigureAwait(false);
            for (var pass = 0; pass < 5; pass++)
            {
                var removedInPass = false;
                foreach (var sceneName in sceneNames)
                {
                    // `|=` keeps the flag true once any scene removed something, and every scene
                    // is still visited in the pass.
                    removedInPass |= await RemoveSceneItemReferencesAsync(client, sceneName, inputName, cancellationToken).ConfigureAwait(false);
                }

                if (!removedInPass)
                {
                    break;
                }

                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
            }

            // A failed removal is only logged; the existence check below decides the result.
            if (!await RemoveInputWithRetriesAsync(client, inputName, cancellationToken).ConfigureAwait(false))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput failed for '{inputName}' after scene cleanup.");
            }

            var inputStillExists = await InputExistsAsync(client, inputName, cancellationToken).ConfigureAwait(false);
            if (inputStillExists)
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput verification failed: '{inputName}' still exists.");
                // Remaining references are written to the diagnostics log to show where the input
                // is still placed.
                await LogInputReferencesAsync(client, sceneNames, inputName, cancellationToken).ConfigureAwait(false);
            }

            return !inputStillExists;
        }
        catch (Exception ex)
        {
            TwitchDiagnosticsLog.Write($"OBS RemoveInputEverywhereThenRemoveAsync failed for '{inputName}': {ex}");
            return false;
        }
        finally
        {
            // Runs after success, early return or exception alike; an exception thrown by
            // CloseAsync itself leaves the method in place of the return value.
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Remove input everywhere", cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Looks up the item id by source name and reads its transform on the same connection. Null
    /// covers blank arguments, no connection, an unknown item and a failed read.
    /// </summary>
    public async Task<ObsSceneItemTransform?> GetSceneItemTransformAsync(
        string sceneName,
        string sourceName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Scene item transform", cancellationToken).ConfigureAwait(false);
            return null;
        }

        var transform = await GetSceneItemTransformByIdAsync(client, sceneName, sceneItemId.Value, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Scene item transform", cancellationToken).ConfigureAwait(false);
        return transform;
    }

    /// <summary>
    /// The id overload skips the name lookup; ids of zero or less are rejected without connecting.
    /// </summary>
    public async Task<ObsSceneItemTransform?> GetSceneItemTransformAsync(
        string sceneName,
        int sceneItemId,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || sceneItemId <= 0)
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var transform = await GetSceneItemTransformByIdAsync(client, sceneName, sceneItemId, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Scene item transform", cancellationToken).ConfigureAwait(false);
        return transform;
    }

    /// <summary>
    /// A rejection carrying a comment throws InvalidOperationException from
    /// SetSceneItemTransformByIdAsync; the socket is then disposed by `using` without a normal
    /// close.
    /// </summary>
    public async Task<bool> SetSceneItemTransformAsync(
        string sceneName,
        string sourceName,
        ObsSceneItemTransform transform,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item transform", cancellationToken).ConfigureAwait(false);
            return false;
        }

        var success = await SetSceneItemTransformByIdAsync(client, sceneName, sceneItemId.Value, transform, cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item transform", cancellationToken).ConfigureAwait(false);
        return success;
    }

    /// <summary>
    /// Id overload: skips the lookup, rejects non-positive ids without connecting, and throws on a
    /// commented rejection like the name overload.
    /// </summary>
    public async Task<bool> SetSceneItemTransformAsync(
        string sceneName,
        int sceneItemId,
        ObsSceneItemTransform transform,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || sceneItemId <= 0)
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var success = await SetSceneItemTransformByIdAsync(client, sceneName, sceneItemId, transform, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item transform", cancellationToken).ConfigureAwait(false);
        return success;
    }

    /// <summary>
    /// Public wrapper that runs the private id lookup on its own connection; null for blank
    /// arguments, no connection or an unknown item.
    /// </summary>
    public async Task<int?> GetSceneItemIdAsync(
        string sceneName,
        string sourceName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get scene item id", cancellationToken).ConfigureAwait(false);
        return sceneItemId;
    }

    /// <summary>
    /// Three-way result: true or false as OBS reports it, and null when the item cannot be found or
    /// any request fails.
    /// </summary>
    public async Task<bool?> GetSceneItemLockedAsync(
        string sceneName,
        string sourceName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get scene item locked", cancellationToken).ConfigureAwait(false);
            return null;
        }

        var response = await SendRequestAsync(
            client,
            "GetSceneItemLocked",
            new
            {
                sceneName,
                sceneItemId = sceneItemId.Value
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get scene item locked", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return null;
        }

        // GetBoolean throws when the value OBS sends is not a JSON boolean.
        return response.ResponseData.TryGetProperty("sceneItemLocked", out var lockedEl)
            ? lockedEl.GetBoolean()
            : null;
    }

    /// <summary>
    /// As in MergeInputSettingsAsync, a rejection carrying a comment throws
    /// InvalidOperationException, while a rejection without one returns false.
    /// </summary>
    public async Task<bool> SetSceneItemLockedAsync(
        string sceneName,
        string sourceName,
        bool locked,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item locked", cancellationToken).ConfigureAwait(false);
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "SetSceneItemLocked",
            new
            {
                sceneName,
                sceneItemId = sceneItemId.Value,
                sceneItemLocked = locked
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item locked", cancellationToken).ConfigureAwait(false);
        if (response?.Success ?? false)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(response?.Error))
        {
            throw new InvalidOperationException(response.Error);
        }

        return false;
    }

    /// <summary>
    /// Finds the first item whose source name matches, ignoring case, and returns its
    /// sceneItemIndex; only the scene's own items are read, not those inside groups. When that
    /// field is missing or not a number, the item's position in the list is returned instead.
    /// Example: items [bg, cam, overlay] without index fields give 2 for "overlay".
    /// </summary>
    public async Task<int?> GetSceneItemIndexAsync(
        string sceneName,
        string sourceName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var response = await SendRequestAsync(
            client,
            "GetSceneItemList",
            new { sceneName },
            cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get scene item index", cancellationToken).ConfigureAwait(false);

        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("sceneItems", out var sceneItemsEl) ||
            sceneItemsEl.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var orderIndex = 0;
        foreach (var item in sceneItemsEl.EnumerateArray())
        {
            // Non-object and non-matching entries still advance the counter, so the fallback
            // always equals the array position.
            if (item.ValueKind != JsonValueKind.Object)
            {
                orderIndex++;
                continue;
            }

            if (!item.TryGetProperty("sourceName", out var sourceNameEl) ||
                !string.Equals(sourceNameEl.GetString(), sourceName, StringComparison.OrdinalIgnoreCase))
            {
                orderIndex++;
                continue;
            }

            if (item.TryGetProperty("sceneItemIndex", out var indexEl) && indexEl.ValueKind == JsonValueKind.Number)
            {
                return indexEl.GetInt32();
            }

            // Fallback for OBS versions that may omit explicit index.
            return orderIndex;
        }

        return null;
    }

    /// <summary>
    /// Moves the item to an index clamped into the scene's current range before sending. Example:
    /// index 9 in a scene of 4 items becomes 3, and -2 becomes 0. If the item count cannot be read,
    /// only the lower bound 0 applies. A rejection carrying a comment throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<bool> SetSceneItemIndexAsync(
        string sceneName,
        string sourceName,
        int sceneItemIndex,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, sourceName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item index", cancellationToken).ConfigureAwait(false);
            return false;
        }

        // The lower bound is applied first, so a negative index is corrected even when the count
        // lookup below fails.
        var normalizedIndex = Math.Max(0, sceneItemIndex);
        try
        {
            var listResponse = await SendRequestAsync(
                client,
                "GetSceneItemList",
                new { sceneName },
                cancellationToken).ConfigureAwait(false);
            if (listResponse?.Success == true &&
                listResponse.ResponseData.TryGetProperty("sceneItems", out var listEl) &&
                listEl.ValueKind == JsonValueKind.Array)
            {
                var itemCount = listEl.GetArrayLength();
                // An empty list leaves the index unchanged, because Math.Clamp throws when its
                // maximum (here -1) is below its minimum.
                if (itemCount > 0)
                {
                    normalizedIndex = Math.Clamp(normalizedIndex, 0, itemCount - 1);
                }
            }
        }
        catch
        {
            // Fall back to raw index if we cannot inspect current scene item count.
        }

        var response = await SendRequestAsync(
            client,
            "SetSceneItemIndex",
            new
            {
                sceneName,
                sceneItemId = sceneItemId.Value,
                sceneItemIndex = normalizedIndex
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set scene item index", cancellationToken).ConfigureAwait(false);
        if (response?.Success ?? false)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(response?.Error))
        {
            throw new InvalidOperationException(response.Error);
        }

        return false;
    }

    /// <summary>
    /// Presses the input's properties button named refreshnocache. An input without that button
    /// makes the request fail, which returns false.
    /// </summary>
    public async Task<bool> RefreshBrowserSourceAsync(string inputName, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "PressInputPropertiesButton",
            new
            {
                inputName,
                propertyName = "refreshnocache"
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Refresh browser source", cancellationToken).ConfigureAwait(false);
        return response?.Success ?? false;
    }

    /// <summary>
    /// Applies the same monitor-and-output setting that sound playback uses, to any input.
    /// </summary>
    public async Task<bool> SetMonitorAndOutputAsync(string inputName, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "SetInputAudioMonitorType",
            new
            {
                inputName,
                monitorType = "OBS_MONITORING_TYPE_MONITOR_AND_OUTPUT"
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Monitor and output", cancellationToken).ConfigureAwait(false);
        return response?.Success ?? false;
    }

    /// <summary>
    /// The volume is clamped to -100..20 dB before sending. Example: -150 becomes -100, 30 becomes
    /// 20, and -6 is sent unchanged.
    /// </summary>
    public async Task<bool> SetInputVolumeDbAsync(
        string inputName,
        double volumeDb,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        volumeDb = Math.Clamp(volumeDb, -100, 20);

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "SetInputVolume",
            new
            {
                inputName,
                inputVolumeDb = volumeDb
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Set input volume dB", cancellationToken).ConfigureAwait(false);
        return response?.Success ?? false;
    }

    /// <summary>
    /// Ensures a compressor filter and a limiter filter exist on the input, then tunes each through
    /// a read-modify-write of its settings. Both filters are always attempted, and tuning runs only
    /// for a filter whose create-or-update step succeeded. True only when both filters were created
    /// or updated, then tuned and enabled.
    /// </summary>
    public async Task<bool> ApplyAudioLevelingFiltersAsync(
        string inputName,
        ObsSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        // Created with empty settings; the actual values are applied afterwards by
        // ConfigureCompressorAsync and ConfigureLimiterAsync.
        var compressorOk = await UpsertSourceFilterAsync(
            client,
            inputName,
            filterName: "DalbeRio Leveler (Compressor)",
            filterKind: "compressor_filter",
            filterSettings: new { },
            cancellationToken).ConfigureAwait(false);

        var limiterOk = await UpsertSourceFilterAsync(
            client,
            inputName,
            filterName: "DalbeRio Leveler (Limiter)",
            filterKind: "limiter_filter",
            filterSettings: new { },
            cancellationToken).ConfigureAwait(false);

        if (compressorOk)
        {
            compressorOk = await ConfigureCompressorAsync(
                client,
                inputName,
                filterName: "DalbeRio Leveler (Compressor)",
                cancellationToken).ConfigureAwait(false);
        }

        if (limiterOk)
        {
            limiterOk = await ConfigureLimiterAsync(
                client,
                inputName,
                filterName: "DalbeRio Leveler (Limiter)",
                cancellationToken).ConfigureAwait(false);
        }

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Audio leveling filters", cancellationToken).ConfigureAwait(false);
        return compressorOk && limiterOk;
    }

    /// <summary>
    /// Reads the filter's current settings, always sets ratio, threshold, attack_time, release_time
    /// and output_gain, and overwrites the alternate spellings (attack, release, gain) only where
    /// the filter already reports them.
    /// Values: ratio 4, threshold -24, attack 6, release 80, gain 12.
    /// </summary>
    private async Task<bool> ConfigureCompressorAsync(
        ClientWebSocket client,
        string sourceName,
        string filterName,
        CancellationToken cancellationToken)
    {
        // Starting from the filter's current settings keeps every key this method does not set.
        var current = await GetSourceFilterSettingsAsync(client, sourceName, filterName, cancellationToken).ConfigureAwait(false);
        if (current == null)
        {
            return false;
        }

        current["ratio"] = 4d;
        current["threshold"] = -24d;
        current["attack_time"] = 6d;
        current["release_time"] = 80d;
        current["output_gain"] = 12d;

        SetIfPresent(current, "attack", 6d);
        SetIfPresent(current, "release", 80d);
        SetIfPresent(current, "gain", 12d);

        return await SetSourceFilterSettingsAsync(client, sourceName, filterName, current, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same read-modify-write as the compressor: threshold -12 and release_time 60 are always set,
    /// and release 60 only where that key already exists.
    /// </summary>
    private async Task<bool> ConfigureLimiterAsync(
        ClientWebSocket client,
        string sourceName,
        string filterName,
        CancellationToken cancellationToken)
    {
        var current = await GetSourceFilterSettingsAsync(client, sourceName, filterName, cancellationToken).ConfigureAwait(false);
        if (current == null)
        {
            return false;
        }

        current["threshold"] = -12d;
        current["release_time"] = 60d;
        SetIfPresent(current, "release", 60d);
        return await SetSourceFilterSettingsAsync(client, sourceName, filterName, current, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null means the GetSourceFilter request failed. A response without an object filterSettings
    /// yields an empty dictionary, so the later write sends only the tuning values and enables the
    /// filter.
    /// </summary>
    private async Task<Dictionary<string, object?>?> GetSourceFilterSettingsAsync(
        ClientWebSocket client,
        string sourceName,
        string filterName,
        CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "GetSourceFilter",
            new
            {
                sourceName,
                filterName
            },
            cancellationToken).ConfigureAwait(false);

        if (response?.Success != true)
        {
            return null;
        }

        if (!response.ResponseData.TryGetProperty("filterSettings", out var filterSettingsElement) ||
            filterSettingsElement.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        return JsonElementToDictionary(filterSettingsElement);
    }

    /// <summary>
    /// Writes the whole settings dictionary, then enables the filter. Both requests must succeed
    /// for true, and enabling is skipped when the write fails.
    /// </summary>
    private async Task<bool> SetSourceFilterSettingsAsync(
        ClientWebSocket client,
        string sourceName,
        string filterName,
        Dictionary<string, object?> filterSettings,
        CancellationToken cancellationToken)
    {
        var updateResponse = await SendRequestAsync(
            client,
            "SetSourceFilterSettings",
            new
            {
                sourceName,
                filterName,
                filterSettings
            },
            cancellationToken).ConfigureAwait(false);
        if (updateResponse?.Success != true)
        {
            return false;
        }

        var enableResponse = await SendRequestAsync(
            client,
            "SetSourceFilterEnabled",
            new
            {
                sourceName,
                filterName,
                filterEnabled = true
            },
            cancellationToken).ConfigureAwait(false);
        return enableResponse?.Success ?? false;
    }

    /// <summary>
    /// The lookup follows the dictionary's comparer, which is case-insensitive for dictionaries
    /// built by JsonElementToDictionary.
    /// </summary>
    private static void SetIfPresent(Dictionary<string, object?> settings, string key, object value)
    {
        if (settings.ContainsKey(key))
        {
            settings[key] = value;
        }
    }

    /// <summary>
    /// Converts a JSON object into a case-insensitive dictionary, recursing through
    /// JsonElementToObject so the result serializes back into the same shape. A later key
    /// overwrites an earlier one, including keys that differ only in case.
    /// </summary>
    private static Dictionary<string, object?> JsonElementToDictionary(JsonElement element)
    {
        var dictionary = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            dictionary[property.Name] = JsonElementToObject(property.Value);
        }

        return dictionary;
    }

    /// <summary>
    /// Numbers become long when they fit a 64-bit integer and double otherwise: 4 gives 4L, 0.25
    /// gives 0.25. JSON null and undefined values map to null.
    /// </summary>
    private static object? JsonElementToObject(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Object => JsonElementToDictionary(element),
            JsonValueKind.Array => element.EnumerateArray().Select(JsonElementToObject).ToList(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    /// <summary>
    /// Tries to create the filter. On any create failure, not only a name clash, it writes the
    /// given settings into the existing filter and enables it; a failure in either of those steps
    /// gives false.
    /// </summary>
    private async Task<bool> UpsertSourceFilterAsync(
        ClientWebSocket client,
        string sourceName,
        string filterName,
        string filterKind,
        object filterSettings,
        CancellationToken cancellationToken)
    {
        var createResponse = await SendRequestAsync(
            client,
            "CreateSourceFilter",
            new
            {
                sourceName,
                filterName,
                filterKind,
                filterSettings
            },
            cancellationToken).ConfigureAwait(false);

        if (createResponse?.Success == true)
        {
            return true;
        }

        // If the filter already exists, update it in place.
        var updateResponse = await SendRequestAsync(
            client,
            "SetSourceFilterSettings",
            new
            {
                sourceName,
                filterName,
                filterSettings
            },
            cancellationToken).ConfigureAwait(false);
        if (updateResponse?.Success != true)
        {
            return false;
        }

        var enableResponse = await SendRequestAsync(
            client,
            "SetSourceFilterEnabled",
            new
            {
                sourceName,
                filterName,
                filterEnabled = true
            },
            cancellationToken).ConfigureAwait(false);
        return enableResponse?.Success ?? false;
    }

    /// <summary>
    /// One RemoveInput with no existence check afterwards, unlike RemoveInputWithRetriesAsync,
    /// which polls until the name is gone.
    /// </summary>
    public async Task<bool> RemoveInputAsync(string inputName, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "RemoveInput",
            new
            {
                inputName
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Remove input", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(response?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput failed for '{inputName}': {response.Error}");
            }
        }

        return response?.Success ?? false;
    }

    private async Task<ClientWebSocket?> ConnectAndIdentifyAsync(ObsSettings settings, CancellationToken cancellationToken)
    {
        var client = new ClientWebSocket();
        try
        {
            var uri = new UriBuilder("ws", settings.Host, settings.Port).Uri;
            await client.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);

            if (client.State != WebSocketState.Open)
            {
                client.Dispose();
                return null;
            }

            var helloEnvelope = await ReceiveEnvelopeAsync<HelloEnvelope>(client, cancellationToken).ConfigureAwait(false);
            if (helloEnvelope == null)
            {
                client.Dispose();
                return null;
            }

            string? authenticationValue = null;
            // The server asks for authentication by including the authentication block in Hello.
            // Without a configured password the connection is abandoned instead of identifying
            // without it.
            if (helloEnvelope.D.Authentication != null)
            {
                if (string.IsNullOrWhiteSpace(settings.Password))
                {
                    client.Dispose();
                    return null;
                }

                authenticationValue = ComputeAuthentication(
                    settings.Password,
                    helloEnvelope.D.Authentication.Salt,
                    helloEnvelope.D.Authentication.Challenge);
            }

            // Event subscriptions 0 asks the server for no events; SendRequestAsync still skips
            // any message that is not op 7.
            var identifyPayload = new IdentifyEnvelope
            {
                Op = 1,
                D = new IdentifyData
                {
                    RpcVersion = helloEnvelope.D.RpcVersion,
                    Authentication = authenticationValue,
                    EventSubscriptions = 0
                }
            };

            var identifyJson = JsonSerializer.Serialize(identifyPayload);
            var identifyBytes = Encoding.UTF8.GetBytes(identifyJson);
            await client.SendAsync(identifyBytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);

            var identifiedEnvelope = await ReceiveEnvelopeAsync<IdentifiedEnvelope>(client, cancellationToken).ConfigureAwait(false);
            // Only the op code of the reply is checked. A close frame, such as one sent after
            // failed authentication, or any other op gives null.
            if (identifiedEnvelope?.Op != 2)
            {
                client.Dispose();
                return null;
            }

            return client;
        }
        catch
        {
            client.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Reads one complete WebSocket message in 4096-byte chunks into a MemoryStream and
    /// deserializes it as T. Example: a 10,000-byte message arrives as reads of 4096, 4096 and 1808
    /// bytes before EndOfMessage. A close frame or JSON that fails to deserialize returns null,
    /// while socket exceptions propagate.
    /// </summary>
    private static async Task<T?> ReceiveEnvelopeAsync<T>(ClientWebSocket client, CancellationToken cancellationToken) where T : class
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            result = await client.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        try
        {
            // GetBuffer exposes the stream's internal array, which can be longer than the data, so
            // the length is passed explicitly.
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Two-step challenge response: secret = Base64(SHA-256(password + salt)), then result =
    /// Base64(SHA-256(secret + challenge)), with every string encoded as UTF-8. An empty salt or
    /// challenge yields an empty string.
    /// </summary>
    private static string ComputeAuthentication(string password, string salt, string challenge)
    {
        static string Sha256Base64(string input)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            return Convert.ToBase64String(bytes);
        }

        if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(challenge))
        {
            return string.Empty;
        }

        var secret = Sha256Base64(password + salt);
        return Sha256Base64(secret + challenge);
    }

    /// <summary>
    /// Maps each action type to one request, except source visibility, which first resolves the
    /// scene item id. An unhandled type or a failed request gives false.
    /// </summary>
    private async Task<bool> ExecuteActionInternalAsync(ClientWebSocket client, ObsAction action, CancellationToken cancellationToken)
    {
        switch (action.ActionType)
        {
            case ObsActionType.SwitchScene:
                return (await SendRequestAsync(
                    client,
                    "SetCurrentProgramScene",
                    new { sceneName = action.SceneName },
                    cancellationToken).ConfigureAwait(false))?.Success ?? false;
            case ObsActionType.SetSourceVisibility:
            {
                var idResponse = await SendRequestAsync(
                    client,
                    "GetSceneItemId",
                    new { sceneName = action.SceneName, sourceName = action.SourceName },
                    cancellationToken).ConfigureAwait(false);
                if (idResponse?.Success != true)
                {
                    return false;
                }

                if (!idResponse.ResponseData.TryGetProperty("sceneItemId", out var idElement))
                {
                    return false;
                }

                var sceneItemId = idElement.GetInt32();
                return (await SendRequestAsync(
                    client,
                    "SetSceneItemEnabled",
                    new { sceneName = action.SceneName, sceneItemId, sceneItemEnabled = action.SourceVisible },
                    cancellationToken).ConfigureAwait(false))?.Success ?? false;
            }
            case ObsActionType.SetAudioMute:
                return (await SendRequestAsync(
                    client,
                    "SetInputMute",
                    new { inputName = action.SourceName, inputMuted = action.SourceMuted },
                    cancellationToken).ConfigureAwait(false))?.Success ?? false;
            case ObsActionType.SetAudioVolume:
                // The percent is clamped to 0..200 and turned into a linear multiplier: 150
                // becomes 1.5, 250 becomes 2.0, and -10 becomes 0.
                return (await SendRequestAsync(
                    client,
                    "SetInputVolume",
                    new
                    {
                        inputName = action.SourceName,
                        inputVolumeMul = Math.Clamp(action.VolumePercent, 0, 200) / 100.0
                    },
                    cancellationToken).ConfigureAwait(false))?.Success ?? false;
            case ObsActionType.ToggleFilter:
                return (await SendRequestAsync(
                    client,
                    "SetSourceFilterEnabled",
                    new
                    {
                        sourceName = action.SourceName,
                        filterName = action.FilterName,
                        filterEnabled = action.FilterEnabled
                    },
                    cancellationToken).ConfigureAwait(false))?.Success ?? false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Keeps OBS's list order. A scene whose name is null becomes an empty string rather than being
    /// skipped, unlike the private overload.
    /// </summary>
    public async Task<string[]> GetSceneNamesAsync(ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return Array.Empty<string>();
        }

        var response = await SendRequestAsync(client, "GetSceneList", null, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Scenes", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return Array.Empty<string>();
        }

        if (!response.ResponseData.TryGetProperty("scenes", out var scenesElement) || scenesElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (var item in scenesElement.EnumerateArray())
        {
            if (item.TryGetProperty("sceneName", out var nameElement))
            {
                names.Add(nameElement.GetString() ?? string.Empty);
            }
        }

        return names.ToArray();
    }

    /// <summary>
    /// Returns the scene's top-level source names with blanks removed, duplicates dropped and the
    /// rest sorted, all ignoring case. Example: [Cam, overlay, cam, ""] gives [Cam, overlay].
    /// </summary>
    public async Task<string[]> GetSceneSourceNamesAsync(string sceneName, ObsSettings settings, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return Array.Empty<string>();
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return Array.Empty<string>();
        }

        var response = await SendRequestAsync(client, "GetSceneItemList", new { sceneName }, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Scene items", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return Array.Empty<string>();
        }

        if (!response.ResponseData.TryGetProperty("sceneItems", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (var item in itemsElement.EnumerateArray())
        {
            if (item.TryGetProperty("sourceName", out var sourceElement))
            {
                names.Add(sourceElement.GetString() ?? string.Empty);
            }
        }

        return names
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }


    /// <summary>
    /// Each missing field falls back to 1920 or 1080 on its own, so a partial response still yields
    /// a complete object.
    /// </summary>
    public async Task<ObsVideoSettings?> GetVideoSettingsAsync(ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var response = await SendRequestAsync(client, "GetVideoSettings", null, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Video settings", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return null;
        }

        var root = response.ResponseData;
        return new ObsVideoSettings
        {
            BaseWidth = root.TryGetProperty("baseWidth", out var baseWidthEl) ? baseWidthEl.GetInt32() : 1920,
            BaseHeight = root.TryGetProperty("baseHeight", out var baseHeightEl) ? baseHeightEl.GetInt32() : 1080,
            OutputWidth = root.TryGetProperty("outputWidth", out var outputWidthEl) ? outputWidthEl.GetInt32() : 1920,
            OutputHeight = root.TryGetProperty("outputHeight", out var outputHeightEl) ? outputHeightEl.GetInt32() : 1080
        };
    }

    /// <summary>
    /// Null when the connection or request fails, or when the scene name is missing or not a
    /// string.
    /// </summary>
    public async Task<string?> GetCurrentProgramSceneNameAsync(ObsSettings settings, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var response = await SendRequestAsync(client, "GetCurrentProgramScene", null, cancellationToken).ConfigureAwait(false);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Current program scene", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return null;
        }

        if (response.ResponseData.TryGetProperty("currentProgramSceneName", out var sceneNameElement) &&
            sceneNameElement.ValueKind == JsonValueKind.String)
        {
            return sceneNameElement.GetString();
        }

        return null;
    }

    /// <summary>
    /// Makes the asset's browser source exist and shows or hides its scene item, working through
    /// fallbacks. It refuses an existing input of another kind, tries CreateInput, and on failure
    /// merges the settings into the existing input. It then looks for the scene item directly, then
    /// in the target scene's groups, then by creating one, then across all scenes, and finally by
    /// removing an orphaned input and creating it again. The container where the item was found
    /// receives the final SetSceneItemEnabled.
    /// </summary>
    private async Task<bool> ShowBrowserSourceInternalAsync(ClientWebSocket client, BrowserSourceAsset asset, CancellationToken cancellationToken)
    {
        var sourceName = asset.SourceName;

        // An unknown input yields a null kind and passes this check; only an existing input of
        // another kind stops here.
        var inputKind = await GetInputKindAsync(client, sourceName, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(inputKind) && !string.Equals(inputKind, "browser_source", StringComparison.OrdinalIgnoreCase))
        {
            TwitchDiagnosticsLog.Write($"OBS input '{sourceName}' exists as '{inputKind}', cannot create browser_source.");
            return false;
        }

        var resolvedUrl = asset.GetResolvedUrl();
        var inputSettings = new
        {
            url = resolvedUrl,
            width = asset.Width,
            height = asset.Height,
            is_local_file = asset.UseLocalFile,
            local_file = asset.UseLocalFile ? asset.PathOrUrl : null,
            reroute_audio = asset.EnableAudio
        };

        // When it succeeds, CreateInput also adds the scene item and returns its id.
        var createResponse = await SendRequestAsync(
            client,
            "CreateInput",
            new
            {
                sceneName = asset.SceneName,
                inputName = sourceName,
                inputKind = "browser_source",
                inputSettings = inputSettings,
                sceneItemEnabled = asset.Enabled
            },
            cancellationToken).ConfigureAwait(false);

        int? sceneItemId = null;
        // May be replaced by the scene or group where the item is actually found, so the final
        // visibility toggle targets the right container.
        string? resolvedSceneName = asset.SceneName;

        if (createResponse?.Success == true)
        {
            if (createResponse.ResponseData.TryGetProperty("sceneItemId", out var createdIdElement))
            {
                sceneItemId = createdIdElement.GetInt32();
            }
        }
        else
        {
            // Any create failure falls through to updating the existing input. The conflict
            // diagnostics run only when the comment mentions "already exists".
            if (!string.IsNullOrWhiteSpace(createResponse?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS CreateInput failed for '{sourceName}' in scene '{asset.SceneName}': {createResponse.Error}");
                if (createResponse.Error.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                {
                    await LogSourceNameConflictAsync(client, sourceName, cancellationToken).ConfigureAwait(false);
                }
            }

            var updateResponse = await SendRequestAsync(
                client,
                "SetInputSettings",
                new
                {
                    inputName = sourceName,
                    inputSettings = inputSettings,
                    overlay = true
                },
                cancellationToken).ConfigureAwait(false);
            if (updateResponse?.Success != true)
            {
                if (!string.IsNullOrWhiteSpace(updateResponse?.Error))
                {
                    TwitchDiagnosticsLog.Write($"OBS SetInputSettings failed for '{sourceName}': {updateResponse.Error}");
                }

                return false;
            }
        }

        // When creation returned no id, the target scene is queried directly, then searched
        // breadth-first through its groups.
        if (sceneItemId == null)
        {
            sceneItemId = await GetSceneItemIdAsync(client, resolvedSceneName!, sourceName, cancellationToken).ConfigureAwait(false);
            if (sceneItemId == null)
            {
                var (foundSceneName, foundSceneItemId) = await FindSceneItemLocationBySourceNameAsync(
                    client,
                    resolvedSceneName!,
                    sourceName,
                    cancellationToken).ConfigureAwait(false);
                sceneItemId = foundSceneItemId;
                resolvedSceneName = foundSceneName ?? resolvedSceneName;
            }
        }

        if (sceneItemId == null)
        {
            // No placement found anywhere yet: try adding the existing input to the target scene.
            var createSceneItemResponse = await SendRequestAsync(
                client,
                "CreateSceneItem",
                new
                {
                    sceneName = asset.SceneName,
                    sourceName = sourceName,
                    sceneItemEnabled = asset.Enabled
                },
                cancellationToken).ConfigureAwait(false);
            if (createSceneItemResponse?.Success != true)
            {
                if (!string.IsNullOrWhiteSpace(createSceneItemResponse?.Error))
                {
                    TwitchDiagnosticsLog.Write($"OBS CreateSceneItem failed for '{sourceName}' in scene '{asset.SceneName}': {createSceneItemResponse.Error}");
                }

                // After a rejected CreateSceneItem, the target scene and its groups are searched
                // once more before widening to every scene.
                var (foundSceneName, foundSceneItemId) = await FindSceneItemLocationBySourceNameAsync(
                    client,
                    resolvedSceneName!,
                    sourceName,
                    cancellationToken).ConfigureAwait(false);
                sceneItemId = foundSceneItemId;
                resolvedSceneName = foundSceneName ?? resolvedSceneName;

                if (sceneItemId == null)
                {
                    (foundSceneName, foundSceneItemId) = await FindSceneItemLocationAcrossScenesAsync(
                        client,
                        sourceName,
                        cancellationToken).ConfigureAwait(false);
                    if (foundSceneItemId != null)
                    {
                        sceneItemId = foundSceneItemId;
                        resolvedSceneName = foundSceneName ?? resolvedSceneName;
                        TwitchDiagnosticsLog.Write($"OBS source '{sourceName}' found in scene '{resolvedSceneName}'.");
                    }
                }

                if (sceneItemId == null)
                {
                    // OBS can keep a stale input name reserved when scene-item creation fails.
                    var removedOrphan = await TryRemoveOrphanedInputAsync(client, sourceName, cancellationToken).ConfigureAwait(false);
                    if (removedOrphan)
                    {
                        TwitchDiagnosticsLog.Write($"OBS cleared orphaned input '{sourceName}', retrying create.");
                        var retryCreateResponse = await SendRequestAsync(
                            client,
                            "CreateInput",
                            new
                            {
                                sceneName = asset.SceneName,
                                inputName = sourceName,
                                inputKind = "browser_source",
                                inputSettings = inputSettings,
                                sceneItemEnabled = asset.Enabled
                            },
                            cancellationToken).ConfigureAwait(false);
                        // Only an id returned by the retry counts. A retry that succeeds without
                        // an id leaves sceneItemId null, which ends in false below.
                        if (retryCreateResponse?.Success == true &&
                            retryCreateResponse.ResponseData.TryGetProperty("sceneItemId", out var retryIdElement))
                        {
                            sceneItemId = retryIdElement.GetInt32();
                        }
                        else if (!string.IsNullOrWhiteSpace(retryCreateResponse?.Error))
                        {
                            TwitchDiagnosticsLog.Write($"OBS CreateInput retry failed for '{sourceName}' in scene '{asset.SceneName}': {retryCreateResponse.Error}");
                            if (retryCreateResponse.Error.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                            {
                                await LogSourceNameConflictAsync(client, sourceName, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        TwitchDiagnosticsLog.Write($"OBS failed to remove orphaned input '{sourceName}'.");
                    }
                }

                if (sceneItemId == null)
                {
                    TwitchDiagnosticsLog.Write(
                        $"OBS source '{sourceName}' exists but no scene item was found in scene '{asset.SceneName}' or its groups.");
                    return false;
                }
            }
            else if (createSceneItemResponse.ResponseData.TryGetProperty("sceneItemId", out var newIdElement))
            {
                sceneItemId = newIdElement.GetInt32();
            }
            else
            {
                // A successful CreateSceneItem that returns no id is treated as a failure.
                return false;
            }
        }

        // asset.Enabled is applied even when the item was just created in that state, so an item
        // that already existed is brought in line too.
        var toggleResponse = await SendRequestAsync(
            client,
            "SetSceneItemEnabled",
            new
            {
                sceneName = resolvedSceneName!,
                sceneItemId = sceneItemId.Value,
                sceneItemEnabled = asset.Enabled
            },
            cancellationToken).ConfigureAwait(false);

        if (toggleResponse?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(toggleResponse?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS SetSceneItemEnabled failed for '{sourceName}' in scene '{asset.SceneName}': {toggleResponse.Error}");
            }
        }

        return toggleResponse?.Success ?? false;
    }

    /// <summary>
    /// Breadth-first search of a scene and the groups nested in it for the first item named
    /// sourceName; returns the containing scene or group with the item id. visitedGroups keeps a
    /// group from being listed twice when several containers reference it. Example: scene S holds
    /// group G and G holds the source, so S is searched, G queued, and (G, id) returned. (null,
    /// null) means no match or a failed scene list.
    /// </summary>
    private async Task<(string? SceneName, int? SceneItemId)> FindSceneItemLocationBySourceNameAsync(
        ClientWebSocket client,
        string sceneName,
        string sourceName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
        {
            return (null, null);
        }

        var visitedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pendingGroups = new Queue<string>();

        var listResponse = await SendRequestAsync(client, "GetSceneItemList", new { sceneName }, cancellationToken).ConfigureAwait(false);
        if (listResponse?.Success != true ||
            !listResponse.ResponseData.TryGetProperty("sceneItems", out var itemsElement) ||
            itemsElement.ValueKind != JsonValueKind.Array)
        {
            return (null, null);
        }

        foreach (var item in itemsElement.EnumerateArray())
        {
            if (item.TryGetProperty("sourceName", out var sourceNameElement) &&
                string.Equals(sourceNameElement.GetString(), sourceName, StringComparison.OrdinalIgnoreCase) &&
                item.TryGetProperty("sceneItemId", out var idElement) &&
                idElement.ValueKind == JsonValueKind.Number)
            {
                return (sceneName, idElement.GetInt32());
            }

            // Group items are queued even when they are not the target, so matches at deeper
            // levels are still found.
            if (TryGetGroupName(item, out var groupName) && visitedGroups.Add(groupName))
            {
                pendingGroups.Enqueue(groupName);
            }
        }

        while (pendingGroups.Count > 0)
        {
            var groupName = pendingGroups.Dequeue();
            var groupResponse = await SendRequestAsync(client, "GetGroupSceneItemList", new { sceneName = groupName }, cancellationToken).ConfigureAwait(false);
            if (groupResponse?.Success != true ||
                !groupResponse.ResponseData.TryGetProperty("sceneItems", out var groupItems) ||
                groupItems.ValueKind != JsonValueKind.Array)
            {
                // A failing group list is skipped and the search goes on with the next queued
                // group.
                continue;
            }

            foreach (var item in groupItems.EnumerateArray())
            {
                if (item.TryGetProperty("sourceName", out var sourceNameElement) &&
                    string.Equals(sourceNameElement.GetString(), sourceName, StringComparison.OrdinalIgnoreCase) &&
                    item.TryGetProperty("sceneItemId", out var idElement) &&
                    idElement.ValueKind == JsonValueKind.Number)
                {
                    return (groupName, idElement.GetInt32());
                }

                if (TryGetGroupName(item, out var nestedGroup) && visitedGroups.Add(nestedGroup))
                {
                    pendingGroups.Enqueue(nestedGroup);
                }
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Runs the group-aware search over every scene in list order and returns the first hit; each
    /// scene costs at least one request.
    /// </summary>
    private async Task<(string? SceneName, int? SceneItemId)> FindSceneItemLocationAcrossScenesAsync(
        ClientWebSocket client,
        string sourceName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return (null, null);
        }

        var response = await SendRequestAsync(client, "GetSceneList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("scenes", out var scenesEl) ||
            scenesEl.ValueKind != JsonValueKind.Array)
        {
            return (null, null);
        }

        foreach (var scene in scenesEl.EnumerateArray())
        {
            if (!scene.TryGetProperty("sceneName", out var nameEl))
            {
                continue;
            }

            var sceneName = nameEl.GetString();
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                continue;
            }

            var (foundSceneName, foundSceneItemId) = await FindSceneItemLocationBySourceNameAsync(
                client,
                sceneName,
                sourceName,
                cancellationToken).ConfigureAwait(false);
            if (foundSceneItemId != null)
            {
                return (foundSceneName, foundSceneItemId);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Diagnostics only: logs whether the clashing name belongs to a scene, to an input of some
    /// kind, or to both, and changes nothing in OBS.
    /// </summary>
    private async Task LogSourceNameConflictAsync(ClientWebSocket client, string sourceName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return;
        }

        var sceneListResponse = await SendRequestAsync(client, "GetSceneList", null, cancellationToken).ConfigureAwait(false);
        if (sceneListResponse?.Success == true &&
            sceneListResponse.ResponseData.TryGetProperty("scenes", out var scenesEl) &&
            scenesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var scene in scenesEl.EnumerateArray())
            {
                if (!scene.TryGetProperty("sceneName", out var nameEl))
                {
                    continue;
                }

                var sceneName = nameEl.GetString();
                if (!string.IsNullOrWhiteSpace(sceneName) &&
                    string.Equals(sceneName, sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write($"OBS name conflict: scene named '{sourceName}' already exists.");
                    break;
                }
            }
        }

        var inputListResponse = await SendRequestAsync(client, "GetInputList", null, cancellationToken).ConfigureAwait(false);
        if (inputListResponse?.Success == true &&
            inputListResponse.ResponseData.TryGetProperty("inputs", out var inputsEl) &&
            inputsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var input in inputsEl.EnumerateArray())
            {
                if (!input.TryGetProperty("inputName", out var nameEl))
                {
                    continue;
                }

                var inputName = nameEl.GetString();
                if (!string.IsNullOrWhiteSpace(inputName) &&
                    string.Equals(inputName, sourceName, StringComparison.OrdinalIgnoreCase))
                {
                    var inputKind = input.TryGetProperty("inputKind", out var kindEl) ? kindEl.GetString() : null;
                    TwitchDiagnosticsLog.Write($"OBS name conflict: input named '{sourceName}' exists (kind='{inputKind ?? "unknown"}').");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Same remove-then-poll routine as the private RemoveInputWithRetriesAsync, on the caller's
    /// socket; true only once the name is no longer listed.
    /// </summary>
    private async Task<bool> TryRemoveOrphanedInputAsync(ClientWebSocket client, string inputName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "RemoveInput",
            new
            {
                inputName
            },
            cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(response?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput failed for '{inputName}': {response.Error}");
            }
            return false;
        }

        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (!await InputExistsAsync(client, inputName, cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        TwitchDiagnosticsLog.Write($"OBS RemoveInput confirmed but '{inputName}' still exists after retries.");
        return false;
    }

    /// <summary>
    /// Unlike the public overload, skips blank names and returns an empty list on any failure, in
    /// which case the removal passes have no scenes to visit.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetSceneNamesAsync(ClientWebSocket client, CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(client, "GetSceneList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("scenes", out var scenesElement) ||
            scenesElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (var scene in scenesElement.EnumerateArray())
        {
            if (!scene.TryGetProperty("sceneName", out var nameElement))
            {
                continue;
            }

            var name = nameElement.GetString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        return names;
    }

    /// <summary>
    /// Removes every top-level item of the scene whose source is the input, and recurses into each
    /// group item to do the same there. True when at least one removal succeeded, which makes
    /// RemoveInputEverywhereThenRemoveAsync run another pass.
    /// </summary>
    private async Task<bool> RemoveSceneItemReferencesAsync(
        ClientWebSocket client,
        string sceneName,
        string inputName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "GetSceneItemList",
            new { sceneName },
            cancellationToken).ConfigureAwait(false);
        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("sceneItems", out var itemsElement) ||
            itemsElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var removedAny = false;
        foreach (var item in itemsElement.EnumerateArray())
        {
            if (!TryGetSceneItemInfo(item, out var info))
            {
                continue;
            }

            // The match and the group check are separate ifs, so an item that is both the target
            // and a group is removed and its contents are also searched.
            if (string.Equals(info.SourceName, inputName, StringComparison.OrdinalIgnoreCase))
            {
                TwitchDiagnosticsLog.Write(
                    $"OBS removing scene item: scene='{sceneName}', source='{info.SourceName}', id={info.SceneItemId}, kind='{info.InputKind}', isGroup={info.IsGroup}.");
                removedAny |= await RemoveSceneItemAsync(client, sceneName, info.SceneItemId, cancellationToken).ConfigureAwait(false);
            }

            if (info.IsGroup && !string.IsNullOrWhiteSpace(info.SourceName))
            {
                removedAny |= await RemoveGroupItemReferencesAsync(client, info.SourceName, inputName, cancellationToken).ConfigureAwait(false);
            }
        }

        return removedAny;
    }

    /// <summary>
    /// Recurses once per nesting level with no visited set, so its depth follows the group nesting
    /// that OBS reports.
    /// </summary>
    private async Task<bool> RemoveGroupItemReferencesAsync(
        ClientWebSocket client,
        string groupName,
        string inputName,
        CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "GetGroupSceneItemList",
            new { sceneName = groupName },
            cancellationToken).ConfigureAwait(false);
        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("sceneItems", out var itemsElement) ||
            itemsElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var removedAny = false;
        foreach (var item in itemsElement.EnumerateArray())
        {
            if (!TryGetSceneItemInfo(item, out var info))
            {
                continue;
            }

            if (string.Equals(info.SourceName, inputName, StringComparison.OrdinalIgnoreCase))
            {
                TwitchDiagnosticsLog.Write(
                    $"OBS removing group scene item: group='{groupName}', source='{info.SourceName}', id={info.SceneItemId}, kind='{info.InputKind}', isGroup={info.IsGroup}.");
                removedAny |= await RemoveSceneItemAsync(client, groupName, info.SceneItemId, cancellationToken).ConfigureAwait(false);
            }

            if (info.IsGroup && !string.IsNullOrWhiteSpace(info.SourceName))
            {
                removedAny |= await RemoveGroupItemReferencesAsync(client, info.SourceName, inputName, cancellationToken).ConfigureAwait(false);
            }
        }

        return removedAny;
    }

    /// <summary>
    /// True only when OBS accepts the removal; a rejection carrying a comment is logged with the
    /// scene and item id.
    /// </summary>
    private async Task<bool> RemoveSceneItemAsync(
        ClientWebSocket client,
        string sceneName,
        int sceneItemId,
        CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "RemoveSceneItem",
            new
            {
                sceneName,
                sceneItemId
            },
            cancellationToken).ConfigureAwait(false);

        if (response?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(response?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveSceneItem failed in scene='{sceneName}' id={sceneItemId}: {response.Error}");
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same routine as the public method of this name, but on the caller's socket and without
    /// closing it.
    /// </summary>
    private async Task<bool> RemoveInputWithRetriesAsync(
        ClientWebSocket client,
        string inputName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return false;
        }

        var response = await SendRequestAsync(
            client,
            "RemoveInput",
            new
            {
                inputName
            },
            cancellationToken).ConfigureAwait(false);

        if (response?.Success != true)
        {
            if (!string.IsNullOrWhiteSpace(response?.Error))
            {
                TwitchDiagnosticsLog.Write($"OBS RemoveInput failed for '{inputName}': {response.Error}");
            }
            return false;
        }

        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (!await InputExistsAsync(client, inputName, cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        TwitchDiagnosticsLog.Write($"OBS RemoveInput confirmed but '{inputName}' still exists after retries.");
        return false;
    }

    /// <summary>
    /// Read-only mirror of the removal walk: logs every remaining item that references the input,
    /// in scenes and nested groups, after removal could not be confirmed.
    /// </summary>
    private async Task LogInputReferencesAsync(
        ClientWebSocket client,
        IReadOnlyList<string> sceneNames,
        string inputName,
        CancellationToken cancellationToken)
    {
        foreach (var sceneName in sceneNames)
        {
            var response = await SendRequestAsync(
                client,
                "GetSceneItemList",
                new { sceneName },
                cancellationToken).ConfigureAwait(false);
            if (response?.Success != true ||
                !response.ResponseData.TryGetProperty("sceneItems", out var itemsElement) ||
                itemsElement.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var item in itemsElement.EnumerateArray())
            {
                if (!TryGetSceneItemInfo(item, out var info))
                {
                    continue;
                }

                if (string.Equals(info.SourceName, inputName, StringComparison.OrdinalIgnoreCase))
                {
                    TwitchDiagnosticsLog.Write(
                        $"OBS reference still present: scene='{sceneName}', source='{info.SourceName}', id={info.SceneItemId}, kind='{info.InputKind}', isGroup={info.IsGroup}.");
                }

                if (info.IsGroup && !string.IsNullOrWhiteSpace(info.SourceName))
                {
                    await LogGroupReferencesAsync(client, info.SourceName, inputName, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    private async Task LogGroupReferencesAsync(
        ClientWebSocket client,
        string groupName,
        string inputName,
        CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "GetGroupSceneItemList",
            new { sceneName = groupName },
            cancellationToken).ConfigureAwait(false);
        if (response?.Success != true ||
            !response.ResponseData.TryGetProperty("sceneItems", out var itemsElement) ||
            itemsElement.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in itemsElement.EnumerateArray())
        {
            if (!TryGetSceneItemInfo(item, out var info))
            {
                continue;
            }

            if (string.Equals(info.SourceName, inputName, StringComparison.OrdinalIgnoreCase))
            {
                TwitchDiagnosticsLog.Write(
                    $"OBS reference still present: group='{groupName}', source='{info.SourceName}', id={info.SceneItemId}, kind='{info.InputKind}', isGroup={info.IsGroup}.");
            }

            if (info.IsGroup && !string.IsNullOrWhiteSpace(info.SourceName))
            {
                await LogGroupReferencesAsync(client, info.SourceName, inputName, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fields read from one scene-item JSON object. Only the id and source name are required; the
    /// other fields default to empty or false.
    /// </summary>
    private struct SceneItemInfo
    {
        public int SceneItemId;
        public string SourceName;
        public string InputKind;
        public bool IsGroup;
    }

    /// <summary>
    /// Rejects items without a numeric sceneItemId or without a sourceName key; a null sourceName
    /// value becomes an empty string. IsGroup is true only for a JSON true literal.
    /// </summary>
    private static bool TryGetSceneItemInfo(JsonElement item, out SceneItemInfo info)
    {
        info = default;

        if (!item.TryGetProperty("sceneItemId", out var idElement) || idElement.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        if (!item.TryGetProperty("sourceName", out var sourceNameElement))
        {
            return false;
        }

        info.SceneItemId = idElement.GetInt32();
        info.SourceName = sourceNameElement.GetString() ?? string.Empty;
        info.InputKind = item.TryGetProperty("inputKind", out var kindElement) ? kindElement.GetString() ?? string.Empty : string.Empty;
        info.IsGroup = item.TryGetProperty("isGroup", out var groupElement) && groupElement.ValueKind == JsonValueKind.True;

        return true;
    }

    /// <summary>
    /// Yields the source name of a group item; non-group items and groups with blank names return
    /// false.
    /// </summary>
    private static bool TryGetGroupName(JsonElement item, out string groupName)
    {
        groupName = string.Empty;
        if (item.TryGetProperty("isGroup", out var groupElement) &&
            groupElement.ValueKind == JsonValueKind.True &&
            item.TryGetProperty("sourceName", out var sourceNameElement))
        {
            groupName = sourceNameElement.GetString() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(groupName);
        }

        return false;
    }

    /// <summary>
    /// Reads inputKind from GetInputSettings. Null covers both a missing input and a failed
    /// request, so callers cannot tell the two apart.
    /// </summary>
    private async Task<string?> GetInputKindAsync(ClientWebSocket client, string inputName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return null;
        }

        var response = await SendRequestAsync(
            client,
            "GetInputSettings",
            new { inputName },
            cancellationToken).ConfigureAwait(false);

        if (response?.Success != true)
        {
            return null;
        }

        if (response.ResponseData.TryGetProperty("inputKind", out var kindElement) &&
            kindElement.ValueKind == JsonValueKind.String)
        {
            return kindElement.GetString();
        }

        return null;
    }

    /// <summary>
    /// Absent fields take neutral defaults: 0 for position, rotation, crop and bounds, 1 for scale,
    /// and none for the bounds type. Source sizes are read as numbers and rounded to the nearest
    /// int, so 1919.6 becomes 1920.
    /// </summary>
    private static ObsSceneItemTransform ParseSceneItemTransform(JsonElement element)
    {
        return new ObsSceneItemTransform
        {
            PositionX = element.TryGetProperty("positionX", out var xEl) ? xEl.GetDouble() : 0,
            PositionY = element.TryGetProperty("positionY", out var yEl) ? yEl.GetDouble() : 0,
            Rotation = element.TryGetProperty("rotation", out var rotEl) ? rotEl.GetDouble() : 0,
            ScaleX = element.TryGetProperty("scaleX", out var scaleXEl) ? scaleXEl.GetDouble() : 1,
            ScaleY = element.TryGetProperty("scaleY", out var scaleYEl) ? scaleYEl.GetDouble() : 1,
            Alignment = element.TryGetProperty("alignment", out var alignEl) ? alignEl.GetInt32() : 0,
            BoundsType = element.TryGetProperty("boundsType", out var boundsTypeEl) && boundsTypeEl.ValueKind == JsonValueKind.String
                ? boundsTypeEl.GetString() ?? "OBS_BOUNDS_NONE"
                : "OBS_BOUNDS_NONE",
            BoundsAlignment = element.TryGetProperty("boundsAlignment", out var boundsAlignEl) ? boundsAlignEl.GetInt32() : 0,
            BoundsWidth = element.TryGetProperty("boundsWidth", out var boundsWidthEl) ? boundsWidthEl.GetDouble() : 0,
            BoundsHeight = element.TryGetProperty("boundsHeight", out var boundsHeightEl) ? boundsHeightEl.GetDouble() : 0,
            CropLeft = element.TryGetProperty("cropLeft", out var cropLeftEl) ? cropLeftEl.GetInt32() : 0,
            CropTop = element.TryGetProperty("cropTop", out var cropTopEl) ? cropTopEl.GetInt32() : 0,
            CropRight = element.TryGetProperty("cropRight", out var cropRightEl) ? cropRightEl.GetInt32() : 0,
            CropBottom = element.TryGetProperty("cropBottom", out var cropBottomEl) ? cropBottomEl.GetInt32() : 0,
            SourceWidth = element.TryGetProperty("sourceWidth", out var srcWidthEl) && srcWidthEl.ValueKind == JsonValueKind.Number
                ? (int)Math.Round(srcWidthEl.GetDouble())
                : 0,
            SourceHeight = element.TryGetProperty("sourceHeight", out var srcHeightEl) && srcHeightEl.ValueKind == JsonValueKind.Number
                ? (int)Math.Round(srcHeightEl.GetDouble())
                : 0
        };
    }

    /// <summary>
    /// Always sends position, rotation, scale and alignment. Crop fields are sent only when some
    /// crop is non-zero, and bounds fields only when the bounds type is not none and both bound
    /// sizes are positive. Non-positive scales become 1. Example: ScaleX 0, all crops 0 and a
    /// stretch bounds type with width 0 give scaleX 1 and no crop or bounds keys.
    /// </summary>
    private static Dictionary<string, object?> BuildSceneItemTransformPayload(ObsSceneItemTransform transform)
    {
        var boundsType = string.IsNullOrWhiteSpace(transform.BoundsType) ? "OBS_BOUNDS_NONE" : transform.BoundsType;
        var hasValidBounds = !string.Equals(boundsType, "OBS_BOUNDS_NONE", StringComparison.Ordinal)
                             && transform.BoundsWidth > 0
                             && transform.BoundsHeight > 0;

        var scaleX = transform.ScaleX <= 0 ? 1d : transform.ScaleX;
        var scaleY = transform.ScaleY <= 0 ? 1d : transform.ScaleY;

        var payload = new Dictionary<string, object?>
        {
            ["positionX"] = transform.PositionX,
            ["positionY"] = transform.PositionY,
            ["rotation"] = transform.Rotation,
            ["scaleX"] = scaleX,
            ["scaleY"] = scaleY,
            ["alignment"] = transform.Alignment
        };

        if (transform.CropLeft != 0 || transform.CropTop != 0 || transform.CropRight != 0 || transform.CropBottom != 0)
        {
            payload["cropLeft"] = transform.CropLeft;
            payload["cropTop"] = transform.CropTop;
            payload["cropRight"] = transform.CropRight;
            payload["cropBottom"] = transform.CropBottom;
        }

        if (hasValidBounds)
        {
            payload["boundsType"] = boundsType;
            payload["boundsAlignment"] = transform.BoundsAlignment;
            payload["boundsWidth"] = transform.BoundsWidth;
            payload["boundsHeight"] = transform.BoundsHeight;
        }

        return payload;
    }

    /// <summary>
    /// Null when the request fails or the transform is missing or not an object.
    /// </summary>
    private async Task<ObsSceneItemTransform?> GetSceneItemTransformByIdAsync(
        ClientWebSocket client,
        string sceneName,
        int sceneItemId,
        CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "GetSceneItemTransform",
            new { sceneName, sceneItemId },
            cancellationToken).ConfigureAwait(false);

        if (response?.Success != true)
        {
            return null;
        }

        if (!response.ResponseData.TryGetProperty("sceneItemTransform", out var transformElement) ||
            transformElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return ParseSceneItemTransform(transformElement);
    }

    /// <summary>
    /// A rejection carrying a comment throws InvalidOperationException, which propagates through
    /// both public SetSceneItemTransformAsync overloads.
    /// </summary>
    private async Task<bool> SetSceneItemTransformByIdAsync(
        ClientWebSocket client,
        string sceneName,
        int sceneItemId,
        ObsSceneItemTransform transform,
        CancellationToken cancellationToken)
    {
        var transformPayload = BuildSceneItemTransformPayload(transform);

        var response = await SendRequestAsync(
            client,
            "SetSceneItemTransform",
            new
            {
                sceneName,
                sceneItemId,
                sceneItemTransform = transformPayload
            },
            cancellationToken).ConfigureAwait(false);

        if (response?.Success == true)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(response?.Error))
        {
            throw new InvalidOperationException(response.Error);
        }

        return false;
    }

    /// <summary>
    /// Sends one op 6 request with a new GUID id, then reads messages until the op 7 response
    /// carrying that id, skipping any other op or id. A socket close or an unparsable message
    /// returns null, which callers treat as failure. Only the cancellation token can end the wait.
    /// Calls on one socket must not overlap, because ClientWebSocket allows a single pending
    /// receive and each call reads until its own response.
    /// </summary>
    private async Task<RequestResult?> SendRequestAsync(
        ClientWebSocket client,
        string requestType,
        object? requestData,
        CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString();
        var requestEnvelope = new RequestEnvelope
        {
            Op = 6,
            D = new RequestData
            {
                RequestType = requestType,
                RequestId = requestId,
                Payload = requestData
            }
        };

        var requestJson = JsonSerializer.Serialize(requestEnvelope);
        var requestBytes = Encoding.UTF8.GetBytes(requestJson);
        await client.SendAsync(requestBytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);

        while (true)
        {
            var responseEnvelope = await ReceiveEnvelopeAsync<RequestResponseEnvelope>(client, cancellationToken).ConfigureAwait(false);
            if (responseEnvelope == null)
            {
                return null;
            }

            // Op 7 is a request response; anything else is skipped.
            if (responseEnvelope.Op != 7)
            {
                continue;
            }

            if (!string.Equals(responseEnvelope.D.RequestId, requestId, StringComparison.Ordinal))
            {
                continue;
            }

            // The status comment becomes Error, which callers log or turn into an exception.
            return new RequestResult
            {
                Success = responseEnvelope.D.RequestStatus.Result,
                ResponseData = responseEnvelope.D.ResponseData,
                Error = responseEnvelope.D.RequestStatus.Comment
            };
        }
    }

    /// <summary>
    /// Null when OBS rejects the lookup or omits sceneItemId.
    /// </summary>
    private async Task<int?> GetSceneItemIdAsync(ClientWebSocket client, string sceneName, string sourceName, CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "GetSceneItemId",
            new
            {
                sceneName,
                sourceName
            },
            cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return null;
        }

        if (!response.ResponseData.TryGetProperty("sceneItemId", out var idElement))
        {
            return null;
        }

        return idElement.GetInt32();
    }

    /// <summary>
    /// Checks the scene list for the name, ignoring case, and creates the scene only when it is
    /// absent; true if found or created. A failed list read gives false without trying to create.
    /// </summary>
    private async Task<bool> EnsureSceneExistsAsync(ClientWebSocket client, string sceneName, CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(client, "GetSceneList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return false;
        }

        if (response.ResponseData.TryGetProperty("scenes", out var scenesElement) && scenesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var scene in scenesElement.EnumerateArray())
            {
                if (scene.TryGetProperty("sceneName", out var nameElement) &&
                    string.Equals(nameElement.GetString(), sceneName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        var createResponse = await SendRequestAsync(client, "CreateScene", new { sceneName = sceneName }, cancellationToken).ConfigureAwait(false);
        return createResponse?.Success ?? false;
    }

    /// <summary>
    /// Adds the soundboard scene, enabled, as a nested source to every other scene that lacks it. A
    /// failed CreateSceneItem for one scene is ignored and the loop continues, so the result is
    /// true whenever the scene list could be read.
    /// </summary>
    private async Task<bool> EnsureSceneLinkedAsync(ClientWebSocket client, string soundboardSceneName, CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(client, "GetSceneList", null, cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return false;
        }

        if (!response.ResponseData.TryGetProperty("scenes", out var scenesElement) || scenesElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var scene in scenesElement.EnumerateArray())
        {
            if (!scene.TryGetProperty("sceneName", out var nameElement))
            {
                continue;
            }

            var sceneName = nameElement.GetString();
            // The soundboard scene itself is skipped, so it is never nested into itself.
            if (string.IsNullOrWhiteSpace(sceneName) || string.Equals(sceneName, soundboardSceneName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the scene's top level is checked; a copy inside a group does not count.
            if (await SceneContainsSourceAsync(client, sceneName, soundboardSceneName, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            await SendRequestAsync(
                client,
                "CreateSceneItem",
                new
                {
                    sceneName = sceneName,
                    sourceName = soundboardSceneName,
                    sceneItemEnabled = true
                },
                cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    private async Task<bool> SceneContainsSourceAsync(ClientWebSocket client, string sceneName, string sourceName, CancellationToken cancellationToken)
    {
        var response = await SendRequestAsync(
            client,
            "GetSceneItemList",
            new { sceneName = sceneName },
            cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return false;
        }

        if (!response.ResponseData.TryGetProperty("sceneItems", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var item in itemsElement.EnumerateArray())
        {
            if (item.TryGetProperty("sourceName", out var sourceNameElement) &&
                string.Equals(sourceNameElement.GetString(), sourceName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Create-or-reuse for the shared sound input: CreateInput with the file, and if that fails the
    /// same settings replace those of the existing input (overlay false). Then it makes sure a
    /// scene item exists in the given scene and is enabled. Only a failed settings write or a
    /// failed item creation gives false; the result of the enable request is ignored.
    /// </summary>
    private async Task<bool> EnsureSoundInputAsync(
        ClientWebSocket client,
        string sceneName,
        string inputName,
        string filePath,
        CancellationToken cancellationToken)
    {
        // Looping false and restart_on_activate true go out with every settings write for this
        // input, so each write restores them.
        var inputSettings = new
        {
            local_file = filePath,
            is_local_file = true,
            looping = false,
            hw_decode = false,
            restart_on_activate = true
        };

        var createResponse = await SendRequestAsync(
            client,
            "CreateInput",
            new
            {
                sceneName = sceneName,
                inputName = inputName,
                inputKind = "ffmpeg_source",
                inputSettings = inputSettings,
                sceneItemEnabled = true
            },
            cancellationToken).ConfigureAwait(false);

        if (createResponse?.Success != true)
        {
            var setResponse = await SendRequestAsync(
                client,
                "SetInputSettings",
                new
                {
                    inputName,
                    inputSettings = inputSettings,
                    overlay = false
                },
                cancellationToken).ConfigureAwait(false);
            if (setResponse?.Success != true)
            {
                return false;
            }
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, inputName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            var createItemResponse = await SendRequestAsync(
                client,
                "CreateSceneItem",
                new
                {
                    sceneName = sceneName,
                    sourceName = inputName,
                    sceneItemEnabled = true
                },
                cancellationToken).ConfigureAwait(false);
            if (createItemResponse?.Success != true)
            {
                return false;
            }
        }
        else
        {
            await SendRequestAsync(
                client,
                "SetSceneItemEnabled",
                new
                {
                    sceneName = sceneName,
                    sceneItemId = sceneItemId.Value,
                    sceneItemEnabled = true
                },
                cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Same sequence as EnsureSoundInputAsync, but looping and visibility come from the caller; an
    /// existing scene item is set to sceneItemEnabled, which can also hide it.
    /// </summary>
    private async Task<bool> EnsureMediaInputAsync(
        ClientWebSocket client,
        string sceneName,
        string inputName,
        string filePath,
        bool looping,
        bool sceneItemEnabled,
        CancellationToken cancellationToken)
    {
        var inputSettings = new
        {
            local_file = filePath,
            is_local_file = true,
            looping = looping,
            hw_decode = false,
            restart_on_activate = true
        };

        var createResponse = await SendRequestAsync(
            client,
            "CreateInput",
            new
            {
                sceneName = sceneName,
                inputName = inputName,
                inputKind = "ffmpeg_source",
                inputSettings = inputSettings,
                sceneItemEnabled = sceneItemEnabled
            },
            cancellationToken).ConfigureAwait(false);

        if (createResponse?.Success != true)
        {
            var setResponse = await SendRequestAsync(
                client,
                "SetInputSettings",
                new
                {
                    inputName,
                    inputSettings = inputSettings,
                    overlay = false
                },
                cancellationToken).ConfigureAwait(false);
            if (setResponse?.Success != true)
            {
                return false;
            }
        }

        var sceneItemId = await GetSceneItemIdAsync(client, sceneName, inputName, cancellationToken).ConfigureAwait(false);
        if (sceneItemId == null)
        {
            var createItemResponse = await SendRequestAsync(
                client,
                "CreateSceneItem",
                new
                {
                    sceneName = sceneName,
                    sourceName = inputName,
                    sceneItemEnabled = sceneItemEnabled
                },
                cancellationToken).ConfigureAwait(false);
            if (createItemResponse?.Success != true)
            {
                return false;
            }
        }
        else
        {
            await SendRequestAsync(
                client,
                "SetSceneItemEnabled",
                new
                {
                    sceneName = sceneName,
                    sceneItemId = sceneItemId.Value,
                    sceneItemEnabled = sceneItemEnabled
                },
                cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Merges the file and the fixed playback flags into the sound input (overlay true); true only
    /// when OBS accepts the write.
    /// </summary>
    private async Task<bool> UpdateSoundInputSettingsAsync(
        ClientWebSocket client,
        string inputName,
        string filePath,
        CancellationToken cancellationToken)
    {
        var inputSettings = new
        {
            local_file = filePath,
            is_local_file = true,
            looping = false,
            hw_decode = false,
            restart_on_activate = true
        };

        var updateResponse = await SendRequestAsync(
            client,
            "SetInputSettings",
            new
            {
                inputName = inputName,
                inputSettings = inputSettings,
                overlay = true
            },
            cancellationToken).ConfigureAwait(false);

        if (updateResponse?.Success != true)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same merge as UpdateSoundInputSettingsAsync, with the looping flag taken from the caller.
    /// </summary>
    private async Task<bool> UpdateMediaInputSettingsAsync(
        ClientWebSocket client,
        string inputName,
        string filePath,
        bool looping,
        CancellationToken cancellationToken)
    {
        var inputSettings = new
        {
            local_file = filePath,
            is_local_file = true,
            looping = looping,
            hw_decode = false,
            restart_on_activate = true
        };

        var updateResponse = await SendRequestAsync(
            client,
            "SetInputSettings",
            new
            {
                inputName = inputName,
                inputSettings = inputSettings,
                overlay = true
            },
            cancellationToken).ConfigureAwait(false);

        if (updateResponse?.Success != true)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// TryRemove hands an entry to one caller only, so each pending unload is cancelled at most
    /// once through this path. An exception from Cancel is swallowed.
    /// </summary>
    private void CancelMediaUnload(string inputName)
    {
        if (_mediaUnloadTokensByInput.TryRemove(inputName, out var existingCts))
        {
            try
            {
                existingCts.Cancel();
            }
            catch
            {
                // Ignore cancellation races.
            }
        }
    }

    /// <summary>
    /// Replaces any pending unload with a new background task bound to this play's generation. The
    /// linked source fires when either the caller's token or CancelMediaUnload cancels it. Task.Run
    /// receives CancellationToken.None, so the task always starts and its finally block always
    /// runs; exceptions inside it are swallowed.
    /// </summary>
    private void ScheduleMediaUnload(string inputName, ObsSettings settings, long generation, CancellationToken cancellationToken)
    {
        CancelMediaUnload(inputName);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _mediaUnloadTokensByInput[inputName] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                await WaitForMediaToEndThenUnloadAsync(inputName, settings, generation, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Ignore unload failures.
            }
            finally
            {
                // Removes and cancels whatever entry the input has when the task ends.
                CancelMediaUnload(inputName);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Polls the state every 250 ms, one connection per poll, and unloads once the clip reports
    /// stopped, ended or none, after 90 seconds of an unreadable state, or at the 5 minute cap. It
    /// returns without unloading when cancelled or when the generation has moved on, which is
    /// checked on every poll and again before unloading. Example: play 3 is waiting when play 4
    /// starts; its next check reads 4 and it returns, leaving play 4's file in place.
    /// </summary>
    private async Task WaitForMediaToEndThenUnloadAsync(
        string inputName,
        ObsSettings settings,
        long generation,
        CancellationToken cancellationToken)
    {
        var startedUtc = DateTimeOffset.UtcNow;
        var fallbackUnloadAfter = TimeSpan.FromSeconds(90);
        var maxWait = TimeSpan.FromMinutes(5);

        while (!cancellationToken.IsCancellationRequested)
        {
            if (generation != GetMediaGeneration(inputName))
            {
                return;
            }

            var elapsed = DateTimeOffset.UtcNow - startedUtc;
            if (elapsed > maxWait)
            {
                // The cap breaks out to unload instead of returning, so a clip still playing after
                // 5 minutes is stopped.
                break;
            }

            string? state = null;
            try
            {
                state = await GetMediaStateAsync(inputName, settings, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Ignore status errors and use fallback timing below.
            }

            if (string.Equals(state, "OBS_MEDIA_STATE_STOPPED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "OBS_MEDIA_STATE_ENDED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "OBS_MEDIA_STATE_NONE", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (state == null && elapsed > fallbackUnloadAfter)
            {
                break;
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }

        // Checked again after the loop because the loop also exits once the token is cancelled.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Checked again because another play may have started during the last poll.
        if (generation != GetMediaGeneration(inputName))
        {
            return;
        }

        try
        {
            await UnloadMediaInputAsync(inputName, settings, generation, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Best effort unload.
        }
    }

    /// <summary>
    /// Opens a fresh connection for one GetMediaInputStatus. Null covers no connection, a
    /// rejection, and a missing or non-string state; the wait loops treat all of these as unknown.
    /// </summary>
    private async Task<string?> GetMediaStateAsync(
        string inputName,
        ObsSettings settings,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return null;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return null;
        }

        var response = await SendRequestAsync(
            client,
            "GetMediaInputStatus",
            new
            {
                inputName
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Get media status", cancellationToken).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return null;
        }

        if (response.ResponseData.TryGetProperty("mediaState", out var stateElement) &&
            stateElement.ValueKind == JsonValueKind.String)
        {
            return stateElement.GetString();
        }

        return null;
    }

    /// <summary>
    /// Stops the input, then replaces its whole settings with an empty file path and default flags.
    /// A generation check before connecting skips all of this once a newer play has begun.
    /// </summary>
    private async Task UnloadMediaInputAsync(string inputName, ObsSettings settings, long generation, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputName))
        {
            return;
        }

        if (generation != GetMediaGeneration(inputName))
        {
            return;
        }

        using var client = await ConnectAndIdentifyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (client == null)
        {
            return;
        }

        try
        {
            await SendRequestAsync(
                client,
                "TriggerMediaInputAction",
                new
                {
                    inputName,
                    mediaAction = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_STOP"
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Keep going and clear source settings so OBS releases file lock.
        }

        var inputSettings = new
        {
            local_file = string.Empty,
            is_local_file = true,
            looping = false,
            hw_decode = false,
            restart_on_activate = true
        };

        await SendRequestAsync(
            client,
            "SetInputSettings",
            new
            {
                inputName,
                inputSettings = inputSettings,
                overlay = false
            },
            cancellationToken).ConfigureAwait(false);

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Unload media input", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// AddOrUpdate stores 1 for an input's first play and one more for each later play. Its
    /// delegate may rerun under contention, but each call still raises the stored value by exactly
    /// one.
    /// </summary>
    private long IncrementMediaGeneration(string inputName)
    {
        return _mediaGenerationByInput.AddOrUpdate(
            inputName,
            _ => 1L,
            (_, current) => current + 1L);
    }

    /// <summary>
    /// An input that was never played reads 0, which matches no captured generation because
    /// increments start at 1.
    /// </summary>
    private long GetMediaGeneration(string inputName)
    {
        return _mediaGenerationByInput.TryGetValue(inputName, out var value)
            ? value
            : 0L;
    }

    /// <summary>
    /// Op 0 message from the server; only the RPC version and the optional authentication block are
    /// read.
    /// </summary>
    private sealed class HelloEnvelope
    {
        [JsonPropertyName("op")]
        public int Op { get; set; }

        [JsonPropertyName("d")]
        public HelloData D { get; set; } = new();
    }

    private sealed class HelloData
    {
        [JsonPropertyName("rpcVersion")]
        public int RpcVersion { get; set; }

        [JsonPropertyName("authentication")]
        public HelloAuth? Authentication { get; set; }
    }

    /// <summary>
    /// Present only when the server requires a password; the challenge and salt feed
    /// ComputeAuthentication.
    /// </summary>
    private sealed class HelloAuth
    {
        [JsonPropertyName("challenge")]
        public string Challenge { get; set; }

        [JsonPropertyName("salt")]
        public string Salt { get; set; }
    }

    /// <summary>
    /// Op 1 message that the client sends in reply to Hello.
    /// </summary>
    private sealed class IdentifyEnvelope
    {
        [JsonPropertyName("op")]
        public int Op { get; set; }

        [JsonPropertyName("d")]
        public IdentifyData D { get; set; } = new();
    }

    private sealed class IdentifyData
    {
        [JsonPropertyName("rpcVersion")]
        public int RpcVersion { get; set; }

        [JsonPropertyName("authentication")]
        public string? Authentication { get; set; }

        [JsonPropertyName("eventSubscriptions")]
        public int EventSubscriptions { get; set; }
    }

    /// <summary>
    /// Only op is read; op 2 means identification succeeded.
    /// </summary>
    private sealed class IdentifiedEnvelope
    {
        [JsonPropertyName("op")]
        public int Op { get; set; }
    }

    /// <summary>
    /// Op 6 request wrapper; SendRequestAsync also sets Op explicitly.
    /// </summary>
    private sealed class RequestEnvelope
    {
        [JsonPropertyName("op")]
        public int Op { get; set; } = 6;

        [JsonPropertyName("d")]
        public RequestData D { get; set; } = new();
    }

    private sealed class RequestData
    {
        [JsonPropertyName("requestType")]
        public string RequestType { get; set; } = string.Empty;

        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// Serialized as requestData. A null payload is written as JSON null for requests that take
        /// no arguments.
        /// </summary>
        [JsonPropertyName("requestData")]
        public object? Payload { get; set; }
    }

    /// <summary>
    /// Op 7 response. D holds the echoed request id, the status and any returned data.
    /// </summary>
    private sealed class RequestResponseEnvelope
    {
        [JsonPropertyName("op")]
        public int Op { get; set; }

        [JsonPropertyName("d")]
        public RequestResponseData D { get; set; } = new();
    }

    private sealed class RequestResponseData
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = string.Empty;

        [JsonPropertyName("requestStatus")]
        public RequestStatus RequestStatus { get; set; } = new();

        /// <summary>
        /// Kept as a raw JsonElement that each caller queries for its own fields.
        /// </summary>
        [JsonPropertyName("responseData")]
        public JsonElement ResponseData { get; set; }
    }

    /// <summary>
    /// result and comment become Success and Error of RequestResult.
    /// </summary>
    private sealed class RequestStatus
    {
        [JsonPropertyName("result")]
        public bool Result { get; set; }

        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("comment")]
        public string? Comment { get; set; }
    }

    /// <summary>
    /// Flattened form that SendRequestAsync hands back to its callers.
    /// </summary>
    private sealed class RequestResult
    {
        public bool Success { get; set; }
        public JsonElement ResponseData { get; set; }
        public string? Error { get; set; }
    }
}
