/*
 * Plays configured sound and video assets and runs chat giveaways with a spinning wheel, mostly by
 * driving OBS through _obsConnectionService. Sounds go to OBS when it is connected and fall back
 * to local playback. A video becomes an OBS media source in a scene: it is hidden while its audio
 * and placement are set, then shown, and a background watcher removes it when the media ends. Two
 * semaphores serialise sound and video setup, and a generation counter stops an older watcher from
 * removing a newer video. Giveaways collect chat entries that match a keyword in _giveawayState; a
 * draw picks a random winner, writes an HTML wheel that spins to land on that winner, shows it as
 * a browser source and announces the winner in chat when the spin ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
 using System.Threading.Tasks;
 using System.Windows;
 using System.Windows.Controls;
 using Microsoft.Win32;
 using TwitchBotApp.Models;
 using TwitchBotApp.Services;
 using TwitchBotApp.Windows;

namespace TwitchBotApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a success flag plus a user-facing message instead of throwing for configuration
        /// problems. Every check and the playback itself run while _soundPlaybackLock is held. Two
        /// calls therefore never run at once, and a second caller waits until the first has
        /// returned, including any wait the OBS call makes when waitForCompletion is true.
        /// </summary>
        private async Task<(bool Success, string? ErrorMessage)> TryPlaySoundAssetAsync(string soundId, bool waitForCompletion = false)
        {
            // Because of ConfigureAwait(false), the rest of the method may resume on a thread-pool
            // thread, so it must not touch WPF elements.
            await _soundPlaybackLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (string.IsNullOrWhiteSpace(soundId))
                {
                    return (false, "Sound is not configured.");
                }

                // Ids match case-insensitively, and the first match wins if several assets share
                // an id.
                var sound = _sounds.FirstOrDefault(s => string.Equals(s.Id, soundId, StringComparison.OrdinalIgnoreCase));
                if (sound == null)
                {
                    return (false, "Sound asset not found.");
                }

                var path = _soundStorageService.GetSoundPath(sound);
                // A blank path and a path to a deleted file give the same message. The message
                // names the asset, e.g. "Sound file for 'Airhorn' is missing."
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return (false, $"Sound file for '{sound.Name}' is missing.");
                }

                // OBS is tried only when it is connected and a host is set. A false result or any
                // exception from PlaySoundAsync falls through to local playback, so the sound is
                // still heard when OBS cannot play it.
                if (_isObsConnected && _obsSettings != null && !string.IsNullOrWhiteSpace(_obsSettings.Host))
                {
                    try
                    {
                        if (await _obsConnectionService.PlaySoundAsync(sound.Id, sound.Name, path, _obsSettings, waitForCompletion).ConfigureAwait(false))
                        {
                            return (true, null);
                        }
                    }
                    catch
                    {
                        // ignore and fallback to local playback
                    }
                }

                // Success is reported once PlayAsync returns. Exceptions from local playback are
                // not caught here; they reach the caller after finally has released the lock.
                await _soundPlaybackService.PlayAsync(path).ConfigureAwait(false);
                return (true, null);
            }
            finally
            {
                // Releasing in finally means early returns and exceptions cannot leave the
                // semaphore held and block every later sound.
                _soundPlaybackLock.Release();
            }
        }

        /// <summary>
        /// Preview path with showErrors true. A missing file or missing OBS settings reach the
        /// caller as InvalidOperationException, and the bool result is discarded.
        /// </summary>
        private Task PlayVideoPreviewAsync(VideoAsset asset)
            => PlayVideoAssetAsync(asset, showErrors: true);

        /// <summary>
        /// Looks a video up by id and delegates to PlayVideoAssetAsync. With showErrors, a blank id
        /// or unknown id is reported through NotifyRedeemMessage and returns false, while failures
        /// inside PlayVideoAssetAsync throw instead.
        /// </summary>
        private async Task<bool> TryPlayVideoByIdAsync(string videoId, bool showErrors)
        {
            if (string.IsNullOrWhiteSpace(videoId))
            {
                if (showErrors)
                {
                    NotifyRedeemMessage("Video is not configured.");
                }

                return false;
            }

            // Matching is case-insensitive, and the first asset with the id is used.
            var video = _videos.FirstOrDefault(v => string.Equals(v.Id, videoId, StringComparison.OrdinalIgnoreCase));
            if (video == null)
            {
                if (showErrors)
                {
                    NotifyRedeemMessage("Video asset not found.");
                }

                return false;
            }

            return await PlayVideoAssetAsync(video, showErrors).ConfigureAwait(false);
        }

        /// <summary>
        /// Plays a video through OBS and returns once the source is shown, not when playback ends.
        /// Each failure either throws InvalidOperationException (showErrors true) or returns false
        /// (showErrors false). The steps are: check the file and source name, take
        /// _videoPlaybackLock, resolve the scene, create the media source hidden, set up audio,
        /// apply the optional placement, show the item, and start a watcher that removes the source
        /// when the media ends.
        /// </summary>
        private async Task<bool> PlayVideoAssetAsync(VideoAsset video, bool showErrors)
        {
            if (video == null)
            {
                return false;
            }

            var path = _videoStorageService.GetVideoPath(video);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                if (showErrors)
                {
                    throw new InvalidOperationException("The selected video file is missing.");
                }

                return false;
            }

            // Settings come from one Clone() result taken before any await. A null _videoSettings
            // falls back to a default VideoSettings.
            var settings = _videoSettings?.Clone() ?? new VideoSettings();
            var sourceName = settings.SourceName?.Trim() ?? string.Empty;
            // The source name is checked before the lock is taken, so a missing name fails without
            // waiting behind another video.
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                if (showErrors)
                {
                    throw new InvalidOperationException("Video playback requires a source name.");
                }

                return false;
            }

            // Only one video setup runs at a time. The lock covers scene resolution through
            // showing the source; the end-of-media watcher started below runs after the lock is
            // released.
            await _videoPlaybackLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var sceneName = settings.SceneName?.Trim() ?? string.Empty;
                // With UseCurrentScene, the OBS program scene replaces the configured name. A
                // blank answer keeps the configured name, and an exception from the lookup
                // propagates whatever showErrors is.
                if (settings.UseCurrentScene)
                {
                    var currentScene = await _obsConnectionService.GetCurrentProgramSceneNameAsync(_obsSettings).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(currentScene))
                    {
                        sceneName = currentScene.Trim();
                    }
                }

                if (string.IsNullOrWhiteSpace(sceneName))
                {
                    if (showErrors)
                    {
                        throw new InvalidOperationException("Video playback requires an OBS scene name (or enable 'Use current scene').");
                    }

                    return false;
                }

                // A configured scene is checked case-insensitively against the OBS scene list. An
                // empty list skips the check and playback is still attempted; a name not in a
                // non-empty list fails.
                if (!settings.UseCurrentScene)
                {
                    var scenes = await _obsConnectionService.GetSceneNamesAsync(_obsSettings).ConfigureAwait(false);
                    if (scenes.Length > 0 && !scenes.Any(name => string.Equals(name, sceneName, StringComparison.OrdinalIgnoreCase)))
                    {
                        var fallbackScene = settings.SceneName?.Trim() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(fallbackScene)
                            && scenes.Any(name => string.Equals(name, fallbackScene, StringComparison.OrdinalIgnoreCase)))
                        {
                            sceneName = fallbackScene;
                        }
                        else
                        {
                            if (showErrors)
                            {
                                throw new InvalidOperationException($"OBS scene '{sceneName}' was not found.");
                            }

                            return false;
                        }
                    }
                }

                // The source is created or reused with sceneItemEnabled false, so viewers do not
                // see it before its audio and placement are set.
                var playbackStarted = await _obsConnectionService.PlayMediaSourceAsync(
                    sceneName,
                    sourceName,
                    path,
                    _obsSettings,
                    sceneItemEnabled: false).ConfigureAwait(false);

                // On failure an existing input with the same name may be in the way. It is removed
                // (errors ignored) and creation is tried exactly once more.
                if (!playbackStarted)
                {
                    try
                    {
                        await _obsConnectionService.RemoveInputAsync(sourceName, _obsSettings).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    playbackStarted = await _obsConnectionService.PlayMediaSourceAsync(
                        sceneName,
                        sourceName,
                        path,
                        _obsSettings,
                        sceneItemEnabled: false).ConfigureAwait(false);
                }

                if (!playbackStarted)
                {
                    if (showErrors)
                    {
                        throw new InvalidOperationException("Unable to create or play the video source in OBS.");
                    }

                    return false;
                }

                // didDisable records whether hiding succeeded. It later decides whether the
                // no-placement branch must show the item again.
                var didDisable = false;
                try
                {
                    await _obsConnectionService.SetSceneItemEnabledAsync(sceneName, sourceName, false, _obsSettings).ConfigureAwait(false);
                    didDisable = true;
                }
                catch
                {
                    // ignore and still show the source below
                }

                // Audio monitoring and output, leveling filters, and unmuting are applied in this
                // order before the item is shown. Exceptions from these calls are not caught,
                // whatever showErrors is, and leave through finally.
                await _obsConnectionService.SetMonitorAndOutputAsync(sourceName, _obsSettings).ConfigureAwait(false);
                await _obsConnectionService.ApplyAudioLevelingFiltersAsync(sourceName, _obsSettings).ConfigureAwait(false);
                await _obsConnectionService.SetInputMutedAsync(sourceName, false, _obsSettings).ConfigureAwait(false);

                ObsSceneItemTransform? placementToApply = null;
                int? savedIndex = null;
                var placementSource = "none";
                // A video's own saved placement takes precedence over the global one.
                // placementSource is used only for the diagnostic log.
                if (video.UseSavedPlacement && video.SavedPlacement != null)
                {
                    placementToApply = video.SavedPlacement;
                    savedIndex = video.SavedSceneItemIndex;
                    placementSource = "video";
                }
                else if (settings.UseSavedPlacement && settings.SavedPlacement != null)
                {
                    placementToApply = settings.SavedPlacement;
                    savedIndex = settings.SavedSceneItemIndex;
                    placementSource = "global";
                }

                TwitchDiagnosticsLog.Write(
                    $"Video playback start: scene='{sceneName}', source='{sourceName}', " +
                    $"placementSource='{placementSource}', width={settings.Width}, height={settings.Height}");

                if (placementToApply != null)
                {
                    // Works on a copy, so the bounds edits below do not change the placement
                    // stored on the video or in the settings.
                    var placement = CloneObsTransform(placementToApply);

                    // Prefer bounds scaling when width/height are configured, so OBS itself preserves aspect ratio.
                    if (settings.Width > 0 && settings.Height > 0)
                    {
                        // Bounds are added only when the saved placement has none. Example: with
                        // Width 1280, Height 720 and a placement whose BoundsType is
                        // OBS_BOUNDS_NONE, the copy gets OBS_BOUNDS_SCALE_INNER at 1280x720 and
                        // scale 1. A placement that already has bounds keeps them, and zero Width
                        // or Height leaves the placement as saved.
                        if (placement.BoundsWidth <= 0 || placement.BoundsHeight <= 0 || string.Equals(placement.BoundsType, "OBS_BOUNDS_NONE", StringComparison.Ordinal))
                        {
                            placement.BoundsType = "OBS_BOUNDS_SCALE_INNER";
                            placement.BoundsWidth = settings.Width;
                            placement.BoundsHeight = settings.Height;
                            // A zero bounds alignment is replaced with the item's own alignment,
                            // so the bounds box uses the same anchor as the position.
                            if (placement.BoundsAlignment == 0)
                            {
                                placement.BoundsAlignment = placement.Alignment;
                            }

                            placement.ScaleX = 1;
                            placement.ScaleY = 1;
                        }
                    }

                    TwitchDiagnosticsLog.Write(
                        $"Video placement apply start: scene='{sceneName}', source='{sourceName}', " +
                        $"sourceScope='{placementSource}', width={settings.Width}, height={settings.Height}, " +
                        $"placement={FormatObsTransform(placement)}");

                    // Hiding is retried if the first attempt failed, so the transform change below
                    // happens while the item is hidden whenever possible.
                    if (!didDisable)
                    {
                        try
                        {
                            await _obsConnectionService.SetSceneItemEnabledAsync(sceneName, sourceName, false, _obsSettings).ConfigureAwait(false);
                            didDisable = true;
                        }
                        catch
                        {
                        }
                    }

                    // A locked item is unlocked for the transform and locked again afterwards. If
                    // the lock query throws, wasLocked stays null and nothing is relocked.
                    bool? wasLocked = null;
                    try
                    {
                        wasLocked = await _obsConnectionService.GetSceneItemLockedAsync(sceneName, sourceName, _obsSettings).ConfigureAwait(false);
                        if (wasLocked == true)
                        {
                            await _obsConnectionService.SetSceneItemLockedAsync(sceneName, sourceName, false, _obsSettings).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        // Placement failures are swallowed here. The delayed re-apply below gets
                        // another chance once the media is running.
                        await ApplyVideoPlacementAsync(sceneName, sourceName, placement).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    // The saved z-order index is restored after the transform, with failures
                    // ignored. Without a saved index, OBS's current order is kept.
                    if (savedIndex.HasValue)
                    {
                        try
                        {
                            await _obsConnectionService.SetSceneItemIndexAsync(sceneName, sourceName, savedIndex.Value, _obsSettings).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }

                    // Re-apply placement shortly afterwards to ensure bounds scaling and saved placement take effect on-scene.
                    _ = Task.Run(async () =>
                    {
                        // Runs unawaited. It waits up to six seconds for the media to start, then
                        // applies the same placement copy again; any exception ends the task
                        // quietly.
                        try
                        {
                            await _obsConnectionService.WaitForMediaToStartAsync(sourceName, _obsSettings, TimeSpan.FromSeconds(6), CancellationToken.None).ConfigureAwait(false);

                            // If we have placement, apply again now that the input is active.
                            await ApplyVideoPlacementAsync(sceneName, sourceName, placement).ConfigureAwait(false);
                        }
                        catch
                        {
                            // ignore
                        }
                    });

                    // The lock is restored only when the item was known to be locked before.
                    if (wasLocked == true)
                    {
                        try
                        {
                            await _obsConnectionService.SetSceneItemLockedAsync(sceneName, sourceName, true, _obsSettings).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        // The item is shown even if the earlier hide, unlock or placement steps
                        // failed.
                        await _obsConnectionService.SetSceneItemEnabledAsync(sceneName, sourceName, true, _obsSettings).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    TwitchDiagnosticsLog.Write(
                        $"Video placement skipped: scene='{sceneName}', source='{sourceName}'.");

                    // Without a placement, the item needs showing again only if hiding succeeded.
                    // If hiding failed, it stays in whatever state PlayMediaSourceAsync left it.
                    if (didDisable)
                    {
                        try
                        {
                            await _obsConnectionService.SetSceneItemEnabledAsync(sceneName, sourceName, true, _obsSettings).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                }

                // Each playback takes a new generation number. Example: video A gets 5, then video
                // B starts on the same source name before A ends and gets 6. A's watcher sees 5 !=
                // 6 and does not remove the source B is now using.
                var playbackGeneration = Interlocked.Increment(ref _videoPlaybackGeneration);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // An exception while waiting ends the watcher with no cleanup, so the
                        // source stays in OBS.
                        await _obsConnectionService.WaitForMediaToEndAsync(sourceName, _obsSettings).ConfigureAwait(false);
                    }
                    catch
                    {
                        return;
                    }

                    if (playbackGeneration != _videoPlaybackGeneration)
                    {
                        return;
                    }

                    try
                    {
                        // Removes the input from every scene, then related audio inputs through
                        // CleanupVideoAudioInputsAsync. Errors are ignored because nothing awaits
                        // this task.
                        await _obsConnectionService.RemoveInputEverywhereThenRemoveAsync(sourceName, _obsSettings).ConfigureAwait(false);
                        await CleanupVideoAudioInputsAsync(sourceName).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                });

                // True means the source is set up and shown. End of playback and cleanup happen
                // later in the watcher.
                return true;
            }
            finally
            {
                // The lock is released after the watcher starts but before it finishes. The next
                // video can therefore begin while this one plays, which is the case the generation
                // check handles.
                _videoPlaybackLock.Release();
            }
        }

        /// <summary>
        /// Copies the sixteen listed properties into a new instance, so callers can change the
        /// result without touching the source transform.
        /// </summary>
        private static ObsSceneItemTransform CloneObsTransform(ObsSceneItemTransform source)
        {
            return new ObsSceneItemTransform
            {
                PositionX = source.PositionX,
                PositionY = source.PositionY,
                Rotation = source.Rotation,
                ScaleX = source.ScaleX,
                ScaleY = source.ScaleY,
                Alignment = source.Alignment,
                CropLeft = source.CropLeft,
                CropTop = source.CropTop,
                CropRight = source.CropRight,
                CropBottom = source.CropBottom,
                BoundsType = source.BoundsType,
                BoundsAlignment = source.BoundsAlignment,
                BoundsWidth = source.BoundsWidth,
                BoundsHeight = source.BoundsHeight,
                SourceWidth = source.SourceWidth,
                SourceHeight = source.SourceHeight
            };
        }

        /// <summary>
        /// Builds one log line. Positions and bounds keep up to two decimals and scale up to three,
        /// so 960.0 prints as 960. A null transform prints as "null", so an unreadable current
        /// transform can still be logged.
        /// </summary>
        private static string FormatObsTransform(ObsSceneItemTransform? transform)
        {
            if (transform == null)
            {
                return "null";
            }

            return
                $"pos=({transform.PositionX:0.##},{transform.PositionY:0.##}) " +
                $"scale=({transform.ScaleX:0.###},{transform.ScaleY:0.###}) " +
                $"align={transform.Alignment} bounds={transform.BoundsType} " +
                $"boundsSize=({transform.BoundsWidth:0.##},{transform.BoundsHeight:0.##}) " +
                $"boundsAlign={transform.BoundsAlignment} " +
                $"source=({transform.SourceWidth},{transform.SourceHeight}) " +
                $"crop=({transform.CropLeft},{transform.CropTop},{transform.CropRight},{transform.CropBottom})";
        }

        /// <summary>
        /// Pushes a transform onto the scene item, with up to six attempts and delays of 350, 700,
        /// 1050, 1400, 1750 and 2100 ms. Each attempt first needs the item id and a readable
        /// current transform. When sceneItemId is passed and a read or write fails, the id is
        /// looked up again by name in case it went stale; callers in this file pass no id, so it is
        /// always looked up by name.
        /// </summary>
        private async Task ApplyVideoPlacementAsync(string sceneName, string sourceName, ObsSceneItemTransform transform, int? sceneItemId = null)
        {
            // A blank scene or source name returns at once without contacting OBS.
            if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName))
            {
                return;
            }

            var attempt = 0;
            while (attempt < 6)
            {
                var resolvedId = sceneItemId;
                if (!resolvedId.HasValue)
                {
                    resolvedId = await _obsConnectionService.GetSceneItemIdAsync(sceneName, sourceName, _obsSettings).ConfigureAwait(false);
                }

                // The item is not found yet, for example while the source is still being created.
                // The method waits and counts this as an attempt.
                if (!resolvedId.HasValue)
                {
                    await Task.Delay(350 + (attempt * 350)).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                var sceneItemIdValue = resolvedId.Value;
                var existing = await _obsConnectionService.GetSceneItemTransformAsync(sceneName, sceneItemIdValue, _obsSettings).ConfigureAwait(false);
                // With an id passed in, a failed transform read triggers one lookup by name and a
                // second read before the attempt is counted as failed.
                if (existing == null && sceneItemId.HasValue)
                {
                    resolvedId = await _obsConnectionService.GetSceneItemIdAsync(sceneName, sourceName, _obsSettings).ConfigureAwait(false);
                    if (resolvedId.HasValue)
                    {
                        sceneItemIdValue = resolvedId.Value;
                        existing = await _obsConnectionService.GetSceneItemTransformAsync(sceneName, sceneItemIdValue, _obsSettings).ConfigureAwait(false);
                    }
                }

                // A missing current transform counts as a failed attempt, so the write is not
                // tried against an item OBS cannot describe.
                if (existing == null)
                {
                    await Task.Delay(350 + (attempt * 350)).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                var applied = await _obsConnectionService.SetSceneItemTransformAsync(sceneName, sceneItemIdValue, transform, _obsSettings).ConfigureAwait(false);
                // A failed write with a passed-in id is retried once with the id found by name.
                if (!applied && sceneItemId.HasValue)
                {
                    resolvedId = await _obsConnectionService.GetSceneItemIdAsync(sceneName, sourceName, _obsSettings).ConfigureAwait(false);
                    if (resolvedId.HasValue)
                    {
                        sceneItemIdValue = resolvedId.Value;
                        applied = await _obsConnectionService.SetSceneItemTransformAsync(sceneName, sceneItemIdValue, transform, _obsSettings).ConfigureAwait(false);
                    }
                }

                try
                {
                    // The transform is read back only for the log. The result does not change the
                    // retry decision, and read errors are logged instead of thrown.
                    var observed = await _obsConnectionService.GetSceneItemTransformAsync(sceneName, sceneItemIdValue, _obsSettings).ConfigureAwait(false);
                    TwitchDiagnosticsLog.Write(
                        $"Video placement applied={applied} attempt={attempt + 1} scene='{sceneName}' source='{sourceName}' " +
                        $"id={sceneItemIdValue} appliedTransform={FormatObsTransform(transform)} " +
                        $"currentTransform={FormatObsTransform(observed)}");
                }
                catch (Exception ex)
                {
                    TwitchDiagnosticsLog.Write(
                        $"Video placement verification failed scene='{sceneName}' source='{sourceName}': {ex.Message}");
                }

                // After the first attempt, one more retry may help once media has loaded.
                if (applied && attempt > 0)
                {
                    // The loop ends only on a successful write from the second attempt onward, so
                    // a first success is written once more after 350 ms. If every write fails, the
                    // loop stops after six attempts and reports nothing to the caller.
                    break;
                }

                await Task.Delay(350 + (attempt * 350)).ConfigureAwait(false);
                attempt++;
            }
        }

        /// <summary>
        /// Trims the keyword and starts a new giveaway in _giveawayState. A blank keyword is
        /// ignored and leaves any running giveaway untouched.
        /// </summary>
        private void StartGiveaway(string keyword)
        {
            var normalized = keyword.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            _giveawayState.StartNew(normalized);
        }

        private void TryAddGiveawayEntry(TwitchChatMessage message)
        {
            // Entries count only while a giveaway is active.
            if (!_giveawayState.IsActive || string.IsNullOrWhiteSpace(message.Message))
            {
                return;
            }

            // The whole trimmed message must equal the keyword, ignoring case. For example, "
            // !JOIN " matches "!join" but "!join please" does not.
            if (!string.Equals(message.Message.Trim(), _giveawayState.Keyword, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The login falls back to the display name and the display name falls back to the
            // login; a message with neither is skipped. TryAddEntry decides whether a repeat entry
            // is accepted.
            var login = message.Login ?? message.DisplayName;
            var displayName = string.IsNullOrWhiteSpace(message.DisplayName) ? login : message.DisplayName;
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }

            _giveawayState.TryAddEntry(login, displayName);
        }

        /// <summary>
        /// Returns true when licensing is not enforced or the cached license validates. Otherwise
        /// it shows LicenseWindow modally in a loop. Any dialog result other than true returns
        /// false. True with a valid license returns true. True without one revalidates and, if that
        /// still fails, shows the dialog again with the new validation message.
        /// </summary>
        private async Task<bool> EnsureLicenseAsync()
        {
            if (!_licenseService.EnforcementEnabled)
            {
                return true;
            }

            var validation = await _licenseService.ValidateCachedLicenseAsync();
            if (validation.Success && _licenseService.HasValidLicense)
            {
                return true;
            }

            while (true)
            {
                // Setting Owner ties the modal dialog to the main window. A new window is created
                // on each pass because a closed WPF window cannot be shown again.
                var window = new LicenseWindow(_licenseService, validation.Message)
                {
                    Owner = this
                };

                var result = window.ShowDialog();
                if (result == true && _licenseService.HasValidLicense)
                {
                    return true;
                }

                if (result != true)
                {
                    return false;
                }

                validation = await _licenseService.ValidateCachedLicenseAsync();
                if (validation.Success && _licenseService.HasValidLicense)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Draws a winner and shows the wheel. _isDrawingGiveaway makes a second call return at
        /// once while the first is still waiting on OBS. Each precondition shows its own message
        /// box before the flag is set.
        /// </summary>
        private async Task DrawGiveawayWinnerAsync()
        {
            if (_isDrawingGiveaway)
            {
                return;
            }

            if (!_giveawayState.CanDraw)
            {
                MessageBox.Show("Start a giveaway and wait for viewers to enter before drawing a winner.", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A scene name is required only when the current program scene is not used.
            if (string.IsNullOrWhiteSpace(_giveawayState.SourceName)
                || (!_giveawayState.UseCurrentScene && string.IsNullOrWhiteSpace(_giveawayState.SceneName)))
            {
                MessageBox.Show("Specify the source name to use for the giveaway wheel (and choose a scene if 'Use current OBS program scene' is disabled).", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isDrawingGiveaway = true;

            try
            {
                // Entries are copied to a list, so the winner index and the names drawn on the
                // wheel come from the same snapshot even if entries change during the awaits.
                var entries = _giveawayState.Entries.ToList();
                if (entries.Count == 0)
                {
                    return;
                }

                var sceneName = (_giveawayState.SceneName ?? string.Empty).Trim();
                if (_giveawayState.UseCurrentScene)
                {
                    try
                    {
                        // If the program scene cannot be read, the configured name is used. It may
                        // be blank, which the next check catches.
                        var currentScene = await _obsConnectionService.GetCurrentProgramSceneNameAsync(_obsSettings);
                        if (!string.IsNullOrWhiteSpace(currentScene))
                        {
                            sceneName = currentScene.Trim();
                        }
                    }
                    catch
                    {
                    }
                }

                if (string.IsNullOrWhiteSpace(sceneName))
                {
                    MessageBox.Show("Unable to determine an OBS scene for the giveaway wheel. Disable 'Use current OBS program scene' and select one manually.", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Upper bounds are exclusive. Next(entries.Count) gives an index from 0 to
                // Count-1, the spin lasts 15 to 30 seconds, and the wheel makes 6 to 10 extra full
                // turns.
                var winnerIndex = _random.Next(entries.Count);
                var winner = entries[winnerIndex];
                var durationSeconds = _random.Next(15, 31);
                var extraRotations = _random.Next(6, 11);

                // Returns the path of the HTML file it writes, not the markup itself.
                var html = CreateGiveawayWheelHtml(
                    entries.Select(e => e.DisplayName).ToList(),
                    winnerIndex,
                    durationSeconds,
                    extraRotations);

                // PathOrUrl is the local file path from above. Width and Height come straight from
                // state, while the HTML canvas substitutes defaults for non-positive sizes.
                var wheelAsset = new BrowserSourceAsset
                {
                    SceneName = sceneName,
                    SourceName = _giveawayState.SourceName,
                    PathOrUrl = html,
                    UseLocalFile = true,
                    Width = _giveawayState.WheelWidth,
                    Height = _giveawayState.WheelHeight
                };

                // No ConfigureAwait(false) here, so the MessageBox and state updates that follow
                // run back on the UI thread. The scene lookup above also resumes on the UI thread.
                var shown = await _obsConnectionService.ShowBrowserSourceAsync(wheelAsset, _obsSettings);
                // OBS reporting failure leaves all giveaway state unchanged, so entries stay open
                // for another draw.
                if (!shown)
                {
                    MessageBox.Show("Unable to create or update the giveaway browser source. Confirm OBS is running and connected.", "Giveaway", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Entries close only after the wheel is shown. ActiveSceneName and
                // ActiveSourceName record which source EndGiveawayAsync must remove.
                _giveawayState.LastWinner = winner.DisplayName;
                _giveawayState.CloseEntries();
                _giveawayState.WheelVisible = true;
                _giveawayState.ActiveSceneName = wheelAsset.SceneName;
                _giveawayState.ActiveSourceName = wheelAsset.SourceName;

                // Not awaited. The announcement waits for the spin duration, so the chat message
                // arrives as the wheel stops, and it handles its own errors.
                _ = AnnounceGiveawayWinnerAsync(winner.DisplayName, durationSeconds);
            }
            finally
            {
                // Cleared in finally, so early returns and exceptions, including a failed file
                // write, allow a later draw.
                _isDrawingGiveaway = false;
            }
        }

        /// <summary>
        /// Removes the wheel source from OBS and stops the giveaway. _isEndingGiveaway drops calls
        /// that overlap a removal still in progress.
        /// </summary>
        private async Task EndGiveawayAsync()
        {
            if (_isEndingGiveaway)
            {
                return;
            }

            _isEndingGiveaway = true;

            try
            {
                // Entries close and the wheel state is cleared in finally even when removing the
                // source fails, so the app can show the wheel as gone while OBS still has it.
                if (!string.IsNullOrWhiteSpace(_giveawayState.ActiveSourceName))
                {
                    await _obsConnectionService.RemoveInputAsync(_giveawayState.ActiveSourceName, _obsSettings);
                }
            }
            finally
            {
                _giveawayState.StopGiveaway();
                _isEndingGiveaway = false;
            }
        }

        /// <summary>
        /// Captures _chatClient once, so a client swapped during the delay is not used. Without a
        /// client, or with a blank name, nothing is sent.
        /// </summary>
        private async Task AnnounceGiveawayWinnerAsync(string winnerName, int delaySeconds)
        {
            var client = _chatClient;
            if (client == null || string.IsNullOrWhiteSpace(winnerName))
            {
                return;
            }

            try
            {
                // The delay matches the wheel's durationSeconds, so the message follows the end of
                // the spin rather than the click.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                await client.SendMessageAsync($"🎉 Congratulations @{winnerName}! You won the giveaway!");
            }
            catch (Exception ex)
            {
                // A failure appears as a System line in the chat list. Dispatcher.Invoke runs the
                // add on the UI thread that owns _chatMessages.
                Dispatcher.Invoke(() =>
                {
                    _chatMessages.Add(new TwitchChatMessage
                    {
                        DisplayName = "System",
                        Message = $"Failed to announce giveaway winner: {ex.Message}",
                        NameColor = SystemNameColor
                    });
                });
            }
        }

        /// <summary>
        /// Builds the wheel page with the winner already chosen in C#. It writes the page to
        /// _giveawayWheelPath, overwriting the previous wheel, and returns that path. The script
        /// only animates to a fixed angle. At least one name is needed, which the caller ensures.
        /// </summary>
        private string CreateGiveawayWheelHtml(IReadOnlyList<string> names, int winnerIndex, int durationSeconds, int extraRotations)
        {
            // Example with 4 names and winnerIndex 1: the slice is π/2 and the winner's centre is
            // at 3π/4. finalRotation is -π/2 - 3π/4 = -5π/4, and with 6 extra turns totalRotation
            // is 12π - 5π/4. The script draws slice i from rotation + i*slice, so the winner's
            // centre ends at 12π - π/2, straight up on the canvas under the pointer.
            var sliceAngle = (Math.PI * 2) / names.Count;
            var startOffset = -Math.PI / 2;
            var winnerCenter = (winnerIndex * sliceAngle) + (sliceAngle / 2);
            var finalRotation = startOffset - winnerCenter;
            var totalRotation = (extraRotations * 2 * Math.PI) + finalRotation;

            // Names are embedded as JSON literals, so quotes or backslashes in display names stay
            // inside JavaScript strings.
            var entriesJson = JsonSerializer.Serialize(names);
            var winnerJson = JsonSerializer.Serialize(names[winnerIndex]);
            // Slice colours cycle with i % colors.length, so with more than six entries the
            // colours repeat.
            var colorsJson = JsonSerializer.Serialize(new[]
            {
                "#2F67D1",
                "#1F4CA3",
                "#3B82F6",
                "#1D4ED8",
                "#2563EB",
                "#1E3A8A"
            });

            // Non-positive sizes fall back to the defaults for the canvas.
            var wheelWidth = _giveawayState.WheelWidth > 0 ? _giveawayState.WheelWidth : DefaultWheelWidth;
            var wheelHeight = _giveawayState.WheelHeight > 0 ? _giveawayState.WheelHeight : DefaultWheelHeight;

            // In this interpolated verbatim string, doubled braces produce literal braces and
            // doubled quotes produce literal quotes. The rotation uses the invariant culture, so a
            // comma decimal separator cannot break the script. Duration is converted to
            // milliseconds. easeOutCubic slows the spin toward the end, and the winner text is
            // written once progress reaches 1.
            var html = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"">
    <style>
        body {{ margin:0; padding:0; background:transparent; font-family:'Segoe UI',sans-serif; color:#FFFFFF; }}
        #wrapper {{ width:100%; height:100%; display:flex; align-items:center; justify-content:center; flex-direction:column; }}
        canvas {{ background:transparent; }}
        .pointer {{ width:0; height:0; border-left:20px solid transparent; border-right:20px solid transparent; border-bottom:30px solid #ffffff; position:absolute; top:0; left:50%; transform:translateX(-50%); }}
        #winner {{ font-size:32px; font-weight:bold; margin-top:24px; text-shadow:0 0 10px #000000; }}
    </style>
</head>
<body>
    <div id=""wrapper"">
        <div style=""position:relative;"">
            <canvas id=""wheel"" width=""{wheelWidth}"" height=""{wheelHeight}""></canvas>
            <div class=""pointer""></div>
        </div>
        <div id=""winner""></div>
    </div>
    <script>
        const entries = {entriesJson};
        const colors = {colorsJson};
        const winnerIndex = {winnerIndex};
        const winnerName = {winnerJson};
        const duration = {durationSeconds * 1000};
        const finalRotation = {totalRotation.ToString(System.Globalization.CultureInfo.InvariantCulture)};
        const canvas = document.getElementById('wheel');
        const ctx = canvas.getContext('2d');
        const slice = (Math.PI * 2) / entries.length;
        const radius = Math.min(canvas.width, canvas.height) / 2 - 30;
        const centerX = canvas.width / 2;
        const centerY = canvas.height / 2;

        function draw(rotation) {{
            ctx.clearRect(0,0,canvas.width,canvas.height);
            for (let i = 0; i < entries.length; i++) {{
                const start = rotation + i * slice;
                const end = start + slice;
                ctx.beginPath();
                ctx.moveTo(centerX, centerY);
                ctx.arc(centerX, centerY, radius, start, end);
                ctx.closePath();
                ctx.fillStyle = colors[i % colors.length];
                ctx.fill();
                ctx.strokeStyle = '#111';
                ctx.lineWidth = 2;
                ctx.stroke();
                const angle = start + slice / 2;
                ctx.save();
                ctx.translate(centerX + Math.cos(angle) * (radius * 0.65), centerY + Math.sin(angle) * (radius * 0.65));
                ctx.rotate(angle);
                ctx.fillStyle = '#fff';
                ctx.font = 'bold 20px Segoe UI, sans-serif';
                ctx.textAlign = 'center';
                ctx.fillText(entries[i], 0, 0);
                ctx.restore();
            }}
        }}

        const easeOutCubic = t => 1 - Math.pow(1 - t, 3);
        function animate() {{
            const start = performance.now();
            function frame(now) {{
                const elapsed = now - start;
                const progress = Math.min(elapsed / duration, 1);
                const eased = easeOutCubic(progress);
                draw(eased * finalRotation);
                if (progress < 1) {{
                    requestAnimationFrame(frame);
                }} else {{
                    document.getElementById('winner').textContent = winnerName + ' wins!';
                }}
            }}
            requestAnimationFrame(frame);
        }}

        draw(0);
        animate();
    </script>
</body>
</html>";

            // A failed write throws into DrawGiveawayWinnerAsync, where finally still clears the
            // drawing flag.
            File.WriteAllText(_giveawayWheelPath, html);
            return _giveawayWheelPath;
        }

        /// <summary>
        /// Fills the wheel size from OBS's base canvas resolution, but only while both sizes still
        /// equal the defaults, so a size the user already changed is kept. A null answer or any
        /// exception leaves the defaults.
        /// </summary>
        private async Task PrefillGiveawayDimensionsAsync()
        {
            if (_giveawayState.WheelWidth != DefaultWheelWidth || _giveawayState.WheelHeight != DefaultWheelHeight)
            {
                return;
            }

            try
            {
                var videoSettings = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings);
                if (videoSettings == null)
                {
                    return;
                }

                _giveawayState.WheelWidth = videoSettings.BaseWidth;
                _giveawayState.WheelHeight = videoSettings.BaseHeight;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Returns OBS scene names. When OBS returns none or the call throws, the result is empty,
        /// so callers such as scene pickers need no error handling.
        /// </summary>
        private async Task<IReadOnlyList<string>> TryGetSceneNamesAsync()
        {
            try
            {
                var scenes = await _obsConnectionService.GetSceneNamesAsync(_obsSettings);
                if (scenes.Length > 0)
                {
                    return scenes;
                }
            }
            catch
            {
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Same pattern for the sources in one scene. A blank scene name returns an empty list
        /// without calling OBS.
        /// </summary>
        private async Task<IReadOnlyList<string>> TryGetSceneSourceNamesAsync(string? sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                return Array.Empty<string>();
            }

            try
            {
                // The ! only tells the compiler that the blank check above already excluded null.
                var sources = await _obsConnectionService.GetSceneSourceNamesAsync(sceneName!, _obsSettings);
                if (sources.Length > 0)
                {
                    return sources;
                }
            }
            catch
            {
            }

            return Array.Empty<string>();
        }
    }
}
